/*
 * Items that arrive with a login and are shown to the user afterwards: a password warning with an
 * optional expiry, and a message of the day tied to the controller host that sent it.
 */
namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// Something the controller hands over with a login that the user is shown afterwards.
/// </summary>
public abstract class Consumable
{
}

public class PasswordWarningConsumable : Consumable
{
    public string Message { get; }
    public DateTime? Expires { get; }

    public PasswordWarningConsumable(string message, DateTime? expires)
    {
        Message = message;
        Expires = expires;
    }
}

public class MotdConsumable : Consumable
{
    public string ControllerHost { get; }
    public string Message { get; }
    public bool FullScreen { get; private init; }

    /// <summary>
    /// The constructor is private and FullScreen is private init, so instances come only from
    /// GetFullScreen, and every one of them has FullScreen true.
    /// </summary>
    private MotdConsumable(string controllerHost, string message)
    {
        ControllerHost = controllerHost;
        Message = message;
    }

    public static MotdConsumable GetFullScreen(string controllerHost, string message) =>
        new(controllerHost, message) { FullScreen = true };
}
