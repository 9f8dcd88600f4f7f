using System;
using System.IO;
using System.Threading;
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;

namespace Shared.Client.Logic.Factory
{
    /// <summary>
    /// Creates every part of the program and joins them. The parts that the UI link needs are
    /// available once the business logic has been created.
    /// </summary>
    public class LogicFactory
    {
        private readonly string _dataFolder;
        private readonly int _driverPort;
        private readonly ClientType _clientType;
        private readonly bool _proxyMode;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private SessionCollection _sessionCollection;

        public LogicFactory(string dataFolder, int driverPort, ClientType clientType, bool proxyMode)
        {
            _dataFolder = dataFolder;
            _driverPort = driverPort;
            _clientType = clientType;
            _proxyMode = proxyMode;
            _settingsManager = new JsonSettingsManager(dataFolder, isService: false, isWeb: clientType == ClientType.Web);
            // The web client keeps the secure storage in its blob, so nothing is written here.
            _secureStorage = new JsonSecureStorage(clientType == ClientType.Web ? null : Path.Combine(dataFolder, "secure.json"));
            _systemInformationProvider = clientType == ClientType.Web
                ? new WebSystemInformationProvider(Log.LogFolder ?? dataFolder)
                : new NullSystemInformationProvider();
        }

        public Os OsInformation => _systemInformationProvider.OsInformation;

        public StatusProvider StatusProvider { get; private set; }

        public EmpowerIncomingContractLogic IncomingContractLogic { get; private set; }

        public string SelectedProfile => _sessionCollection?.SelectedProfile?.ExtractedId;

        public BusinessLogic CreateBusinessLogic(bool waitForReady)
        {
            var appSettings = new AppSettings
            {
                ClientType = _clientType,
                AutoStart = _settingsManager.AutoStart,
                AutoSaml = _settingsManager.AutoSaml,
                KeepCredentials = _settingsManager.KeepCredentials,
                PinCaching = _settingsManager.PinCaching,
                NoIntroMessage = _settingsManager.NoIntroMessage,
            };
            _sessionCollection = new SessionCollection();
            var setup = new Setup(_dataFolder, _settingsManager, _secureStorage, _sessionCollection);
            var logPackageHandler = new LogPackageHandler(_dataFolder);
            var sessionLogicFactory = new SessionLogicFactory(setup, _settingsManager, _secureStorage, _systemInformationProvider,
                appSettings, logPackageHandler, _dataFolder);
            var setupLogic = new SetupLogic(setup, _settingsManager, sessionLogicFactory.CreateControllerLoginApi);
            var sessionCollectionLogic = new SessionCollectionLogic(sessionLogicFactory, _sessionCollection, new ClientIdleLogic(0));
            StatusProvider = new StatusProvider(setupLogic, logPackageHandler, _settingsManager, _secureStorage,
                _systemInformationProvider, appSettings, _sessionCollection)
            {
                SessionCollectionLogic = sessionCollectionLogic
            };
            sessionLogicFactory.OnProfileSettingsReceived += StatusProvider.NotifyOnProfileConfigurationsUpdatedAsync;
            sessionLogicFactory.OnRefreshSelectedProfile += setupLogic.RefreshSelectedProfileAsync;
            if (_clientType == ClientType.Web)
            {
                SendStoredSettingsOnChange((JsonSecureStorage) _secureStorage);
            }
            IncomingContractLogic = new EmpowerIncomingContractLogic(StatusProvider);
            return new BusinessLogic(setupLogic, sessionCollectionLogic, waitForReady, TimeSpan.FromMilliseconds(100));
        }

        /// <summary>
        /// The web client keeps the secure storage: whenever the state is pushed and the storage
        /// has changed since the UI last handed it over or received it, the new blob goes to the UI.
        /// </summary>
        private void SendStoredSettingsOnChange(JsonSecureStorage secureStorage)
        {
            var sent = secureStorage.ToBlob();
            secureStorage.OnReload += () => sent = secureStorage.ToBlob();
            StatusProvider.OnSendCurrentState += () =>
            {
                var blob = secureStorage.ToBlob();
                if (Interlocked.Exchange(ref sent, blob) != blob)
                {
                    StatusProvider.SendStoredSettings(blob);
                }
            };
        }
    }
}
