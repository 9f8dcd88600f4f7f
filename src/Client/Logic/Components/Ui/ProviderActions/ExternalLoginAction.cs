/*
 * State of an external-provider login: progress, user, provider, whether to switch user, and an
 * optional instance id.
 */
using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class ExternalLoginAction : AuthenticationLoginAction
{
    public bool LoginInProgress { get; set; }

    public string Username { get; set; }

    public string Provider { get; set; }

    public bool SwitchUser { get; set; }

    public Guid? LiveAppInstance { get; set; }
}
