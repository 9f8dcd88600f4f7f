/*
 * Plain setting contracts, each carrying the one value its logic forwards;
 * VerifyUserApprovalContract carries none. UrlContract is used both to add and to validate a URL,
 * and only the add logic fills Profile.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetProfileContract : Contract
{
    public string Profile { get; set; }
}

public class SetAutoStartContract : Contract
{
    public bool AutoStart { get; set; }
}

public class SetAutoSamlContract : Contract
{
    public bool AutoSaml { get; set; }
}

public class SetKeepCredentialsContract : Contract
{
    public bool KeepCredentials { get; set; }
}

public class SetPinCachingContract : Contract
{
    public bool PinCaching { get; set; }
}

public class SetLocaleContract : Contract
{
    public string Locale { get; set; }
}

public class VerifyUserApprovalContract : Contract
{
}

/// <summary>
/// An enrollment URL; Profile names the profile that it added or would add.
/// </summary>
public class UrlContract : Contract
{
    public string Url { get; set; }
    public bool AutoLogin { get; set; }
    /// <summary>
    /// Nullable because it is empty on arrival and stays null after validation; the add logic sets
    /// it before the reply.
    /// </summary>
    public string? Profile { get; set; }
}

public class SetSystemInformationContract : Contract
{
    public string Locale { get; set; }
    public string Os { get; set; }
    public string DeviceId { get; set; }
    public BrowserInformation? Browser { get; set; }
    public string Host { get; set; }
}
