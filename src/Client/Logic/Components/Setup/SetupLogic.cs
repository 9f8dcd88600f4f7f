/*
 * Serializes profile setup work through a queue of unstarted tasks. The public "Async" methods
 * only enqueue work and raise OnSetupWillBeUpdated. The work itself runs when Process drains the
 * queue on its caller's thread, raising OnSetupUpdated after each task. Retrieval first applies
 * profile configurations waiting on disk, then selects or repairs the selected profile, or
 * migrates stored default profiles and the controller URL when no profiles exist. Configurations
 * from an admin collective are compared with the stored profiles and either applied or stored for
 * later. In service or web mode, an increasing retry timer re-runs retrieval whenever the queue is
 * idle and the timer has timed out.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Runtime.CompilerServices;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Url;
using Shared.Client.Url.Contracts;
using Shared.Debug;
using Shared.Extensions;
using StreamJsonRpc;
using ClientResources = Shared.Client.Resources.DisplayMessages;

namespace Shared.Client.Logic.Components.Setup;

public class SetupLogic
{
    private readonly Setup _currentSetup;
    private readonly ISettingsManager _settingsManager;
    private readonly Func<IControllerLoginApi> _controllerLoginApiFactory;
    /// <summary>
    /// Starts inactive. RetrieveSetupAsync restarts it in service or web mode, CreateProfile resets
    /// it after storing a profile, and Process checks it only while the queue is empty.
    /// </summary>
    private readonly RetryTimer _headlessRetryTimer;

    public event Action OnSetupWillBeUpdated;
    public event SetupUpdated OnSetupUpdated;
    public event InitializeSetupResult OnInitializeSetupResult;

    public delegate void InitializeSetupResult(string errorMessage);
    public delegate void SetupUpdated();

    public bool WillMigrate { get; private set; }

    /// <summary>
    /// Holds tasks built with new Task(...) that are never started elsewhere. Process runs them
    /// with RunSynchronously, so any awaiter handed out for a task completes only during a Process
    /// call.
    /// </summary>
    private readonly ConcurrentQueue<Task> _taskProcessingQueue = new();

    public SetupLogic(Setup setup, ISettingsManager settingsManager, Func<IControllerLoginApi> controllerLoginApiFactory)
    {
        _currentSetup = setup;
        _settingsManager = settingsManager;
        _controllerLoginApiFactory = controllerLoginApiFactory;
        // The delay grows between a minimum of 1 and a maximum of 30 in the timer's own units, and
        // is measured against Time values passed to HasTimedOut.
        _headlessRetryTimer = new RetryTimerIncreasing(
            minRetryDelay: 1,
            maxRetryDelay: 30,
            initialBehavior: RetryTimer.Behavior.Inactive
        );

        // Only schedules the initial retrieval; nothing is loaded until the first Process call.
        RetrieveSetupAsync();
    }

    public void RetrieveSetupAsync()
    {
        _taskProcessingQueue.Enqueue(new Task(() =>
        {
            // Headless modes arm the timer on every retrieval, so Process re-enqueues retrieval
            // after the delay if the setup is still not created.
            if (_settingsManager.IsService || _settingsManager.IsWeb)
            {
                _headlessRetryTimer.RestartTimer(Time.GetTimeInSecondsSinceStart(), RetryTimer.Behavior.Normal);
            }

            // Pending disk configurations are applied before Preload, so the profile list read
            // next already includes their additions and removals.
            ApplyProfileConfigurationsFromDisk();

            _currentSetup.Preload();
            List<string> profileIds = _currentSetup.Profiles.Select(p => p.ExtractedId).ToList();
            string selectedProfile = _settingsManager.Profile;

            if (profileIds.Count == 0)
            {
                Log.Info("No profiles found. Checking stored setup.");
                InitializeSetup();
                return;
            }

            // A stale selection falls back to the first profile and is persisted. For example,
            // with ids ["a","b"] and a stored selection of "c", the settings become "a".
            if (!profileIds.Contains(selectedProfile))
            {
                string newSelectedProfileId = profileIds.First();
                _settingsManager.Profile = newSelectedProfileId;
                selectedProfile = newSelectedProfileId;
            }

            _currentSetup.SetProfile(selectedProfile);
        }));

        // Raised after enqueuing but before the task runs, which happens in the next Process call.
        OnSetupWillBeUpdated?.Invoke();
    }

    private void InitializeSetup()
    {
        // Cleared so that the only errors reported are those recorded by CheckProfile and
        // CreateProfile during this run.
        _currentSetup.ErrorMessage = null;

        List<string> storedProfiles = _settingsManager.DefaultProfiles ?? new List<string>();
        string storedController = _settingsManager.ControllerUrl?.ToString();
        // Stored defaults come first and the controller URL last. Null or empty entries are
        // dropped, and each remaining entry must pass CheckProfile, which records its error. For
        // example, defaults ["x"] with no controller URL give ["x"] only if x validates.
        List<string> combinedProfiles = new List<string>(storedProfiles).Append(storedController)
            .Where(x => !string.IsNullOrEmpty(x) && CheckProfile(x))
            .ToList();

        if (!combinedProfiles.Any())
        {
            Log.Info("No setup is stored.");
            // Separates two cases. If something was stored but nothing validated, it reports
            // CheckProfile's error, or InvalidControllerUrl if none was recorded. If nothing was
            // stored at all, it reports a fixed message.
            if (storedProfiles.Any() || !string.IsNullOrEmpty(storedController))
            {
                _currentSetup.ErrorMessage ??= ClientResources.InvalidControllerUrl;
                OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage);
                return;
            }

            OnInitializeSetupResult?.Invoke("No profiles configured.");
            return;
        }

        Log.Info("Found stored default profile(s).");
        // Set as soon as one stored entry validates, even if every later CreateProfile call fails.
        WillMigrate = true;

        List<Profiles.Profile> createdProfiles = new();
        // An ErrorMessageException only records its message and the loop continues. Any other
        // exception leaves the loop and ends the running task in a faulted state, since
        // RunSynchronously stores the exception in the task rather than rethrowing it.
        foreach (string profile in combinedProfiles)
        {
            try
            {
                createdProfiles.Add(CreateProfile(profile));
            }
            catch (ErrorMessageException e)
            {
                _currentSetup.ErrorMessage = e.ErrorMessage.Message;
                continue;
            }
        }

        if (createdProfiles.Count > 0)
        {
            _currentSetup.Preload();

            // Prefers the profile whose id matches the stored selection. Otherwise it takes the
            // last one created, which is the controller URL's profile when that URL was valid,
            // because it was appended last.
            Profiles.Profile createdProfile = createdProfiles.Find(profile => profile.ExtractedId == _settingsManager.Profile);
            createdProfile ??= createdProfiles.Last();
            _currentSetup.SetProfile(createdProfile);
        }

        // The message can be non-null even when some profiles were created, since a failure for
        // one entry does not stop the others.
        OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage);
    }

    private bool CheckProfile(string url)
    {
        try
        {
            // Validation considers the collectives listed in ProfilesControlledByAdminCollectives,
            // so a URL blocked by admin control fails here with ProfilesControlledByAdmin.
            UrlFormatter.ValidateControllerUrl(url, _settingsManager.ProfilesControlledByAdminCollectives, out _);
        }
        catch (UrlException e)
        {
            if (e.UserFriendlyError == ClientResources.ProfilesControlledByAdmin)
            {
                Log.Warn($"Stored profile cannot be applied because the Collective's Client profile configuration still has control. Please use the configurator tool to re-claim control.");
            }
            else
            {
                Log.Warn(e.Message);
            }

            // Overwrites any earlier error, so after several failures only the last one checked is
            // kept.
            _currentSetup.ErrorMessage = e.UserFriendlyError;
            return false;
        }

        return true;
    }

    // When code needs to wait for user approval it can schedule a task and then wait for a result.
    public TaskAwaiter AcceptUserApprovalAsync()
    {
        Task task = new(() =>
        {
            _currentSetup.AcceptUserApproval();
        });
        _taskProcessingQueue.Enqueue(task);
        // The returned awaiter completes only after Process runs the task.
        return task.GetAwaiter();
    }

    public Profiles.Profile FindProfile(Uri controllerUrl, string identityProviderName)
    {
        return _currentSetup.FindProfile(controllerUrl, identityProviderName);
    }

    public IList<Profiles.Profile> ListProfiles()
    {
        return _currentSetup.FetchAllProfiles();
    }

    // When code needs to wait for profile creation it can schedule a task and then wait for a result.
    public TaskAwaiter<Profiles.Profile> CreateNewProfileAsync(string url)
    {
        // Unlike RetrieveSetupAsync, the event is raised before the task is enqueued.
        OnSetupWillBeUpdated?.Invoke();
        Task<Profiles.Profile> task = new(() =>
        {
            // An exception from CreateProfile faults this task, so a caller awaiting the awaiter
            // receives it.
            Profiles.Profile profile = CreateProfile(url);
            _currentSetup.SetProfile(profile);
            _currentSetup.SynchronizeProfile(profile);
            return profile;
        });
        _taskProcessingQueue.Enqueue(task);
        return task.GetAwaiter();
    }

    private Profiles.Profile CreateProfile(string url)
    {
        Log.Info("Creating a profile.");
        try
        {
            // Passes the distinct, non-empty collectives that already configure stored profiles
            // into URL validation.
            List<string> seenConfiguringCollectives = _currentSetup.FetchAllProfiles()
                .Select(x => x.ConfiguringCollective)
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct()
                .ToList();

            Uri controllerUrl = UrlFormatter.ValidateControllerUrl(url, seenConfiguringCollectives, out UrlConfigContract urlConfigContract);
            ControllerUrl controller = new(controllerUrl, urlConfigContract.Spa);

            using IControllerLoginApi controllerLoginApi = _controllerLoginApiFactory.Invoke();
            controllerLoginApi.InitializeController(controller, urlConfigContract.CaFingerprint, urlConfigContract.IdentityProviderName, urlConfigContract.NextCaFingerprint, out IdentityProvider identityProvider, out string identityProviderUrl, out string claimedCaFingerprint);
            // Without a configured name, the name is built from the host and the identity provider
            // name; host "vpn" with provider "corp" gives "vpn-corp". The fingerprint claimed by
            // the controller takes priority over the one from the URL.
            Profiles.Profile profile = new(urlConfigContract.ProfileName ?? $"{controllerUrl.Host}-{identityProvider.Name}", controller, claimedCaFingerprint ?? urlConfigContract.CaFingerprint, identityProvider);
            _currentSetup.StoreProfile(profile, identityProviderUrl);
            _headlessRetryTimer.Reset();
            return profile;
        }
        catch (UrlException e)
        {
            Log.Info(e.Message);
            throw new ErrorMessageException(e.UserFriendlyError);
        }
        catch (Exception e)
        {
            Log.Warn($"Failed to create profile: {e.Message}");
            throw;
        }
    }

    public Task ApplyProfileConfigurationsFromDiskAsync()
    {
        Task task = new(ApplyProfileConfigurationsFromDisk);
        _taskProcessingQueue.Enqueue(task);
        OnSetupWillBeUpdated?.Invoke();
        return task;
    }

    private void ApplyProfileConfigurationsFromDisk()
    {
        // Each collective's pending configuration is applied on its own. A failure is logged and
        // does not stop the others.
        foreach ((ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, List<ProfileContract> profilesConfigurations) in _currentSetup.GetAndDeleteProfileConfigurations())
        {
            try
            {
                ApplyProfileConfiguration(profilesConfigurations.ToProfileConfigurations(), configuringCollectiveIdentifier);
            }
            catch (Exception e)
            {
                Log.Error("Failed to apply profile configuration: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Returns true only when the configuration differs from the stored profiles, is not applied
    /// directly, and is not marked Silent.
    /// </summary>
    public bool HandleProfileConfiguration(ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly)
    {
        // When the collective gives up admin control, its claim is removed from the stored
        // profiles and from the settings list, and nothing is applied.
        if (!profileSettings.ControlledByAdmin)
        {
            _currentSetup.RemoveConfiguringCollectiveForCaFingerprint(configuringCollectiveIdentifier.CaFingerprint);
            _settingsManager.ProfilesControlledByAdminCollectives = _settingsManager.ProfilesControlledByAdminCollectives.RemoveIfPresent(configuringCollectiveIdentifier.CaFingerprint);
            return false;
        }

        List<ProfileConfiguration> configuredProfiles = profileSettings.Profiles.ToProfileConfigurations();
        List<Profiles.Profile> storedProfiles = _currentSetup.Profiles;
        try
        {
            // Any of four differences triggers an apply: new profiles, profiles to update,
            // user-added profiles, or removed profiles. With none of them, pending configurations
            // on disk are deleted.
            if (configuredProfiles.SelectNewProfiles(storedProfiles).Any()
                || configuredProfiles.SelectProfilesToBeUpdated(storedProfiles, configuringCollectiveIdentifier.CaFingerprint).Any()
                || storedProfiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier).Any()
                || storedProfiles.SelectRemovedProfiles(configuredProfiles, configuringCollectiveIdentifier.CaFingerprint).Any())
            {
                if (applyProfilesDirectly)
                {
                    // The returned task is not awaited here; it runs during the next Process call.
                    ApplyProfileConfigurationAsync(configuredProfiles, configuringCollectiveIdentifier);
                }
                else
                {
                    // Kept on disk, where the next retrieval applies it through
                    // ApplyProfileConfigurationsFromDisk.
                    _currentSetup.StoreProfileConfiguration(configuringCollectiveIdentifier, profileSettings.Profiles);
                    return !profileSettings.Silent;
                }
            }
            else
            {
                _currentSetup.DeleteProfileConfigurations();
            }
        }
        catch (ArgumentException exception)
        {
            Log.Error("Failed to receive profile configuration: " + exception.Message);
        }

        return false;
    }

    private Task ApplyProfileConfigurationAsync(List<ProfileConfiguration> configuredProfiles, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier)
    {
        OnSetupWillBeUpdated?.Invoke();
        Task task = new(() =>
        {
            ApplyProfileConfiguration(configuredProfiles, configuringCollectiveIdentifier);
        });
        _taskProcessingQueue.Enqueue(task);
        return task;
    }

    private void ApplyProfileConfiguration(List<ProfileConfiguration> configuredProfiles, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier)
    {
        Log.Info("Applying profile configuration from collective");

        // Marks the collective as controlling before any profile changes, which makes later URL
        // validation reject user-entered profiles for it.
        _settingsManager.ProfilesControlledByAdminCollectives = _settingsManager.ProfilesControlledByAdminCollectives.AddIfNotPresent(configuringCollectiveIdentifier.CaFingerprint);

        List<Profiles.Profile> storedProfiles = _currentSetup.FetchAllProfiles().ToList();

        List<Profiles.Profile> profilesToBeUpdated = new();
        List<ProfileConfiguration> newProfiles = new();

        IEnumerable<ProfileConfiguration> newProfilesConfigured = configuredProfiles.SelectNewProfiles(storedProfiles);
        IEnumerable<Profiles.Profile> profileConfigurationsToBeUpdated = configuredProfiles.SelectProfilesToBeUpdated(storedProfiles, configuringCollectiveIdentifier.CaFingerprint);
        IEnumerable<Profiles.Profile> addedByUser = storedProfiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier);
        List<Profiles.Profile> removedProfiles = storedProfiles.SelectRemovedProfiles(configuredProfiles, configuringCollectiveIdentifier.CaFingerprint).ToList();

        newProfiles.AddRange(newProfilesConfigured);
        profilesToBeUpdated.AddRange(profileConfigurationsToBeUpdated);
        // A user-added profile that matches a configured profile with the same identity provider
        // name (ignoring case) is adopted as an update under this collective. A match with a
        // different provider is created as a new profile. A profile with no match is removed.
        foreach (Profiles.Profile profile in addedByUser)
        {
            ProfileConfiguration matchingConfiguration = configuredProfiles.FirstOrDefault(configuredProfile => configuredProfile.IsSameProfileAs(profile));
            if (matchingConfiguration != null)
            {
                if (profile.IdentityProvider.Name.Equals(matchingConfiguration.IdentityProviderName, StringComparison.InvariantCultureIgnoreCase))
                {
                    profilesToBeUpdated.Add(new Profiles.Profile(matchingConfiguration, profile.IdentityProvider, configuringCollectiveIdentifier.CaFingerprint));
                }
                else
                {
                    newProfiles.Add(matchingConfiguration);
                }
            }
            else
            {
                removedProfiles.Add(profile);
            }
        }

        foreach (ProfileConfiguration profile in newProfiles)
        {
            Log.Info($"Initializing new {profile.ToLogString()}.");
            InitializeAndStoreProfile(profile, configuringCollectiveIdentifier.CaFingerprint);
        }

        foreach (Profiles.Profile profile in removedProfiles)
        {
            Log.Info($"Adding {profile.ToLogString()} to remove queue.");
            // We have to remove this profile since Adding a new one with the same identity provider name will remove it anyway (To prevent duplicate names) without cleaning up keychain, cert etc.
            RemoveProfileAsync(profile);
        }

        // Updates are stored after the new profiles are initialized, in the same task.
        foreach (Profiles.Profile profile in profilesToBeUpdated)
        {
            Log.Info($"Updating {profile.ToLogString()}.");
            // Since profiles are no longer identified by their identity provider url / selected idp, we actually need to update profiles here. (It is no longer possible to switch between idp configurations for the same profile without the CaFingerprint changing)
            // and the profiles with a different CaFingerprint will be saved as separate profiles. (even though they have the same identity provider name)
            _currentSetup.StoreProfile(profile, null);
        }

        // Refreshes the loaded profiles and then discards any pending configuration on disk, since
        // it has just been applied.
        _currentSetup.Preload();
        _currentSetup.GetAndDeleteProfileConfigurations();
    }

    private void InitializeAndStoreProfile(ProfileConfiguration profile, string configuringCollectiveCaFingerprint)
    {
        // Collective-provisioned profiles never pass a next CA fingerprint, and the claimed
        // fingerprint is discarded.
        string nextCaFingerprint = null;
        using IControllerLoginApi controllerLoginApi = _controllerLoginApiFactory.Invoke();
        controllerLoginApi.InitializeController(profile.ControllerUrl, profile.CaFingerprint, profile.IdentityProviderName, nextCaFingerprint, out IdentityProvider identityProvider, out string identityProviderUrl, out _);
        _currentSetup.StoreProfile(new Profiles.Profile(profile, identityProvider, configuringCollectiveCaFingerprint), identityProviderUrl);
    }

    /// <summary>
    /// On windows it sets the selected profile and saves it to disk.
    /// On Mac it sets the selected profile and sends a RPC to the service which saves it to disk.
    /// </summary>
    public void SetProfileAsync(string profileId)
    {
        OnSetupWillBeUpdated?.Invoke();
        Task task = new(() =>
        {
            // Compared when the task runs, not when it is enqueued, so an earlier queued change to
            // the same id makes this one a no-op.
            if (_currentSetup.SelectedProfile?.ExtractedId == profileId)
            {
                Log.Info("Ignoring profile change to the same profile.");
                return;
            }

            _currentSetup.SetProfile(profileId);
        });
        _taskProcessingQueue.Enqueue(task);
    }

    public void RefreshSelectedProfileAsync()
    {
        // Skips scheduling when there is no selected id or grouping, so no update event is raised
        // in that case.
        if (_currentSetup.SelectedProfile?.ExtractedId == null || _currentSetup.SelectedProfile.Grouping == null)
        {
            return;
        }

        OnSetupWillBeUpdated?.Invoke();
        Task task = new(() =>
        {
            // Re-checked at run time because earlier queued tasks may have cleared the selection.
            // Throwing faults only this task.
            if (_currentSetup.SelectedProfile == null)
            {
                throw new NoNullAllowedException(nameof(_currentSetup.SelectedProfile) + " is null");
            }

            _currentSetup.SetProfile(_currentSetup.SelectedProfile.ExtractedId);
        });
        _taskProcessingQueue.Enqueue(task);
    }

    public bool ShouldTryReconnectOnTokenRenewal()
    {
        // Uses the most recent UnavailableAt across the current profile's sessions; with no
        // sessions, Max throws. If that time was 7 minutes ago the result is true, and if it was 3
        // minutes ago the result is false.
        DateTimeOffset latestUnavailableAt = _currentSetup.GetSessionsForCurrentProfile().Select(s=>s.UnavailableAt).Max();
        return DateTimeOffset.Now - latestUnavailableAt > TimeSpan.FromMinutes(5);
    }

    public void ResetAllUnavailableAtForCurrentProfileGroup()
    {
        _currentSetup.ResetAllUnavailableAtForCurrentProfileGroup();
    }

    public void RemoveProfileAsync(Profiles.Profile profile)
    {
        OnSetupWillBeUpdated?.Invoke();
        Task task = new(() =>
        {
            _currentSetup.RemoveProfile(profile);
        });
        _taskProcessingQueue.Enqueue(task);
    }

    /// <returns>true if done</returns>
    public bool Process(Time currentTime)
    {
        // Drains until empty, so tasks enqueued while draining run in the same call. These include
        // RemoveProfileAsync from ApplyProfileConfiguration and RetrieveSetupAsync from
        // ReloadProfilesForWebAsync.
        if (!_taskProcessingQueue.IsEmpty)
        {
            while (_taskProcessingQueue.TryDequeue(out Task task))
            {
                task.RunSynchronously();
                OnSetupUpdated?.Invoke();
            }
        }
        else if (_settingsManager.IsService || _settingsManager.IsWeb)
        {
            // In headless modes with an idle queue, the call returns early until the timer times
            // out. Retrieval is then enqueued and runs on a later call.
            if (!_headlessRetryTimer.HasTimedOut(currentTime))
            {
                return false;
            }

            RetrieveSetupAsync();
        }

        // Loading is cleared only once no work is left, with one extra update event.
        if (_taskProcessingQueue.IsEmpty && _currentSetup.Loading)
        {
            _currentSetup.Loading = false;
            OnSetupUpdated?.Invoke();
        }

        // Done means nothing is queued and the setup reports Created.
        return _taskProcessingQueue.IsEmpty && _currentSetup.Created;
    }

    public void ReloadProfilesForWebAsync()
    {
        // Skipped while loading, so a reload cannot interrupt work still in progress.
        if (_currentSetup.Loading)
        {
            return;
        }

        // Drops every pending task. Those tasks never run, so awaiters handed out for them never
        // complete.
        _taskProcessingQueue.Clear();
        OnSetupWillBeUpdated?.Invoke();
        Task task = new(() =>
        {
            Log.Info($"Reloading profiles.");

            _currentSetup.ReloadProfilesForWeb();
            // Enqueued from inside this task, so retrieval runs in the same Process drain, right
            // after the reload.
            RetrieveSetupAsync();
        });
        _taskProcessingQueue.Enqueue(task);
    }
}
