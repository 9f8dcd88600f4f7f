/*
 * Keeps the single result of one asynchronous control-channel request until it is polled.
 * CreateRequest hands out a callback that logs and stores the result. ResultCollected reports
 * whether a result arrived, and GetResult returns it or rethrows a stored exception. A later
 * callback overwrites an earlier result.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Holds the outcome of one request until the gateway logic polls it.
    /// </summary>
    public class ControlChannelRequestHandler : IControlChannelRequestHandler
    {
        private readonly string _debugName;
        /// <summary>
        /// Volatile, so a poll on another thread sees the result as soon as the callback stores it.
        /// </summary>
        private volatile AsyncRequestResult<bool>? _result;

        public ControlChannelRequestHandler(string debugName)
        {
            _debugName = debugName;
        }

        public Action<AsyncRequestResult<bool>, string> CreateRequest()
        {
            return (result, method) =>
            {
                Log.Debug(_debugName.CreateCallerLog($"Result of '{method}': {result.Result}."));
                _result = result;
            };
        }

        public bool ResultCollected() => _result != null;

        /// <summary>
        /// Call only after ResultCollected is true; before that it throws
        /// InvalidOperationException.
        /// </summary>
        public bool GetResult()
        {
            var result = _result ?? throw new InvalidOperationException("No result yet.");
            if (result.Exception != null)
            {
                throw result.Exception;
            }
            return result.Result;
        }
    }
}
