/*
 * State of a profile switch with its timestamp, and a parameterless callback signature for
 * finishing one.
 */
namespace Shared.Client.Logic.Components.Session;

public enum ProfileSwitching
{
    None,
    Switching,
    Done
}

public class SwitchingProfileInformation
{
    public ProfileSwitching SwitchingStatus { get; set; }
    public DateTimeOffset Timestamp { get; set; }
}

public delegate void FinishProfileSwitchDelegate();
