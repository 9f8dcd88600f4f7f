namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// What the browser of the web client tells about itself.
/// </summary>
public class BrowserInformation
{
    public string Name { get; set; }
    public string Version { get; set; }
    public string Engine { get; set; }
    public string TimeZone { get; set; }
    public string DeviceType { get; set; }
    public string CpuArch { get; set; }
    public bool IsJavaEnabled { get; set; }
    public int ScreenWidth { get; set; }
    public int ScreenHeight { get; set; }
    public object[] Plugins { get; set; }
}
