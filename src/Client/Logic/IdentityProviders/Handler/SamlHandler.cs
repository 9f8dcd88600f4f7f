/*
 * Signs in through SAML. RenewToken checks the redirect URL and starts the browser sign-in, whose
 * callback stores the returned SAMLResponse as the provider token. Retry resends the same link for
 * a given provider.
 */
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// SAML sign-in: the browser goes to the provider's redirect URL with the loopback address as
/// relay state and comes back with the SAML response.
/// </summary>
public class SamlHandler : ProviderHandler
{
    private readonly SamlProvider _provider;

    public SamlHandler(IActionCenter actionCenter, SamlProvider provider) : base(actionCenter)
    {
        _provider = provider;
    }

    public override bool RenewToken(Guid? thread, bool switchUser = false, bool useThreadMessageLoop = false,
        Action onBrowserClose = null)
    {
        if (string.IsNullOrEmpty(_provider.RedirectUrl))
        {
            throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
        }

        StartBrowserSignIn(() => CreateLink(_provider), thread, result =>
        {
            _provider.Token = result["SAMLResponse"];
            return Task.CompletedTask;
        }, onBrowserClose);
        // Always false, because the token only arrives through the callback.
        return false;
    }

    public void Retry(SamlProvider provider, Guid? liveAppInstance)
    {
        SendLink(CreateLink(provider), liveAppInstance);
    }

    private string CreateLink(SamlProvider provider)
    {
        // A redirect URL that has a query gets '&RelayState=', and one without gets
        // '?RelayState='; either is followed by the escaped loopback address.
        var separator = provider.RedirectUrl.Contains('?') ? '&' : '?';
        return $"{provider.RedirectUrl}{separator}RelayState={Uri.EscapeDataString(RedirectUri)}";
    }
}
