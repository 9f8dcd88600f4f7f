/*
 * Base for login actions. It maps Authenticating onto the Processing flag and records GoToLogin
 * before submitting. By default it refuses a service response by throwing
 * ProviderNotSupportedException.
 */
using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class LoginAction : ProcessingAction, ILoginAction
{
    public bool GoToLogin { get; private set; }

    /// <summary>
    /// This is an alias, so reading or writing it reads or writes Processing.
    /// </summary>
    public bool Authenticating
    {
        get => Processing;
        set => Processing = value;
    }

    /// <summary>
    /// GoToLogin is set before submitting so that it is already readable while the submit runs.
    /// </summary>
    public void SubmitWithLinks(bool goToLogin = false)
    {
        GoToLogin = goToLogin;
        SubmitWithProcessing();
    }

    /// <summary>
    /// Only forwards the call, so overriding ServiceResponse changes both entry points.
    /// </summary>
    public void PlapResponse(IConfiguratorManager configurationManager)
    {
        ServiceResponse(configurationManager);
    }
    public virtual void ServiceResponse(IConfiguratorManager configurationManager)
    {
        throw new ProviderNotSupportedException("Identity provider is not supported");
    }
}
