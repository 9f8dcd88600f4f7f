/*
 * Builds and wires the client's logic objects from one LogicOptions. The constructor picks the
 * settings manager, the secure storage and the system information provider once, based on whether
 * the client type is Web. CreateBusinessLogic then makes a new session collection, setup, session
 * and setup logic and status provider, and joins them through events. StatusProvider,
 * IncomingContractLogic and SelectedProfile stay null until CreateBusinessLogic has run, so the UI
 * link must be set up after it.
 */
using System;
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
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication;
using Shared.Debug;
using Shared.Proxy;

namespace Shared.Client.Logic.Factory
{
    /// <summary>
    /// Creates every part of the program and joins them. The parts that the UI link needs are
    /// available once the business logic has been created.
    /// </summary>
    public class LogicFactory
    {
        private readonly LogicOptions _options;
        private readonly ISettingsManager _settingsManager;
        private readonly JsonSecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;
        /// <summary>
        /// Set by CreateBusinessLogic. It is shared by the setup, the session collection logic and
        /// the status provider, and read by SelectedProfile.
        /// </summary>
        private SessionCollection _sessionCollection;

        public LogicFactory(LogicOptions options)
        {
            _options = options;
            // Only the Web client type changes the storage and system information choices below.
            var isWeb = options.ClientType == ClientType.Web;
            _settingsManager = new JsonSettingsManager(options.DataFolder, isService: false, isWeb: isWeb);
            // The web client keeps the secure storage in its blob, so nothing is written here.
            _secureStorage = new JsonSecureStorage(isWeb ? null : options.DataFolder);
            // The web provider writes below the log folder when logging has one, and otherwise
            // below the data folder.
            _systemInformationProvider = isWeb
                ? new WebSystemInformationProvider(Log.LogFolder ?? options.DataFolder)
                : new DesktopSystemInformationProvider(options.DataFolder);
        }

        public Os OsInformation => _systemInformationProvider.OsInformation;

        public StatusProvider StatusProvider { get; private set; }

        public EmpowerIncomingContractLogic IncomingContractLogic { get; private set; }

        /// <summary>
        /// Null before CreateBusinessLogic has run or when no profile is selected.
        /// </summary>
        public string SelectedProfile => _sessionCollection?.SelectedProfile?.ExtractedId;

        public BusinessLogic CreateBusinessLogic(bool waitForReady)
        {
            // Read from the settings manager once, at the moment the business logic is created.
            var appSettings = new AppSettings
            {
                ClientType = _options.ClientType,
                AutoStart = _settingsManager.AutoStart,
                AutoSaml = _settingsManager.AutoSaml,
                KeepCredentials = _settingsManager.KeepCredentials,
                PinCaching = _settingsManager.PinCaching,
                NoIntroMessage = _settingsManager.NoIntroMessage,
            };
            _sessionCollection = new SessionCollection();
            var setup = new Setup(_options.DataFolder, _settingsManager, _secureStorage, _sessionCollection);
            var logPackageHandler = new LogPackageHandler(_options.DataFolder);
            // CreateVpnDriver is passed as a delegate, so the session logic factory makes a driver
            // when it needs one rather than here.
            var sessionLogicFactory = new SessionLogicFactory(setup, _settingsManager, _secureStorage, _systemInformationProvider,
                appSettings, logPackageHandler, _options.DataFolder, CreateVpnDriver);
            // The setup logic gets the login API factory as a method group, which ties its
            // controller logins to the session logic factory.
            var setupLogic = new SetupLogic(setup, _settingsManager, sessionLogicFactory.CreateControllerLoginApi);
            var sessionCollectionLogic = new SessionCollectionLogic(sessionLogicFactory, _sessionCollection, new ClientIdleLogic());
            StatusProvider = new StatusProvider(setupLogic, logPackageHandler, _settingsManager, _secureStorage,
                _systemInformationProvider, appSettings, _sessionCollection)
            {
                SessionCollectionLogic = sessionCollectionLogic
            };
            // These subscriptions connect the parts: profile settings from a session reach the UI
            // through the status provider, a refresh request reaches the setup logic, and every
            // secure storage blob change resends the stored settings.
            sessionLogicFactory.OnProfileSettingsReceived += StatusProvider.NotifyOnProfileConfigurationsUpdatedAsync;
            sessionLogicFactory.OnRefreshSelectedProfile += setupLogic.RefreshSelectedProfileAsync;
            _secureStorage.OnBlobChanged += StatusProvider.SendStoredSettings;
            IncomingContractLogic = new EmpowerIncomingContractLogic(StatusProvider);
            // waitForReady and the 100 ms interval are handed on unchanged to BusinessLogic.
            return new BusinessLogic(setupLogic, sessionCollectionLogic, waitForReady, TimeSpan.FromMilliseconds(100));
        }

        /// <summary>
        /// The VPN device of the chosen mode: the external driver at the driver port, or the proxy
        /// device in this process.
        /// </summary>
        private IVpnDriver CreateVpnDriver(ICertificateProvider certificateProvider)
        {
            // ProxyMode picks the in-process proxy on the loopback address with the proxy and PAC
            // ports; otherwise commands go as text over TCP to the driver port.
            return _options.ProxyMode
                ? new ProxyVpnDriver(certificateProvider, new ProxyVpnDevice(null, "127.0.0.1", _options.ProxyPort, _options.PacPort))
                : new VpnDriverConnection("vpnd", new TcpTextCommunicationFactory(_options.DriverPort));
        }
    }
}
