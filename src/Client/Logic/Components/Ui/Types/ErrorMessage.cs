/*
 * Holds an error text with an optional numeric code that defaults to 0. ToString gives the text,
 * or an empty string when it is null, and HasError treats a null object or an empty text as no
 * error.
 */
namespace Shared.Client.Logic.Components.Ui.Types;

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
        return !string.IsNullOrEmpty(errorMessage?.Message);
    }
}
