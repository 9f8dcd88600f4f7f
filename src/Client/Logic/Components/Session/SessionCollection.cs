using System.Collections.Concurrent;
using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The sessions and the known profiles, shared by Setup, which queues what changed (and clears the
/// current session for a web reload), and SessionCollectionLogic, which applies it on its own thread.
/// </summary>
public class SessionCollection
{
    private readonly ConcurrentQueue<ISessionLogic> _sessionRemovals = new();
    private readonly ConcurrentQueue<Profile> _sessionAdditions = new();
    private readonly ConcurrentQueue<Profile> _sessionSelections = new();
    private readonly object _lock = new();
    private List<Profile> _profiles = new();
    private ISessionLogic _currentSessionLogic;

    /// <summary>
    /// Raised with the new session before it becomes the current one.
    /// </summary>
    public event Action<ISessionLogic> OnSessionChanging;
    public event Action OnStartProfileSwitch;

    public List<ISessionLogic> SessionLogics { get; } = new();

    public ISessionLogic CurrentSessionLogic
    {
        get => _currentSessionLogic;
        set
        {
            if (ReferenceEquals(value, _currentSessionLogic))
            {
                return;
            }

            OnSessionChanging?.Invoke(value);
            _currentSessionLogic = value;
        }
    }

    public IEnumerable<Profile> Profiles
    {
        get
        {
            lock (_lock)
            {
                return _profiles.ToList();
            }
        }
    }

    public Profile SelectedProfile { get; set; }

    /// <summary>
    /// Takes the stored profiles: a session is queued for each new one, each session whose profile
    /// is gone is queued for removal, and the others take their updated profile.
    /// </summary>
    public void UpdateProfiles(List<Profile> profiles)
    {
        lock (_lock)
        {
            foreach (ISessionLogic session in SessionLogics)
            {
                session.Profile = profiles.Find(p => p.ExtractedId == session.Profile.ExtractedId) ?? session.Profile;
            }

            foreach (Profile profile in profiles.Where(p => _profiles.All(known => known.ExtractedId != p.ExtractedId)))
            {
                _sessionAdditions.Enqueue(profile);
            }

            foreach (Profile profile in _profiles.Where(known => profiles.All(p => p.ExtractedId != known.ExtractedId)))
            {
                QueueSessionRemoval(profile);
            }

            _profiles = profiles.ToList();
        }
    }

    public void QueueSessionRemoval(Profile profile)
    {
        if (TryGetSessionLogic(profile, out ISessionLogic session))
        {
            _sessionRemovals.Enqueue(session);
        }
    }

    public void QueueSessionSelection(Profile profile)
    {
        if (profile == null)
        {
            return;
        }

        _sessionSelections.Enqueue(profile);
        OnStartProfileSwitch?.Invoke();
    }

    public bool HasQueuedSessionSelections() => !_sessionSelections.IsEmpty;

    public bool TryDequeueSessionRemoval(out ISessionLogic session) => _sessionRemovals.TryDequeue(out session);

    public bool TryDequeueSessionAddition(out Profile profile) => _sessionAdditions.TryDequeue(out profile);

    public bool TryDequeueSessionSelection(out Profile profile) => _sessionSelections.TryDequeue(out profile);

    /// <summary>
    /// The sessions of the profile's group, or of the profile alone when it has no group.
    /// </summary>
    public bool TryGetSessionLogics(Profile profile, out List<ISessionLogic> sessions)
    {
        lock (_lock)
        {
            sessions = SessionLogics.Where(s => s.Profile.ExtractedId == profile.ExtractedId ||
                                                (profile.Grouping != null && s.Profile.IsInGroupOf(profile))).ToList();
        }

        return sessions.Count > 0;
    }

    public bool TryGetSessionLogic(Profile profile, out ISessionLogic session)
    {
        lock (_lock)
        {
            session = SessionLogics.Find(s => s.Profile.ExtractedId == profile.ExtractedId);
        }

        return session != null;
    }

    /// <summary>
    /// The selected profile, else the first known one; the excluded profile is never returned.
    /// </summary>
    public Profile GetFirstPrioritizedProfile(Profile excluded = null)
    {
        List<Profile> candidates = Profiles.Where(p => p.ExtractedId != excluded?.ExtractedId).ToList();
        return candidates.Find(p => p.ExtractedId == SelectedProfile?.ExtractedId) ?? candidates.FirstOrDefault();
    }

    public void ClearSessions()
    {
        CurrentSessionLogic = null;
        lock (_lock)
        {
            SessionLogics.ForEach(s => s.Dispose());
            SessionLogics.Clear();
        }
    }
}
