/*
 * Opens a new TCP connection to the loopback address on the configured port each time Connect is
 * called, and returns its stream. Socket errors, such as a refused connection, become IOException
 * naming the port.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Shared.Service.Interfaces;

namespace Shared.Communication
{
    /// <summary>
    /// Reaches the VPN driver over TCP on the loopback address at the configured port.
    /// </summary>
    public class TcpTextCommunicationFactory : ITextCommunicationFactory
    {
        private readonly int _port;

        public TcpTextCommunicationFactory(int port)
        {
            _port = port;
        }

        public System.IO.Stream Connect()
        {
            // Disposed here only on failure. On success the caller owns the connection through the
            // returned stream.
            var client = new TcpClient { NoDelay = true };
            try
            {
                client.Connect(IPAddress.Loopback, _port);
                return client.GetStream();
            }
            catch (SocketException e)
            {
                client.Dispose();
                throw new IOException($"VPN driver at port {_port} cannot be reached: {e.Message}", e);
            }
        }
    }
}
