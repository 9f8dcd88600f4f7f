/*
 * Presents one site's share of the driver's control-channel traffic as a text message stream.
 * Messages for every site arrive through events on the shared communication object. Only those
 * with a matching site id are serialized to JSON and queued on an unbounded channel, which
 * ReadMessage and ReadMessageAsync drain. Outgoing text is buffered until it contains a newline,
 * then parsed as JSON and sent tagged with this site id. A single cancellation source ends pending
 * and future reads when the connection drops, the driver reports an error for this site, or the
 * object is disposed.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Utility.Json;


namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverControlChannel : ITextMessageCommunication, IDisposable
    {
        private readonly IVpnDriverControlChannelCommunication _vpnDriverCommunication;
        private readonly string _siteId;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private readonly Channel<string> _incomingMessages = Channel.CreateUnbounded<string>();
        /// <summary>
        /// Holds partial writes, guarded by _writeLock, until a newline arrives.
        /// </summary>
        private string _sendBuffer = "";

        private readonly Object _writeLock = new Object();

        public VpnDriverControlChannel(IVpnDriverControlChannelCommunication vpnDriverCommunication, string siteId)
        {
            _siteId = siteId;
            _vpnDriverCommunication = vpnDriverCommunication;
            vpnDriverCommunication.OnControlChannelMessageReceived += FilterIncomingMessage;
            vpnDriverCommunication.OnControlChannelErrorReceived += Disconnect;
            vpnDriverCommunication.OnConnectionChanged += ConnectionChanged;
        }

        private void FilterIncomingMessage(string siteId, object? message)
        {
            if (siteId != _siteId)
            {
                return;
            }

            var messageString = Serializer.ToJson(message);
            try
            {
                // The channel is unbounded, so writes are never refused for capacity. After
                // Dispose completes the writer, TryWrite returns false and the message is dropped.
                _incomingMessages.Writer.TryWrite(messageString);
            }
            catch (InvalidOperationException)
            {
                // Two reasons for failure:
                // * Channel is closed.
                // * Channel is full (use error handling).
                // Both are not interesting for VPND at this moment.
            }
        }

        private void ConnectionChanged(bool connected)
        {
            if (!connected)
            {
                // A cancelled token source cannot be reset, so after any disconnect every read on
                // this instance fails, even once the driver reconnects.
                _cancellationTokenSource.Cancel();
            }
        }
        private void Disconnect(string siteId)
        {
            if (siteId != _siteId)
            {
                return;
            }

            _cancellationTokenSource.Cancel();
        }
        /// <summary>
        /// Blocks the calling thread until a message or cancellation arrives. Cancellation maps to
        /// "connection is lost", and reading a completed, empty channel maps to "connection already
        /// closed"; both surface as IOException.
        /// </summary>
        public string ReadMessage()
        {
            try
            {
                ValueTask<string> readValueTask = _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
                return readValueTask.AsTask().GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                throw new IOException($"'{_siteId}': vpnd connection is lost.");
            }
            catch (ChannelClosedException)
            {
                throw new IOException($"'{_siteId}': connection already closed.");
            }
        }

        public async Task<string> ReadMessageAsync()
        {
            try
            {
                
                return await _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                throw new IOException($"'{_siteId}': vpnd connection is lost.");
            }
            catch (ChannelClosedException)
            {
                throw new IOException($"'{_siteId}': connection already closed.");
            }
        }

        /// <summary>
        /// Example: sending "{\"a\":" stores it and returns; sending "1}\n" next finds the newline
        /// and parses the joined text. The buffer is cleared before parsing, so text that fails to
        /// parse is discarded while the JSON exception propagates to the caller.
        /// </summary>
        public void SendMessage(string message)
        {
            lock(_writeLock)
            {
                _sendBuffer += message;
                
                // Do we have a complete message?
                if (_sendBuffer.IndexOf('\n') == -1)
                {
                    return;
                }

                var completeMessage = _sendBuffer;
                _sendBuffer = "";

                var jsonMessage = System.Text.Json.JsonDocument.Parse(completeMessage);
                var messageContract = new VpnDriverControlChannelMessageContract
                {
                    SiteId = _siteId,
                    Message = jsonMessage
                };
                _vpnDriverCommunication.SendControlChannelMessage(messageContract);
            }
        }

        /// <summary>
        /// Task.Run moves the blocking work, including the lock, onto a pool thread so the caller's
        /// thread is released.
        /// </summary>
        public Task SendMessageAsync(string message)
        {
            // This method is called via a .NET IPC framework which
            // is starved for threads unless this call is really made asynchronous.
            return Task.Run(() => SendMessage(message));
        }

        /// <summary>
        /// Cancelling first wakes any blocked reader before the writer is completed and the event
        /// handlers are detached.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _cancellationTokenSource.Cancel();
                _incomingMessages.Writer.Complete();
                _vpnDriverCommunication.OnControlChannelMessageReceived -= FilterIncomingMessage;
                _vpnDriverCommunication.OnControlChannelErrorReceived -= Disconnect;
                _vpnDriverCommunication.OnConnectionChanged -= ConnectionChanged;
            }
            catch (ThreadAbortException)
            {
                // getting closed
            }
        }
    }
}
