namespace Shared.Client.Logic.Components.UserAction.Types
{
    /// <summary>
    /// The outcome of a request that ran in the background, with the error it ended with.
    /// </summary>
    public class AsyncRequestResult<T>
    {
        public AsyncRequestResult(T result, Exception? exception = null)
        {
            Result = result;
            Exception = exception;
        }

        public T Result { get; }

        public Exception? Exception { get; }
    }
}
