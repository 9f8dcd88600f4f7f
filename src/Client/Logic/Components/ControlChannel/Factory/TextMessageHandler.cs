/*
 * Adapts a text-message link to StreamJsonRpc's message handler. Each incoming text is encoded as
 * UTF-8 bytes and handed to the formatter. Each outgoing message is serialized into a buffer,
 * decoded back to a string, and sent with a trailing newline.
 */
using System.Buffers;
using System.IO;
using System.Text;
using Shared.Base.Stream.Interfaces;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.Logic.Components.ControlChannel.Factory
{
    /// <summary>
    /// Carries one JSON-RPC message per text message; a lost link ends the stream.
    /// </summary>
    public class TextMessageHandler : IJsonRpcMessageHandler
    {
        private readonly ITextMessageCommunication _communication;

        public TextMessageHandler(ITextMessageCommunication communication, IJsonRpcMessageFormatter formatter)
        {
            _communication = communication;
            Formatter = formatter;
        }

        public bool CanRead => true;

        public bool CanWrite => true;

        public IJsonRpcMessageFormatter Formatter { get; }

        public async ValueTask<JsonRpcMessage?> ReadAsync(CancellationToken cancellationToken)
        {
            string text;
            try
            {
                // WaitAsync lets cancellation end this wait without cancelling the read itself. An
                // IOException counts as a lost link, and returning null tells JsonRpc the stream
                // has ended.
                text = await _communication.ReadMessageAsync().WaitAsync(cancellationToken);
            }
            catch (IOException)
            {
                return null;
            }
            return Formatter.Deserialize(new ReadOnlySequence<byte>(Encoding.UTF8.GetBytes(text)));
        }

        public async ValueTask WriteAsync(JsonRpcMessage jsonRpcMessage, CancellationToken cancellationToken)
        {
            var buffer = new ArrayBufferWriter<byte>();
            Formatter.Serialize(buffer, jsonRpcMessage);
            // The newline ends each message. The send is awaited, so the write completes only
            // after the link accepts the text.
            await _communication.SendMessageAsync(Encoding.UTF8.GetString(buffer.WrittenSpan) + "\n");
        }
    }
}
