namespace Shared.Communication
{
    public static class CommunicationHelper
    {
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// A token source that cancels once the request timeout has passed.
        /// </summary>
        public static CancellationTokenSource GetTimeoutTokenSource()
        {
            return new CancellationTokenSource(RequestTimeout);
        }
    }
}
