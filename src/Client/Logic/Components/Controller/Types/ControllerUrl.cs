using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// The controller's address, with the single-packet authorization settings to use before
/// connecting to it.
/// </summary>
public class ControllerUrl
{
    public Uri Url { get; }
    public SpaConfig? Spa { get; }

    public ControllerUrl(Uri url, SpaConfig? spa)
    {
        Url = url;
        Spa = spa;
    }

    public override string ToString() => Url.ToString();
}
