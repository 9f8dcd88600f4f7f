namespace Shared.Client.DeviceClaims
{
    /// <summary>
    /// The kind of UI the service runs for: the desktop application or the web client.
    /// </summary>
    public enum ClientType
    {
        Desktop,
        Web
    }
}
