/*
 * Wraps a StreamJsonRpc connection over a stream from the text-communication factory, with
 * newline-delimited messages formatted by System.Text.Json. Connect always closes any earlier
 * connection first, and Close detaches the disconnect handler before disposing, so a deliberate
 * close never raises OnDisconnected. Every call goes through Call, which turns a missing or
 * disposed connection into IOException.
 */
using System.IO;
using System.Text.Json;
using Shared.Service.Interfaces;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// The JSON-RPC peer on the driver link: one JSON message per line, calls made synchronously.
    /// A remote error reaches Request as AggregateException and Request&lt;T&gt; as
    /// RemoteInvocationException; a lost or closed link surfaces as IOException.
    /// </summary>
    public class VpnRpc
    {
        public event Action? OnDisconnected;

        private readonly VpnDriverRpcService _target;
        private readonly ITextCommunicationFactory _factory;
        private JsonRpc? _rpc;

        public VpnRpc(VpnDriverRpcService target, ITextCommunicationFactory factory)
        {
            _target = target;
            _factory = factory;
        }

        public void Connect()
        {
            Close();
            var stream = _factory.Connect();
            var formatter = new SystemTextJsonFormatter();
            // Public fields carry wire names too (DisconnectedGateway).
            formatter.JsonSerializerOptions = new JsonSerializerOptions(formatter.JsonSerializerOptions) { IncludeFields = true };
            var rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, formatter));
            rpc.AddLocalRpcTarget(_target);
            rpc.Disconnected += HandleDisconnected;
            _rpc = rpc;
            // Listening starts only after _rpc is set and the handler attached, so a drop right
            // away is still reported.
            rpc.StartListening();
        }

        public void Close()
        {
            var rpc = _rpc;
            // _rpc is cleared before disposing, so a call made meanwhile fails with IOException
            // rather than using the old link.
            _rpc = null;
            if (rpc == null)
            {
                return;
            }
            rpc.Disconnected -= HandleDisconnected;
            rpc.Dispose();
        }

        public void Notification(string method, object? parameter)
        {
            // Blocks until the notification is sent; a null parameter sends the method with no
            // arguments.
            Call(rpc => parameter == null ? rpc.NotifyAsync(method) : rpc.NotifyAsync(method, parameter)).Wait();
        }

        public void Request(string method, object? parameters, int? timeoutMilliseconds)
        {
            // A single parameters object becomes the one positional argument; null sends none.
            var arguments = parameters == null ? Array.Empty<object>() : new[] { parameters };
            var task = Call(rpc => rpc.InvokeAsync(method, arguments));
            // A null timeout waits forever; 5000 gives up after five seconds with
            // TaskCanceledException, without cancelling the call itself.
            if (!task.Wait(timeoutMilliseconds ?? Timeout.Infinite))
            {
                throw new TaskCanceledException($"'{method}' got no answer in {timeoutMilliseconds} ms.");
            }
        }

        public T Request<T>(string method, params object[] parameters)
        {
            try
            {
                // GetAwaiter().GetResult() rethrows the remote error itself, unlike Wait, which
                // wraps it.
                return Call(rpc => rpc.InvokeAsync<T>(method, parameters)).GetAwaiter().GetResult();
            }
            catch (ConnectionLostException e)
            {
                throw new IOException(e.Message, e);
            }
        }

        private TTask Call<TTask>(Func<JsonRpc, TTask> call)
        {
            var rpc = _rpc ?? throw new IOException("Not connected to the VPN driver.");
            try
            {
                return call(rpc);
            }
            catch (ObjectDisposedException e)
            {
                throw new IOException(e.Message, e);
            }
        }

        private void HandleDisconnected(object? sender, JsonRpcDisconnectedEventArgs args)
        {
            OnDisconnected?.Invoke();
        }
    }
}
