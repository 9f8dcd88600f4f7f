/*
 * Drives the client's sessions, one per profile, kept in a shared SessionCollection whose queues
 * hold pending removals, additions and selections. Each ProcessAsync call drains those queues in
 * that order. If nothing is current afterwards, it switches to the highest prioritized profile,
 * then runs idle handling over all sessions and processes the current one. A switch suspends a
 * logged-in current session, finds or creates the sessions of the target profile, and lets the
 * group pick one under a cancellation token that AbortProfileSelection cancels. Events tell
 * listeners when to resend state, when a switch finished and which profile id was chosen.
 */
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Extensions;
using Shared.Base.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ProfileConfigurationUpdateAction = Shared.Client.Logic.Components.Ui.ProviderActions.ProfileConfigurationUpdateAction;

namespace Shared.Client.Logic;

public class SessionCollectionLogic : IDisposable
{
    private readonly SessionLogicFactory _sessionLogicFactory;
    private readonly IClientIdleLogic _clientIdleLogic;
    // Will be reset after every profile switch
    private CancellationTokenSource _profileSelectionCts;
    public event System.Action OnSendCurrentState;
    public event FinishProfileSwitchDelegate OnFinishProfileSwitch;
    public event Action<string> OnProfileSelected;
    private SessionCollection _sessionCollection;

    public SessionCollectionLogic(SessionLogicFactory sessionLogicFactory,
                                  SessionCollection sessionCollection,
                                  IClientIdleLogic idleLogic)
    {
        _sessionLogicFactory = sessionLogicFactory;
        _sessionCollection = sessionCollection;
        _clientIdleLogic = idleLogic;
    }
    private List<ISessionLogic> SessionLogics => _sessionCollection.SessionLogics;
    private ISessionLogic CurrentSessionLogic
    {
        get => _sessionCollection.CurrentSessionLogic;
        set => _sessionCollection.CurrentSessionLogic = value;
    }

    public void AbortProfileSelection()
    {
        _profileSelectionCts?.Cancel();
    }
    /// <summary>
    /// True while a switch is selecting, meaning a token source exists and is not cancelled, or
    /// while selections are still queued. After AbortProfileSelection the first part turns false
    /// even before the switch unwinds.
    /// </summary>
    public bool ProfileSelectionOngoing => (_profileSelectionCts?.IsCancellationRequested == false) || _sessionCollection.HasQueuedSessionSelections();

    /// <summary>
    /// A grouping weight of zero marks a fallback session. A missing session, profile or grouping
    /// gives false, because null is not equal to 0.
    /// </summary>
    public bool IsFallbackSession() => CurrentSessionLogic?.Profile?.Grouping?.Weight == 0;

    /// <summary>
    /// Requires a current session. Returns MinValue when no session of the current profile's group
    /// is unavailable.
    /// </summary>
    public DateTimeOffset GetFirstUnavailableAtInGroup()
    {
        var profile = CurrentSessionLogic!.Profile;
        if (!_sessionCollection.TryGetSessionLogics(profile, out var sessions))
            return DateTimeOffset.MinValue;
        // MinValue entries are skipped. For example, times T2, MinValue and T1 with T1 earlier
        // than T2 yield T1.
        return sessions.Select(s => s.UnavailableAt).Where(at => at != DateTimeOffset.MinValue).DefaultIfEmpty(DateTimeOffset.MinValue).Min();
    }
    public async Task<bool> ProcessAsync(Time currentTime)
    {
        // Removing the current session queues a replacement selection, which the selection loop
        // below handles in the same pass.
        while (_sessionCollection.TryDequeueSessionRemoval(out var session))
        {
            RemoveSession(session);
        }
        while (_sessionCollection.TryDequeueSessionAddition(out var profile))
        {
            await CreateSessionLogicAsync(profile);
        }
        while (_sessionCollection.TryDequeueSessionSelection(out var prioritizedProfile))
        {
            await ProcessSwitchSessionAsync(currentTime, prioritizedProfile);
        }
        // Reached when no selection was queued or none left a current session. If there is no
        // default profile either, the method returns false and idle processing is skipped.
        if (CurrentSessionLogic == null)
        {
            var defaultProfile = _sessionCollection.GetFirstPrioritizedProfile();
            if (defaultProfile != null)
            {
                Log.Info("No current session logic, selecting the highest prioritized profile.");
                await ProcessSwitchSessionAsync(currentTime, defaultProfile);
            }
        }
        if (CurrentSessionLogic == null)
            return false;

        await _clientIdleLogic.ProcessAsync(currentTime, SessionLogics);
        await CurrentSessionLogic.ProcessAsync(currentTime);

        return true;
    }

