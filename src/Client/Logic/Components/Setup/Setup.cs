/*
 * Keeps the client's profiles in memory and in a JSON file in the data folder, and keeps pending
 * profile configurations per collective in a second file. Every stored change is a read, modify
 * and write of the whole file, after which the in-memory list is changed the same way so both stay
 * alike. List changes reach the SessionCollection through UpdateProfiles, and the selection
 * through its SelectedProfile and its queue. Secure storage holds the certificates, refresh tokens
 * and credentials that belong to a profile. Preload comes before selecting by id, because
 * SetProfile(string) searches only the loaded list.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// The stored profiles, the selection and the pending collective configurations, kept as JSON files
/// in the data folder. Changes are handed on to the SessionCollection's queues; a web reload also
/// clears its current session at once.
/// </summary>
public class Setup
{
    private const string ProfilesFileName = "profiles.json";
    private const string ProfileConfigurationsFileName = "profile-configurations.json";

    private readonly string _dataFolder;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly SessionCollection _sessionCollection;

    public Setup(string dataFolder, ISettingsManager settingsManager, ISecureStorage secureStorage, SessionCollection sessionCollection)
    {
        _dataFolder = dataFolder;
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        _sessionCollection = sessionCollection;
        // Created here because Write and File.Delete do not create folders and would fail without
        // it. An existing folder is left as it is.
        Directory.CreateDirectory(dataFolder);
    }

    /// <summary>
    /// Empty until Preload. Preload and ReloadProfilesForWeb replace the whole list rather than
    /// changing it.
    /// </summary>
    public List<Profile> Profiles { get; private set; } = new();
    /// <summary>
    /// Set only by SetProfile and RemoveProfile, and cleared by ReloadProfilesForWeb. Preload reads
    /// the list but chooses no selection.
    /// </summary>
    public Profile SelectedProfile { get; private set; }
    public string ErrorMessage { get; set; }
    public bool Loading { get; set; } = true;
    /// <summary>
    /// False while the list is empty or nothing is selected, even after Preload.
    /// </summary>
    public bool Created => Profiles.Count > 0 && SelectedProfile != null;

    public void Preload()
    {
        Profiles = FetchAllProfiles().ToList();
        _sessionCollection.UpdateProfiles(Profiles);
    }

    public IList<Profile> FetchAllProfiles()
    {
        // A missing file gives an empty list. Each stored entry becomes a Profile through
        // ToProfile.
        return (Read<StoredSetup>(ProfilesFileName)?.Profiles ?? new List<StoredProfile>()).Select(p => p.ToProfile()).ToList();
    }

    public void SetProfile(string profileId)
    {
        // Only the in-memory list is searched, so stored but unloaded profiles are not found. An
        // unknown id logs a warning and keeps the current selection.
        Profile profile = Profiles.Find(p => p.ExtractedId == profileId);
        if (profile == null)
        {
            Log.Warn($"No profile with id {profileId}.");
            return;
        }

        SetProfile(profile);
    }

    /// <summary>
    /// Selecting the selected profile again only chooses anew in its group, and only while the
    /// group's fallback or an unavailable session is in use.
    /// </summary>
    public void SetProfile(Profile profile)
    {
        // Compared before the assignment below overwrites the old selection. Example: with A
        // selected, choosing B always queues a selection. Choosing A again queues only if A has a
        // grouping and the current session's profile has grouping weight 0 or an UnavailableAt
        // other than MinValue. A current profile with no grouping gives a null weight, which is
        // not 0.
        bool same = SelectedProfile?.ExtractedId == profile.ExtractedId;
        SelectedProfile = profile;
        _sessionCollection.SelectedProfile = profile;
        ISessionLogic current = _sessionCollection.CurrentSessionLogic;
        if (!same || (profile.Grouping != null && current != null &&
                      (current.Profile.Grouping?.Weight == 0 || current.UnavailableAt != DateTimeOffset.MinValue)))
        {
            _sessionCollection.QueueSessionSelection(profile);
        }
    }

    /// <summary>
    /// Replaces a stored profile with the same id or name. A CA certificate, when given, is stored
    /// for the controller's host.
    /// </summary>
    public void StoreProfile(Profile profile, string caCertificatePem)
    {
        UpdateStoredProfiles(profiles =>
        {
            // Profiles match by id or by name ignoring case, so storing one named "Work" replaces
            // one named "work" even when the ids differ. The file and the list are changed alike.
            profiles.RemoveAll(p => p.Id == profile.ExtractedId || string.Equals(p.Name, profile.Name, StringComparison.OrdinalIgnoreCase));
            profiles.Add(StoredProfile.From(profile));
        });
        Profiles.RemoveAll(p => p.ExtractedId == profile.ExtractedId || string.Equals(p.Name, profile.Name, StringComparison.OrdinalIgnoreCase));
        Profiles.Add(profile);
        // A null certificate leaves any certificate already stored for the host untouched. The
        // session collection is not told here; SynchronizeProfile does that.
        if (caCertificatePem != null)
        {
            _secureStorage.StoreCaCertificate(profile.ControllerUrl.Url.Host, caCertificatePem);
        }
    }

    public void SynchronizeProfile(Profile profile)
    {
        // The whole in-memory list is handed on, not just the given profile.
        _sessionCollection.UpdateProfiles(Profiles);
    }

    /// <summary>
    /// Removes the profile with its secrets; when it was selected, the next prioritized profile
    /// becomes the selection.
    /// </summary>
    public void RemoveProfile(Profile profile)
    {
        // The file and the list lose the profile first, so the host check below sees only the
        // remaining profiles.
        UpdateStoredProfiles(profiles => profiles.RemoveAll(p => p.Id == profile.ExtractedId));
        Profiles.RemoveAll(p => p.ExtractedId == profile.ExtractedId);
        _secureStorage.RemoveOidcRefreshToken(profile.IdentityProvider.Name);
        // Storing null credentials clears those kept for this host and provider name.
        _secureStorage.StoreCredentials(profile.ControllerUrl.Url.Host, profile.IdentityProvider.Name, null);
        // The CA certificate is kept per host, so it stays while any remaining profile uses the
        // same host.
        if (Profiles.All(p => p.ControllerUrl.Url.Host != profile.ControllerUrl.Url.Host))
        {
            _secureStorage.StoreCaCertificate(profile.ControllerUrl.Url.Host, null);
        }

        // The collection learns the new list before it is asked for the next prioritized profile.
        _sessionCollection.UpdateProfiles(Profiles);
        if (SelectedProfile?.ExtractedId == profile.ExtractedId)
        {
            SelectedProfile = _sessionCollection.GetFirstPrioritizedProfile(profile);
            _sessionCollection.SelectedProfile = SelectedProfile;
            // When no profile is left this becomes null, and the stored setting is cleared with
            // it.
            _settingsManager.Profile = SelectedProfile?.ExtractedId;
        }

        Log.Info($"Removed {profile.ToLogString()}.");
    }

    public Profile FindProfile(Uri controllerUrl, string identityProviderName)
    {
        // Authority is host and port, so scheme and path are ignored. A profile on port 8443 does
        // not match the same host on its default port. Both comparisons ignore case.
        return Profiles.Find(p => string.Equals(p.ControllerUrl.Url.Authority, controllerUrl.Authority, StringComparison.OrdinalIgnoreCase) &&
                                  string.Equals(p.IdentityProvider.Name, identityProviderName, StringComparison.OrdinalIgnoreCase));
    }

    public void AcceptUserApproval()
    {
        // The read, change and write keeps the stored profiles. A missing file starts from an
        // empty setup.
        StoredSetup setup = Read<StoredSetup>(ProfilesFileName) ?? new StoredSetup();
        setup.UserApproved = true;
        Write(ProfilesFileName, setup);
    }

    /// <summary>
    /// Returns a copy, so the caller may store or delete configurations while it goes through it.
    /// </summary>
    public Dictionary<ConfiguringCollectiveIdentifier, List<ProfileContract>> GetAndDeleteProfileConfigurations()
    {
        // The file is read before it is deleted, so a failing read deletes nothing. With no file
        // the result is empty and the delete does nothing.
        Dictionary<ConfiguringCollectiveIdentifier, List<ProfileContract>> configurations = ReadProfileConfigurations();
        DeleteProfileConfigurations();
        return configurations;
    }

    public void StoreProfileConfiguration(ConfiguringCollectiveIdentifier collective, List<ProfileContract> profiles)
    {
        Dictionary<ConfiguringCollectiveIdentifier, List<ProfileContract>> configurations = ReadProfileConfigurations();
        // Storing for a collective already present replaces its profiles instead of adding to
        // them.
        configurations[collective] = profiles;
        // Dictionary keys are objects, so the file holds a list of fingerprint and profiles pairs.
        // Only the key's CaFingerprint is written.
        Write(ProfileConfigurationsFileName, configurations.Select(c => new StoredProfileConfiguration(c.Key.CaFingerprint, c.Value)).ToList());
    }

    public void DeleteProfileConfigurations()
    {
        File.Delete(Path.Combine(_dataFolder, ProfileConfigurationsFileName));
    }

    /// <summary>
    /// The collective's profiles become the user's own.
    /// </summary>
    public void RemoveConfiguringCollectiveForCaFingerprint(string caFingerprint)
    {
        // Matching ignores case. The file and the in-memory list are updated in turn.
        UpdateStoredProfiles(profiles => profiles
            .Where(p => string.Equals(p.ConfiguringCollective, caFingerprint, StringComparison.OrdinalIgnoreCase))
            .ToList().ForEach(p => p.ConfiguringCollective = null));
        Profiles.Where(p => string.Equals(p.ConfiguringCollective, caFingerprint, StringComparison.OrdinalIgnoreCase))
            .ToList().ForEach(p => p.ConfiguringCollective = null);
    }

    public void MigrateProfilesCaFingerprints(string previousSha256Fingerprint, string nextSha256Fingerprint)
    {
        // A local helper shared by both updates, so the file and the list follow one rule.
        bool IsPrevious(string fingerprint) => string.Equals(fingerprint, previousSha256Fingerprint, StringComparison.OrdinalIgnoreCase);
        UpdateStoredProfiles(profiles => profiles.ForEach(p =>
        {
            // Both fields are checked on their own. Example: a profile whose CaFingerprint equals
            // the previous value but whose ConfiguringCollective names another collective gets the
            // next value in CaFingerprint only.
            p.CaFingerprint = IsPrevious(p.CaFingerprint) ? nextSha256Fingerprint : p.CaFingerprint;
            p.ConfiguringCollective = IsPrevious(p.ConfiguringCollective) ? nextSha256Fingerprint : p.ConfiguringCollective;
        }));
        Profiles.ForEach(p =>
        {
            p.CaFingerprint = IsPrevious(p.CaFingerprint) ? nextSha256Fingerprint : p.CaFingerprint;
            p.ConfiguringCollective = IsPrevious(p.ConfiguringCollective) ? nextSha256Fingerprint : p.ConfiguringCollective;
        });
        Log.Info($"Profiles of CA {previousSha256Fingerprint} migrated to {nextSha256Fingerprint}.");
    }

    public List<ISessionLogic> GetSessionsForCurrentProfile()
    {
        // Empty when nothing is selected or the collection holds no sessions for the selection. A
        // new empty list is made on each such call.
        return SelectedProfile != null && _sessionCollection.TryGetSessionLogics(SelectedProfile, out List<ISessionLogic> sessions)
            ? sessions
            : new List<ISessionLogic>();
    }

    public void ResetAllUnavailableAtForCurrentProfileGroup()
    {
        // MinValue marks a session as available, which is the value SetProfile checks.
        GetSessionsForCurrentProfile().ForEach(s => s.UnavailableAt = DateTimeOffset.MinValue);
    }

    /// <summary>
    /// Forgets what was loaded, so that the next retrieval reads the profiles again. With no current
    /// session, removing the sessions selects nothing, and the retrieval's selection stands.
    /// </summary>
    public void ReloadProfilesForWeb()
    {
        Loading = true;
        Profiles = new List<Profile>();
        SelectedProfile = null;
        _sessionCollection.SelectedProfile = null;
        _sessionCollection.CurrentSessionLogic = null;
        _sessionCollection.UpdateProfiles(Profiles);
    }

    private Dictionary<ConfiguringCollectiveIdentifier, List<ProfileContract>> ReadProfileConfigurations()
    {
        // A missing file gives an empty dictionary. Two stored entries that map to equal
        // identifiers make ToDictionary throw.
        return (Read<List<StoredProfileConfiguration>>(ProfileConfigurationsFileName) ?? new List<StoredProfileConfiguration>())
            .ToDictionary(c => new ConfiguringCollectiveIdentifier(c.CaFingerprint), c => c.Profiles);
    }

    /// <summary>
    /// The whole file is always rewritten, starting from an empty setup when none exists.
    /// UserApproved is carried over across profile changes.
    /// </summary>
    private void UpdateStoredProfiles(Action<List<StoredProfile>> update)
    {
        StoredSetup setup = Read<StoredSetup>(ProfilesFileName) ?? new StoredSetup();
        update(setup.Profiles);
        Write(ProfilesFileName, setup);
    }

    /// <summary>
    /// Returns null for a missing file, which callers replace with an empty default.
    /// </summary>
    private T Read<T>(string fileName) where T : class
    {
        string path = Path.Combine(_dataFolder, fileName);
        return File.Exists(path) ? Serializer.ToObject<T>(File.ReadAllText(path)) : null;
    }

    private void Write(string fileName, object value)
    {
        string path = Path.Combine(_dataFolder, fileName);
        // The content goes to a temporary file that is then moved over the target. A failed write
        // leaves the previous file in place rather than a truncated one.
        File.WriteAllText(path + ".tmp", Serializer.ToJson(value));
        File.Move(path + ".tmp", path, true);
    }

    /// <summary>
    /// One pending configuration as stored: the collective's CA fingerprint and its profile
    /// contracts.
    /// </summary>
    private record StoredProfileConfiguration(string CaFingerprint, List<ProfileContract> Profiles);

    /// <summary>
    /// The whole content of the profiles file.
    /// </summary>
    private class StoredSetup
    {
        public List<StoredProfile> Profiles { get; set; } = new();
        public bool UserApproved { get; set; }
    }

    /// <summary>
    /// The stored form of a Profile, with the URL kept as a string and the identity provider
    /// flattened into a ProviderNameObject.
    /// </summary>
    private class StoredProfile
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ControllerUrl { get; set; }
        public SpaConfig Spa { get; set; }
        public string CaFingerprint { get; set; }
        public ProviderNameObject IdentityProvider { get; set; }
        public string ConfiguringCollective { get; set; }
        public Grouping Grouping { get; set; }

        /// <summary>
        /// Type is chosen by the provider's class, and any other provider is stored as credentials.
        /// The redirect URL is kept only for SAML and the OIDC fields only for OIDC; the rest stay
        /// null.
        /// </summary>
        public static StoredProfile From(Profile profile) => new()
        {
            Id = profile.ExtractedId,
            Name = profile.Name,
            ControllerUrl = profile.ControllerUrl.Url.ToString(),
            Spa = profile.ControllerUrl.Spa,
            CaFingerprint = profile.CaFingerprint,
            IdentityProvider = new ProviderNameObject
            {
                Id = profile.IdentityProvider.Id,
                Name = profile.IdentityProvider.Name,
                Type = profile.IdentityProvider switch
                {
                    SamlProvider => "saml",
                    OidcProvider => "oidc",
                    CertificateProvider => "certificate",
                    _ => "credentials",
                },
                RedirectUrl = (profile.IdentityProvider as SamlProvider)?.RedirectUrl,
                AuthorizationUrl = (profile.IdentityProvider as OidcProvider)?.AuthorizationUrl,
                TokenUrl = (profile.IdentityProvider as OidcProvider)?.TokenUrl,
                ClientId = (profile.IdentityProvider as OidcProvider)?.ClientId,
                Scope = (profile.IdentityProvider as OidcProvider)?.Scope,
            },
            ConfiguringCollective = profile.ConfiguringCollective,
            Grouping = profile.Grouping,
        };

        /// <summary>
        /// The provider is rebuilt from the stored name object by
        /// CreateDefaultProviderFromContract. new Uri throws when the stored URL is not a valid
        /// absolute URI.
        /// </summary>
        public Profile ToProfile() => new(Name, new ControllerUrl(new Uri(ControllerUrl), Spa), CaFingerprint,
            IdentityProviders.IdentityProvider.CreateDefaultProviderFromContract(IdentityProvider),
            ConfiguringCollective, Grouping, Id);
    }
}
