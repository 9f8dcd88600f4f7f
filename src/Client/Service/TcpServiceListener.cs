/*
 * Serves the UI over TCP with JSON-RPC. Start opens the listener and runs an accept loop. Each
 * accepted client becomes a Connection, which gets its own RPC target from createTarget and its
 * own instance Guid, attaches a compiled handler to every public event of the status provider, and
 * then starts reading. Connections sit in a shared list under a lock and remove themselves on
 * disconnect; PingAsync and Dispose work on copies of the list. Dispose stops accepting and closes
 * every connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.Service
{
    /// <summary>
    /// Serves the UI over TCP: one JSON-RPC 2.0 message per line, each connection with its own
    /// target. Every public event of the status provider reaches each connection as a notification
    /// named after the event without "On", in lower camel case; a payload function given for that
    /// name replaces the event's own arguments. A link for one UI instance (a Guid argument) goes
    /// only to the connection of that instance.
    /// </summary>
    public class TcpServiceListener : IServiceListener
    {
        private readonly TcpListener _listener;
        private readonly StatusProvider _eventSource;
        private readonly Func<Guid, object> _createTarget;
        /// <summary>
        /// Keyed by notification name, not by event name.
        /// </summary>
        private readonly IReadOnlyDictionary<string, Func<object>> _payloads;
        private readonly List<Connection> _connections = new();
        private readonly CancellationTokenSource _stop = new();
        /// <summary>
        /// Null until Start; PingAsync uses it to tell whether the loop is still running.
        /// </summary>
        private Task _acceptTask;

        public event System.Action OnShutdown;

        public TcpServiceListener(IPEndPoint endPoint, StatusProvider eventSource, Func<Guid, object> createTarget,
            IReadOnlyDictionary<string, Func<object>> payloads)
        {
            _listener = new TcpListener(endPoint);
            _eventSource = eventSource;
            _createTarget = createTarget;
            _payloads = payloads;
            // The listener raises its own OnShutdown when the status provider raises one; Dispose
            // unsubscribes.
            eventSource.OnShutdown += RaiseShutdown;
        }

        public void Start()
        {
            _listener.Start();
            Log.Info($"UI link listening on {_listener.LocalEndpoint}");
            _acceptTask = AcceptAsync();
        }

        private async Task AcceptAsync()
        {
            // Runs until Dispose cancels the token or stopping the listener ends the accept call.
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync(_stop.Token);
                }
                catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException)
                {
                    // Cancellation, a stopped listener or a socket error ends the loop for good,
                    // and no new clients are accepted.
                    return;
                }

                try
                {
                    var connection = new Connection(this, client);
                    lock (_connections)
                    {
                        _connections.Add(connection);
                    }
                    connection.Start();
                }
                catch (Exception e)
                {
                    Log.Error($"Failed to accept UI connection: {e.Message}");
                    // A client whose connection could not be set up is closed, and the loop goes
                    // on with the next one.
                    client.Dispose();
                }
            }
        }

        public async Task<bool> PingAsync(int timeoutMs)
        {
            // False before Start and after the accept loop has ended.
            if (_acceptTask == null || _acceptTask.IsCompleted)
            {
                return false;
            }

            var results = await Task.WhenAll(Snapshot().Select(c => c.PingAsync(timeoutMs)));
            // True only when every connection answered in time; with no connections the result is
            // also true.
            return results.All(answered => answered);
        }

        private void RaiseShutdown()
        {
            OnShutdown?.Invoke();
        }

        /// <summary>
        /// Returns a copy, so callers can iterate while connections add or remove themselves.
        /// </summary>
        private List<Connection> Snapshot()
        {
            lock (_connections)
            {
                return _connections.ToList();
            }
        }

        private void Remove(Connection connection)
        {
            lock (_connections)
            {
                _connections.Remove(connection);
            }
        }

        public void Dispose()
        {
            _eventSource.OnShutdown -= RaiseShutdown;
            _stop.Cancel();
            _listener.Stop();
            // Iterates a copy because each connection's Dispose removes it from the list.
            foreach (var connection in Snapshot())
            {
                connection.Dispose();
            }
        }

        private static string NotificationName(string eventName)
        {
            // For example, "OnStatusChanged" becomes "statusChanged" and "Ready" becomes "ready".
            var name = eventName.StartsWith("On") ? eventName.Substring(2) : eventName;
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }

        /// <summary>
        /// One UI: its JSON-RPC peer and the handlers it attached to the event source.
        /// </summary>
        private sealed class Connection : IDisposable
        {
            private readonly TcpServiceListener _owner;
            private readonly TcpClient _client;
            private readonly JsonRpc _rpc;
            /// <summary>
            /// Passed to createTarget and compared with Guid arguments in Forward.
            /// </summary>
            private readonly Guid _instance = Guid.NewGuid();
            private readonly List<(EventInfo Event, Delegate Handler)> _handlers = new();
            /// <summary>
            /// 0 until the first Dispose, then 1.
            /// </summary>
            private int _disposed;

            public Connection(TcpServiceListener owner, TcpClient client)
            {
                _owner = owner;
                _client = client;
                var formatter = new SystemTextJsonFormatter();
                // Property names, dictionary keys and enums go out in camel case, and incoming
                // names match regardless of case.
                formatter.JsonSerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
                formatter.JsonSerializerOptions.DictionaryKeyPolicy = JsonNamingPolicy.CamelCase;
                formatter.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
                formatter.JsonSerializerOptions.PropertyNameCaseInsensitive = true;
                Stream stream = client.GetStream();
                // Each JSON-RPC message is one line on the TCP stream.
                _rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, formatter));
                _rpc.AddLocalRpcTarget(owner._createTarget(_instance));
                // A dropped link disposes the connection, which detaches its handlers.
                _rpc.Disconnected += (_, _) => Dispose();
            }

            public void Start()
            {
                var forward = typeof(Connection).GetMethod(nameof(Forward), BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (var eventInfo in _owner._eventSource.GetType().GetEvents())
                {
                    // For each event, builds a handler with the delegate's exact parameters. It
                    // boxes every argument into an object array and calls Forward with the
                    // notification name, so an event (Guid id, string url) named OnOpenLink
                    // becomes Forward("openLink", [id, url]).
                    var parameters = eventInfo.EventHandlerType.GetMethod("Invoke").GetParameters()
                        .Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToList();
                    var body = Expression.Call(Expression.Constant(this), forward,
                        Expression.Constant(NotificationName(eventInfo.Name)),
                        Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
                    var handler = Expression.Lambda(eventInfo.EventHandlerType, body, parameters).Compile();
                    // Each handler is kept with its event so Dispose can remove the same delegate.
                    eventInfo.AddEventHandler(_owner._eventSource, handler);
                    _handlers.Add((eventInfo, handler));
                }
                // Messages from the UI are read only after all handlers are in place.
                _rpc.StartListening();
                Log.Info($"UI connected: {_instance}");
            }

            private void Forward(string name, object[] args)
            {
                // Any Guid argument other than this connection's instance drops the event; events
                // without a Guid go to every connection.
                if (args.OfType<Guid>().Any(instance => instance != _instance))
                {
                    return;
                }

                try
                {
                    // A payload function runs once per connection for each event, and its single
                    // result is the only argument sent.
                    var payload = _owner._payloads.TryGetValue(name, out var build) ? [build()] : args;
                    // Sent without waiting; a failed send is only logged at debug level.
                    _ = _rpc.NotifyAsync(name, payload).ContinueWith(t => Log.Debug($"Notification '{name}' not sent: {t.Exception?.GetBaseException().Message}"),
                        TaskContinuationOptions.OnlyOnFaulted);
                }
                catch (Exception e)
                {
                    Log.Warn($"Notification '{name}' failed: {e.Message}");
                }
            }

            public async Task<bool> PingAsync(int timeoutMs)
            {
                using var timeout = new CancellationTokenSource(timeoutMs);
                try
                {
                    // The timeout cancels both the call and the wait, so a UI that does not
                    // respond yields false after timeoutMs.
                    await _rpc.InvokeWithCancellationAsync("ping", null, timeout.Token).WaitAsync(timeout.Token);
                    return true;
                }
                catch (Exception e)
                {
                    Log.Debug($"UI {_instance} did not answer the ping: {e.Message}");
                    return false;
                }
            }

            public void Dispose()
            {
                // Dispose can run both from the Disconnected event and from the owner; the
                // exchange lets only the first call do the work.
                if (Interlocked.Exchange(ref _disposed, 1) == 1)
                {
                    return;
                }
                foreach (var (eventInfo, handler) in _handlers)
                {
                    // Detaching stops the status provider from calling into a closed connection.
                    eventInfo.RemoveEventHandler(_owner._eventSource, handler);
                }
                _owner.Remove(this);
                // If disposing the RPC raises Disconnected, the flag turns the second Dispose into
                // a no-op.
                _rpc.Dispose();
                _client.Dispose();
                Log.Info($"UI disconnected: {_instance}");
            }
        }
    }
}
