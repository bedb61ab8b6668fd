/*
 * Exception for invalid device claims; unlike the token exceptions here, it carries no token id.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class InvalidDeviceClaimsException : Exception
    {
        public InvalidDeviceClaimsException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
