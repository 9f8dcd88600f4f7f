/*
 * Collects device claims into a fresh DeviceClaimsToken on every update. Fixed system facts come
 * first, then each non-script on-demand claim, then the runScript claims, whose scripts are
 * checked against the controller's checksums and fetched through the caller's function when
 * missing or changed. The new token replaces DeviceClaimsToken only if the update was not
 * cancelled, and DeviceClaimsUpdated fires only when the claims differ from the previous set.
 * CleanUp cancels a running update by swapping the cancellation source, which each update captures
 * when it starts.
 */
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.DeviceClaims;

/// <summary>
/// Builds the device claims token: the system information, the on-demand claims the controller
/// asked for, and the output of the device scripts it named (fetched when missing or changed).
/// </summary>
public class DeviceClaimsHandler : IDeviceClaimsHandler
{
    /// <summary>
    /// The command that marks a claim as a device script to run. Every other command goes to
    /// Evaluate.
    /// </summary>
    private const string RunScript = "runScript";
    /// <summary>
    /// Each script run gets at most 60 seconds.
    /// </summary>
    private const int ScriptTimeoutMs = 60000;
    private readonly ISystemInformationProvider _systemInformationProvider;
    private readonly IOnDemandClaimProvider _onDemandClaimProvider;
    private readonly IDeviceScriptHandler _deviceScriptHandler;
    /// <summary>
    /// Replaced by CleanUp. Each update keeps the source it found when it started, so a cancel
    /// reaches only updates that began before it.
    /// </summary>
    private CancellationTokenSource _cancellation = new();

    public DeviceClaimsHandler(ISystemInformationProvider systemInformationProvider, IOnDemandClaimProvider onDemandClaimProvider,
        IDeviceScriptHandler deviceScriptHandler)
    {
        _systemInformationProvider = systemInformationProvider;
        _onDemandClaimProvider = onDemandClaimProvider;
        _deviceScriptHandler = deviceScriptHandler;
    }

    public DeviceClaimsToken? DeviceClaimsToken { get; private set; }
    public event Action<DeviceClaimsToken>? DeviceClaimsUpdated;

