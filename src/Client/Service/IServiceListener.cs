using System;
using System.Threading.Tasks;

namespace Shared.Client.Service
{
    /// <summary>
    /// Owns the link to the UI: accepts its connections, forwards the logic's events to them and
    /// asks for a shutdown when the UI requests one.
    /// </summary>
    public interface IServiceListener : IDisposable
    {
        event Action OnShutdown;

        /// <summary>
        /// True when the listener still accepts connections and every connected UI answered a ping
        /// within the timeout.
        /// </summary>
        Task<bool> PingAsync(int timeoutMs);

        void Start();
    }

    public interface IServiceListenerFactory
    {
        IServiceListener CreateServiceListener();
    }
}
