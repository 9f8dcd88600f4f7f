using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Debug;
using Shared.DeviceClaims;

namespace Shared.Client.Logic.Components.Session;

public delegate Task ProfileSettingsReceivedDelegate(ProfileSettingsContract profileSettings,
    ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly);

/// <summary>
/// What all sessions share: storage, system information, settings, the log package, the folder of
/// the user's certificates, how a session reaches its VPN device (an IVpnDriver that also carries
/// the gateways' control channel) and the hooks back to the setup.
/// </summary>
public record SessionEnvironment(ISecureStorage SecureStorage, ISystemInformationProvider SystemInformation, AppSettings AppSettings,
    LogPackageHandler LogPackageHandler, string CertificateFolder, Func<IVpnDriver> CreateVpnDriver,
    ProfileSettingsReceivedDelegate OnProfileSettingsReceived, RefreshSelectedProfileDelegate OnRefreshSelectedProfile);

/// <summary>
/// One session's link to its controller, with the tokens and certificates it holds.
/// </summary>
public record ControllerLink(IControllerLoginApi LoginApi, ControllerApi Api, TokenProvider Tokens, CertificateProvider Certificates,
    IDeviceClaimsHandler DeviceClaims);

/// <summary>
/// Builds the session of a profile with its own controller link and tokens.
/// </summary>
public class SessionLogicFactory
{
    private const int ControllerConnectionTimeoutSeconds = 15;

    private readonly Setup.Setup _setup;
    private readonly ISettingsManager _settingsManager;
    private readonly SessionEnvironment _environment;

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
        string certificateFolder, Func<IVpnDriver> createVpnDriver)
    {
        _setup = setup;
        _settingsManager = settingsManager;
        _environment = new SessionEnvironment(secureStorage, systemInformationProvider, appSettings, logPackageHandler, certificateFolder,
            createVpnDriver, (settings, collective, applyDirectly) => OnProfileSettingsReceived?.Invoke(settings, collective, applyDirectly) ?? Task.CompletedTask,
            () => OnRefreshSelectedProfile?.Invoke());
    }

    public Task<ISessionLogic> CreateAsync(Profile profile)
    {
        return Task.FromResult<ISessionLogic>(new SessionLogic(profile, CreateControllerLink(), _environment));
    }

    /// <summary>
    /// A controller link of its own, so that using it leaves the sessions' tokens alone.
    /// </summary>
    public IControllerLoginApi CreateControllerLoginApi() => CreateControllerLink().LoginApi;

    private ControllerLink CreateControllerLink()
    {
        TokenProvider tokenProvider = new();
        CertificateProvider certificateProvider = new(_environment.SecureStorage, tokenProvider);
        IDeviceScriptHandler scriptHandler = string.IsNullOrEmpty(_settingsManager.ScriptsPath)
            ? new NullDeviceScriptHandler()
            : new DeviceScriptHandler(_settingsManager);
        DeviceClaimsHandler deviceClaims = new(_environment.SystemInformation, new DefaultOnDemandClaimProvider(), scriptHandler);
        ControllerApi controllerApi = new(_environment.SecureStorage, _environment.SystemInformation, certificateProvider, tokenProvider, _setup,
            deviceClaims, new OverrideSrcIpProvider(), ControllerConnectionTimeoutSeconds);
        return new ControllerLink(new ControllerLoginApi(controllerApi, certificateProvider, _environment.SecureStorage, tokenProvider, false),
            controllerApi, tokenProvider, certificateProvider, deviceClaims);
    }
}
