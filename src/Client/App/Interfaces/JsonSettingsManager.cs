/*
 * Holds the client settings in memory and mirrors them to settings.json in the given data folder.
 * The constructor loads that file if it exists, and falls back to defaults when it deserializes to
 * null. Every setter first assigns into the private Values object and then rewrites the whole file
 * through Set, so the file always holds the full current state. Wipe resets to defaults and
 * deletes the file.
 */
using Shared.Utility.Json;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// The settings as a JSON file in the data folder, written on each change.
/// </summary>
public class JsonSettingsManager : ISettingsManager
{
    /// <summary>
    /// Plain holder of every persisted field. It is always written as one whole object, never field
    /// by field.
    /// </summary>
    private class Values
    {
        public string? Profile { get; set; }
        public List<string>? DefaultProfiles { get; set; }
        public Uri? ControllerUrl { get; set; }
        public List<string> ProfilesControlledByAdminCollectives { get; set; } = new();
        public bool AutoStart { get; set; }
        public bool AutoSaml { get; set; }
        public bool KeepCredentials { get; set; }
        public bool PinCaching { get; set; }
        public bool NoIntroMessage { get; set; }
    }

    private readonly string _filePath;
    private Values _values = new();

    public JsonSettingsManager(string dataFolder, bool isService = false, bool isWeb = false)
    {
        _filePath = Path.Combine(dataFolder, "settings.json");
        ScriptsPath = Path.Combine(dataFolder, "scripts");
        IsService = isService;
        IsWeb = isWeb;
        if (File.Exists(_filePath))
        {
            _values = Serializer.ToObject<Values>(File.ReadAllText(_filePath)) ?? new();
        }
    }

    public bool IsService { get; }
    public bool IsWeb { get; }
    public string ScriptsPath { get; }
    public List<string>? DefaultProfiles => _values.DefaultProfiles;
    public Uri? ControllerUrl => _values.ControllerUrl;

    /// <summary>
    /// Setters pass the assignment expression as the argument, so C# runs the assignment before
    /// this body and the write already holds the new value. The folder is created again in case it
    /// was removed after construction. The value is returned only so the call fits in an
    /// expression-bodied setter.
    /// </summary>
    private T Set<T>(T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, Serializer.ToJson(_values));
        return value;
    }

    public string? Profile { get => _values.Profile; set => Set(_values.Profile = value); }
    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        get => _values.ProfilesControlledByAdminCollectives;
        // ToList copies the caller's list, so later changes to that list cannot alter the stored
        // settings without the file being written.
        set => Set(_values.ProfilesControlledByAdminCollectives = value.ToList());
    }
    public bool AutoStart { get => _values.AutoStart; set => Set(_values.AutoStart = value); }
    public bool AutoSaml { get => _values.AutoSaml; set => Set(_values.AutoSaml = value); }
    public bool KeepCredentials { get => _values.KeepCredentials; set => Set(_values.KeepCredentials = value); }
    public bool PinCaching { get => _values.PinCaching; set => Set(_values.PinCaching = value); }
    public bool NoIntroMessage { get => _values.NoIntroMessage; set => Set(_values.NoIntroMessage = value); }

    /// <summary>
    /// Values are reset before the file is deleted, so the next setter recreates the file from
    /// defaults plus that one value.
    /// </summary>
    public void Wipe()
    {
        _values = new Values();
        File.Delete(_filePath);
    }
}
