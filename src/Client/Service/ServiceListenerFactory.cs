using System;
using System.Collections.Generic;
using System.Net;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Factory;

namespace Shared.Client.Service
{
    /// <summary>
    /// Builds the UI link on 127.0.0.1 at the UI port. The logic's parts are read when a listener
    /// is created, which happens only after the logic has been built.
    /// </summary>
    public class ServiceListenerFactory(LogicFactory logicFactory, int port) : IServiceListenerFactory
    {
        public IServiceListener CreateServiceListener()
        {
            var statusProvider = logicFactory.StatusProvider;
            var isWeb = statusProvider.AppSettings.ClientType == ClientType.Web;
            var payloads = new Dictionary<string, Func<object>>
            {
                ["sendCurrentState"] = () => StateView.From(statusProvider, logicFactory.SelectedProfile),
                ["webStatusUpdated"] = () => statusProvider.SessionDetailsHandler.SessionDetails,
            };
            return new TcpServiceListener(new IPEndPoint(IPAddress.Loopback, port), statusProvider,
                instance => new EmpowerRpcService(statusProvider, logicFactory.IncomingContractLogic, isWeb, instance),
                payloads);
        }
    }
}
