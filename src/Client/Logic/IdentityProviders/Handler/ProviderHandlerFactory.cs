using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// <summary>
/// Gives the browser handler of an external provider, or null for providers signed in without
/// a browser.
/// </summary>
public class ProviderHandlerFactory
{
    private readonly IActionCenter _actionCenter;
    private readonly ISecureStorage _secureStorage;

    public ProviderHandlerFactory(IActionCenter actionCenter, ISecureStorage secureStorage)
    {
        _actionCenter = actionCenter;
        _secureStorage = secureStorage;
    }

    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider)
    {
        return identityProvider switch
        {
            OidcProvider oidcProvider => new OidcHandler(_actionCenter, oidcProvider, _secureStorage),
            SamlProvider samlProvider => new SamlHandler(_actionCenter, samlProvider),
            _ => null
        };
    }
}
