/*
 * Pairs an error text with a numeric code that defaults to 0; an error counts as present only when
 * its text is non-empty.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Ui.Types
{
    public class ErrorMessage
    {
        public ErrorMessage(string message, int code = 0)
        {
            Message = message;
            Code = code;
        }

        public string Message { get; }
        public int Code { get; }

        public override string ToString()
        {
            // A null message prints as an empty string.
            if (string.IsNullOrEmpty(Message))
            {
                return "";
            }

            return Message;
        }
    }

    public static class ErrorMessageExtensions
    {
        public static bool HasError(this ErrorMessage errorMessage)
        {
            // False for a null ErrorMessage and for a null or empty Message; Code is not
            // consulted.
            return !string.IsNullOrEmpty(errorMessage?.Message);
        }
    }
}
