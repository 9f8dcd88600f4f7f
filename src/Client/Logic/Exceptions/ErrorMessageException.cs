using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// An error whose message is shown to the user.
    /// </summary>
    public class ErrorMessageException : Exception
    {
        public ErrorMessageException(string message) : this(message, 0)
        {
        }

        public ErrorMessageException(string message, int code) : base(message)
        {
            ErrorMessage = new ErrorMessage(message, code);
        }

        /// <summary>
        /// Shows the controller's own message where it sent one, else the given one.
        /// </summary>
        public ErrorMessageException(string message, string? controllerMessage)
            : this(string.IsNullOrEmpty(controllerMessage) ? message : controllerMessage)
        {
        }

        public ErrorMessage ErrorMessage { get; }
    }

    /// <summary>
    /// An error shown to the user that comes from a lost or failed connection.
    /// </summary>
    public class IOErrorMessageException : ErrorMessageException
    {
        public IOErrorMessageException(string message) : base(message)
        {
        }
    }
}
