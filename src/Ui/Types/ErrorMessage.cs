/*
 * Pairs an error text with a numeric code, which is 0 when omitted, and offers HasError to test
 * for a non-empty text even on a null reference.
 */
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
            // A null Message becomes an empty string, so ToString never returns null.
            if (!string.IsNullOrEmpty(Message))
            {
                return Message;
            }

            return "";
        }
    }

    public static class ErrorMessageExtensions
    {
        public static bool HasError(this ErrorMessage errorMessage)
        {
            // A null ErrorMessage and a null or empty text both count as no error; new
            // ErrorMessage("x") has one.
            return !string.IsNullOrEmpty(errorMessage?.Message);
        }
    }
}
