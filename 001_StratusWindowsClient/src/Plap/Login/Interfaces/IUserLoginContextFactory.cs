/*
 * Creates the UserLoginContext that belongs to a given WindowsUser.
 */
using Stratus.WindowsClient.WindowsUtils;

namespace Stratus.WindowsClient.Plap.Login.Interfaces;

public interface IUserLoginContextFactory
{
    UserLoginContext Create(WindowsUser windowsUser);
}
