using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Ui.Types;

/// <summary>
/// Description of session settings data needed to connect.
/// </summary>
public class UiSettings
{
}

/// <summary>
/// Both fields are left out of the JSON when they hold their default value, so a type of 0 or a
/// value of false is not written.
/// </summary>
public class UiSettingsChanged
{
    [JsonPropertyName("type")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Type;
    [JsonPropertyName("value")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Value;
}
