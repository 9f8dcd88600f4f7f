/*
 * Hands out per-site text channels that all share one VPN driver connection, and refuses to open
 * any while that driver reports itself disconnected.
 */
using System.IO;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// Opens a site's control channel through the VPN driver, once the driver is connected.
    /// </summary>
    public class VpnDriverControlChannelFactory : ITextMessageCommunicationFactory
    {
        private readonly IVpnDriverControlChannelCommunication _driver;

        public VpnDriverControlChannelFactory(IVpnDriverControlChannelCommunication driver)
        {
            _driver = driver;
        }

        public ITextMessageCommunication Create(string siteId)
        {
            // Checked on every call, so a channel asked for before the driver connects fails with
            // an IOException instead of being built over a down link.
            if (!_driver.Connected)
            {
                throw new IOException("The VPN driver is not connected.");
            }
            return new VpnDriverControlChannel(_driver, siteId);
        }
    }
}