    public async Task StartDeviceClaimsUpdateAsync(List<OnDemandClaimContract>? onDemandClaims,
        List<DeviceScriptChecksumContract>? deviceScriptChecksums,
        Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
    {
        // Captured once. A CleanUp during the awaits below cancels this source, while later
        // updates use the new one.
        var cancellation = _cancellation;
        var token = new DeviceClaimsToken();
        var system = _systemInformationProvider;
        token.Claims["deviceId"] = system.DeviceInfo.DeviceId;
        token.Claims["platform"] = system.DeviceInfo.Platform;
        token.Claims["clientVersion"] = system.GetClientVersion();
        token.Claims["locale"] = system.GetLocale();
        token.Claims["isAdmin"] = system.IsAdmin();
        token.Claims["firewallEnabled"] = system.IsFirewallEnabled();
        token.Claims["macAddresses"] = system.GetFilteredMacAddresses();
        token.Claims["custom"] = system.GetCustomClaims();

        // Evaluated one by one before any script runs. A failing claim is stored as null instead
        // of stopping the update.
        foreach (var claim in (onDemandClaims ?? new()).Where(claim => claim.Command != RunScript))
        {
            token.Claims[ClaimName(claim)] = Evaluate(claim);
        }

        try
        {
            // Receives the runScript claims and the checksum list. With no checksums no script
            // runs, and those claims get no entry at all.
            await RunScriptsAsync(token, onDemandClaims?.Where(claim => claim.Command == RunScript).ToList() ?? new(),
                deviceScriptChecksums ?? new(), downloadFunction, cancellation.Token);
        }
        finally
        {
            // Script files are cleaned up even if running them threw. The exception still
            // propagates, and the new token is dropped.
            _deviceScriptHandler.CleanUp();
        }

        // A cancelled update keeps the previous token and raises no event.
        if (cancellation.IsCancellationRequested)
        {
            return;
        }

        // Pairs are compared after sorting by key, so the order of insertion does not matter. The
        // first token always counts as changed.
        var changed = DeviceClaimsToken == null || !DeviceClaimsToken.Claims.OrderBy(claim => claim.Key)
            .SequenceEqual(token.Claims.OrderBy(claim => claim.Key));
        // Stored even when nothing changed, so the property always holds the latest collection.
        DeviceClaimsToken = token;
        Log.Info($"Device claims collected: {token.Claims.Count} claim(s).");
        if (changed)
        {
            DeviceClaimsUpdated?.Invoke(token);
        }
    }

    private async Task RunScriptsAsync(DeviceClaimsToken token, List<OnDemandClaimContract> scriptClaims,
        List<DeviceScriptChecksumContract> checksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> download,
        CancellationToken cancellationToken)
    {
        if (checksums.Count == 0)
        {
            return;
        }

        // Returns the scripts that need downloading, keyed by name, and through paths gives the
        // local paths of the scripts that are already valid.
        var toDownload = _deviceScriptHandler.CheckScripts(checksums, out var paths);
        if (toDownload.Count > 0)
        {
            try
            {
                // Runs the download on the thread pool. If cancellation was already requested, the
                // download never starts and the task passed on is cancelled.
                await _deviceScriptHandler.SaveScriptsAsync(Task.Run(() => download(toDownload.Keys), cancellationToken));
                // Checked again after saving, so paths now also holds the scripts that arrived
                // with matching checksums.
                toDownload = _deviceScriptHandler.CheckScripts(checksums, out paths);
            }
            catch (Exception e)
            {
                // A failed download is only logged. Scripts that were already valid still run, and
                // the rest get null claims below.
                Log.Warn($"Device scripts could not be fetched: {e.Message}");
            }

            // Names that are still due for download and have no path are the ones that failed.
            // Each is logged once.
            foreach (var name in toDownload.Keys.Where(name => !paths.ContainsKey(name)))
            {
                Log.Warn($"Device script '{name}' does not match its checksum and is not run.");
            }
        }

        foreach (var claim in scriptClaims)
        {
            // The first argument names the script, and the rest are joined with spaces as its
            // arguments: Args ["check", "-a", "1"] runs check with "-a 1".
            var name = claim.Args.FirstOrDefault();
            if (name == null || !paths.TryGetValue(name, out var path))
            {
                Log.Warn($"Device script '{name}' is not available.");
                // A missing or unknown script still gets an entry in the claims, with a null
                // value.
                token.Claims[ClaimName(claim)] = null;
                continue;
            }

            // Scripts run one after another, each awaited before the next starts.
            token.Claims[ClaimName(claim)] = await _deviceScriptHandler.RunDeviceScriptAsync(Task.FromResult(path),
                string.Join(" ", claim.Args.Skip(1)), ScriptTimeoutMs, cancellationToken);
        }
    }

    /// <summary>
    /// Without a Name, the key is built from the command and its arguments: fileSize with Args
    /// ["a", "b"] gives "fileSize:a,b".
    /// </summary>
    private static string ClaimName(OnDemandClaimContract claim) => claim.Name ?? $"{claim.Command}:{string.Join(",", claim.Args)}";

    private object? Evaluate(OnDemandClaimContract claim)
    {
        // Only the first argument is used. With no arguments, an empty string is passed.
        var argument = claim.Args.FirstOrDefault() ?? "";
        var provider = _onDemandClaimProvider;
        try
        {
            // An unknown command throws inside the try, so it ends as a null claim with a warning,
            // like any provider failure.
            return claim.Command switch
            {
                "fileSize" => provider.FileSize(argument),
                "fileExists" => provider.FileExists(argument),
                "fileCreated" => provider.FileCreated(argument),
                "fileUpdated" => provider.FileUpdated(argument),
                "fileVersion" => provider.FileVersion(argument),
                "fileSha512" => provider.FileSHA512(argument),
                "processRunning" => provider.ProcessRunning(argument),
                "processList" => provider.ProcessList(),
                "serviceRunning" => provider.ServiceRunning(argument),
                "serviceList" => provider.ServiceList(),
                "regExists" => provider.RegExists(argument),
                "regQuery" => provider.RegQuery(argument),
                _ => throw new NotSupportedException($"Unknown on-demand claim '{claim.Command}'.")
            };
        }
        catch (Exception e)
        {
            // The claim object itself is interpolated, so the logged text is whatever its ToString
            // gives.
            Log.Warn($"On-demand claim {claim} failed: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Forgets the claims and stops an update that is still running.
    /// </summary>
    public void CleanUp()
    {
        // Cancels the source of the running update before replacing it, so that update drops its
        // result. The next update picks up the new source.
        _cancellation.Cancel();
        _cancellation = new CancellationTokenSource();
        DeviceClaimsToken = null;
        _deviceScriptHandler.CleanUp();
    }
}
