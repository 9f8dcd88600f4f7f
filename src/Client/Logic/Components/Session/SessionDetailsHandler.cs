namespace Shared.Client.Logic.Components.Session;

public class SessionDetails
{
    public bool PortalBannerShown { get; set; }
}

/// <summary>
/// Holds what the UI shows about one session and tells when it changes.
/// </summary>
public class SessionDetailsHandler
{
    public event System.Action OnWebStatusUpdated;

    public SessionDetails SessionDetails { get; } = new();

    public void SetPortalBannerShown()
    {
        SessionDetails.PortalBannerShown = true;
        OnWebStatusUpdated?.Invoke();
    }
}