    private async Task ProcessSwitchSessionAsync(Time currentTime, Profile profile)
    {
        Log.Info($"Switching to {profile.ToLogString()}");

        // Created before any await so that ProfileSelectionOngoing reports true for the whole
        // switch. Only SelectSessionLogicAsync receives its token.
        _profileSelectionCts = new CancellationTokenSource();

        OnSendCurrentState?.Invoke();
        var lastProfileId = CurrentSessionLogic?.Profile?.ExtractedId;

        List<ISessionLogic> sessionLogics = null;
        try
        {
            // Only a logged-in session is suspended, and it is then processed once more with the
            // current time before the new session is chosen.
            if (CurrentSessionLogic?.ConnectionStatus.IsLoggedIn() == true)
            {
                Log.Info($"Suspending the previous {CurrentSessionLogic.Profile.ToLogString()}");
                await CurrentSessionLogic.SuspendAsync(resumeWhenConnectionAvailable: false);
                await CurrentSessionLogic.ProcessAsync(currentTime);
            }

            sessionLogics = await FindOrCreateSessionLogicsAsync(profile);
            CurrentSessionLogic = await sessionLogics.SelectSessionLogicAsync(currentTime.ToDateTimeOffset(),
                                                                              _profileSelectionCts.Token);
        }
        catch (OperationCanceledException)
        {
            Log.Info("Profile selection was aborted by user. Keeping the previous profile.");
            // An abort keeps the previous session. Only when there is none is a group member
            // picked at random by weight.
            if (CurrentSessionLogic == null)
            {
                Log.Info("No previous profile. Selecting profile in group.");
                CurrentSessionLogic = sessionLogics.SelectSessionLogicOnWeight(new Random());
            }
        }
        finally
        {
            _profileSelectionCts.Dispose();
            _profileSelectionCts = null;
            // The finally block runs on success, abort or any other exception, so listeners always
            // get the selected id and both closing events.
            if (CurrentSessionLogic?.Profile?.ExtractedId != null)
                OnProfileSelected?.Invoke(CurrentSessionLogic.Profile.ExtractedId);

            // Login errors are cleared only when the profile actually changed and the new
            // session's error is not the license-expired one, so that message survives a switch.
            if (CurrentSessionLogic?.Profile?.ExtractedId != lastProfileId &&
                CurrentSessionLogic?.IsLicenseExpiredErrorMessage() == false)
            {
                CurrentSessionLogic?.ClearLoginErrorMessage();
            }

            CurrentSessionLogic?.ResetAllSitesDownTimeStamp();

            OnFinishProfileSwitch?.Invoke();
            OnSendCurrentState?.Invoke();
        }
        // Resuming runs after the finally block, so a session suspended by an earlier switch
        // resumes once it becomes current again. It is skipped if a non-cancellation exception
        // escaped.
        if (CurrentSessionLogic?.IsSuspended == true)
        {
            Log.Info($"Resuming {CurrentSessionLogic.Profile.ToLogString()}.");
            CurrentSessionLogic.Resume();
        }
        Log.Info($"Switched to {CurrentSessionLogic?.Profile?.ToLogString() ?? "[NO PROFILE]"}.");
    }
    /// <summary>
    /// Returns the existing sessions of the profile's group, or a one-element list holding a newly
    /// created session.
    /// </summary>
    private async Task<List<ISessionLogic>> FindOrCreateSessionLogicsAsync(Profile profile)
    {
        if (!_sessionCollection.TryGetSessionLogics(profile, out var sessionLogics))
        {
            sessionLogics = [await CreateSessionLogicAsync(profile)];
        }
        return sessionLogics;
    }

    /// <summary>
    /// A profile that already has a session is not added again, which keeps one session per
    /// profile.
    /// </summary>
    private void AddSessionLogic(ISessionLogic sessionLogic)
    {
        if (_sessionCollection.TryGetSessionLogic(sessionLogic.Profile, out var _))
            return;

        SessionLogics.Add(sessionLogic);
    }

    /// <summary>
    /// A duplicate request logs a warning and returns the existing session instead of creating a
    /// second one.
    /// </summary>
    private async Task<ISessionLogic> CreateSessionLogicAsync(Profile profile)
    {
        if (_sessionCollection.TryGetSessionLogic(profile, out var existingSessionLogic))
        {
            Log.Warn($"Session for {profile.ToLogString()} already exists ");
            return existingSessionLogic;
        }
        Log.Info($"Creating session for {profile.ToLogString()}.");

        var sessionLogic = await _sessionLogicFactory.CreateAsync(profile);
        AddSessionLogic(sessionLogic);
        return sessionLogic;
    }

    private void RemoveSession(ISessionLogic session)
    {
        Log.Info($"Removing session {session.Profile.ToLogString()}.");

        // A session that is not in the list is neither disposed nor reported.
        if (!SessionLogics.Remove(session))
        {
            Log.Info($"Could not find the session.");
            return;
        }

        // Clearing the current session and queueing the profile returned by
        // GetFirstPrioritizedProfile for the removed profile lets the next selection loop switch
        // to it.
        if (session == CurrentSessionLogic)
        {
            CurrentSessionLogic = null;
            _sessionCollection.QueueSessionSelection(_sessionCollection.GetFirstPrioritizedProfile(session.Profile));
        }
        session.Dispose();
        OnSendCurrentState?.Invoke();
    }

    public async Task SuspendAsync()
    {
        if (CurrentSessionLogic != null)
            await CurrentSessionLogic.SuspendAsync(resumeWhenConnectionAvailable: false);
    }

    public void Resume()
    {
        CurrentSessionLogic?.Resume();
    }

    /// <summary>
    /// The finish-profile-switch event fires even when there is no current session.
    /// </summary>
    public void Logout(bool removeCredentials, Components.Ui.Types.ErrorMessage errorMessage)
    {
        CurrentSessionLogic?.Logout(removeCredentials, errorMessage);
        OnFinishProfileSwitch?.Invoke();
    }

    public void PortalBannerShown()
    {
        CurrentSessionLogic?.PortalBannerShown();
    }

    /// <summary>
    /// This method and RemoveProfileConfigurationUserAction dereference CurrentSessionLogic without
    /// a null check, so a current session must exist when they are called.
    /// </summary>
    public async Task AddProfileConfigurationUserActionAsync(Func<Task> applyProfileConfiguration)
    {
        await CurrentSessionLogic.HandleProfileConfigurationChangedAsync(
                    applyProfileConfiguration: applyProfileConfiguration);

    }
    public void RemoveProfileConfigurationUserAction()
    {
        CurrentSessionLogic.AbortPendingUserActions(typeof(ProfileConfigurationUpdateAction));
    }

    /// <summary>
    /// Disposal is delegated entirely to the shared collection's ClearSessions.
    /// </summary>
    public void Dispose()
    {
        _sessionCollection.ClearSessions();
    }
}
