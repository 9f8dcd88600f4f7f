using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.DeviceClaims;

namespace Shared.Client.Logic.Components.Session;

public delegate Task ProfileSettingsReceivedDelegate(ProfileSettingsContract profileSettings,
    ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly);

/// <summary>
/// Builds the session of a profile with its own controller link and tokens, over the storage,
/// settings and system information that all sessions share.
/// </summary>
public class SessionLogicFactory
{
    private const int ControllerConnectionTimeoutSeconds = 15;

    private readonly Setup.Setup _setup;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly ISystemInformationProvider _systemInformationProvider;
    private readonly AppSettings _appSettings;
    private readonly LogPackageHandler _logPackageHandler;
    private readonly string _certificateFolder;

    /// <summary>
    /// Raised with the profile configuration that a collective sends at authorization.
    /// </summary>
    public event ProfileSettingsReceivedDelegate OnProfileSettingsReceived;

    /// <summary>
    /// Raised when a session of a group asks for the group's choice to be made anew.
    /// </summary>
    public event RefreshSelectedProfileDelegate OnRefreshSelectedProfile;

    public SessionLogicFactory(Setup.Setup setup, ISettingsManager settingsManager, ISecureStorage secureStorage,
        ISystemInformationProvider systemInformationProvider, AppSettings appSettings, LogPackageHandler logPackageHandler,
        string certificateFolder)
    {
        _setup = setup;
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        _systemInformationProvider = systemInformationProvider;
        _appSettings = appSettings;
        _logPackageHandler = logPackageHandler;
        _certificateFolder = certificateFolder;
    }

    public Task<ISessionLogic> CreateAsync(Profile profile)
    {
        ISessionLogic session = new SessionLogic(profile, CreateControllerLoginApi(out ControllerApi controllerApi, out TokenProvider tokenProvider,
                out CertificateProvider certificateProvider), controllerApi, tokenProvider, certificateProvider,
            new ActionCenter(new ShortcutHandler()), _secureStorage, _appSettings, _certificateFolder,
            (settings, collective, applyDirectly) => OnProfileSettingsReceived?.Invoke(settings, collective, applyDirectly) ?? Task.CompletedTask,
            () => OnRefreshSelectedProfile?.Invoke());
        return Task.FromResult(session);
    }

    /// <summary>
    /// A controller link of its own, so that using it leaves the sessions' tokens alone.
    /// </summary>
    public IControllerLoginApi CreateControllerLoginApi() => CreateControllerLoginApi(out _, out _, out _);

    private IControllerLoginApi CreateControllerLoginApi(out ControllerApi controllerApi, out TokenProvider tokenProvider,
        out CertificateProvider certificateProvider)
    {
        tokenProvider = new TokenProvider();
        certificateProvider = new CertificateProvider(_secureStorage, tokenProvider);
        IDeviceScriptHandler scriptHandler = string.IsNullOrEmpty(_settingsManager.ScriptsPath)
            ? new NullDeviceScriptHandler()
            : new DeviceScriptHandler(_settingsManager);
        controllerApi = new ControllerApi(_secureStorage, _systemInformationProvider, certificateProvider, tokenProvider, _setup,
            new DeviceClaimsHandler(_systemInformationProvider, new DefaultOnDemandClaimProvider(), scriptHandler),
            new OverrideSrcIpProvider(), ControllerConnectionTimeoutSeconds);
        return new ControllerLoginApi(controllerApi, certificateProvider, _secureStorage, tokenProvider, false);
    }
}
