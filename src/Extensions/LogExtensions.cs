/*
 * Builds log line prefixes from a caller name or an object's runtime class name. It also joins an
 * exception's message with its direct inner exception's message, e.g. "Failed (Timeout)".
 */
namespace Shared.Extensions
{
    public static class LogExtensions
    {
        public static string CreateCallerLog(this string caller, string message)
        {
            return $"{caller}: {message}";
        }

        public static string CreateCallerLog(this object caller, string debugName, string message)
        {
            return $"{caller.PrintClassName()}[{debugName}]: {message}";
        }

        public static string PrintClassName(this object instance)
        {
            // GetType gives the runtime class, so a subclass logs under its own name, without
            // namespace.
            return instance.GetType().Name;
        }

        public static string GetMessage(this Exception exception)
        {
            return exception.InnerException == null
                ? exception.Message
                : $"{exception.Message} ({exception.InnerException.Message})";
        }
    }
}
