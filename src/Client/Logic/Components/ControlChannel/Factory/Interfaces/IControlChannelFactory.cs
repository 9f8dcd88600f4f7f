using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces
{
    public interface IControlChannelFactory
    {
        /// <summary>
        /// Opens a control session for the owner; throws IOException when the link cannot be opened.
        /// </summary>
        IControlChannelClient CreateControlChannelClient(IGatewayLogic owner);

        /// <summary>
        /// Closes the link of the last session opened.
        /// </summary>
        void CleanUp();
    }
}
