/*
 * Holds an OpenID Connect provider's endpoints and its current ID and refresh tokens, and puts the
 * tokens into the login contract.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in through an OpenID Connect identity provider. A kept refresh token lets a new login
/// go without the user.
/// </summary>
public class OidcProvider : IdentityProvider
{
    public string? IdToken { get; set; }
    public string? RefreshToken { get; set; }
    public string? AuthorizationUrl { get; private set; }
    public string? TokenUrl { get; private set; }
    public string? ClientId { get; private set; }
    public string? Scope { get; private set; }

    public bool HasTokens => !string.IsNullOrEmpty(IdToken) || !string.IsNullOrEmpty(RefreshToken);
    /// <summary>
    /// A kept refresh token lets a login go on without the browser.
    /// </summary>
    public override bool RequireUiAction => string.IsNullOrEmpty(RefreshToken);

    public OidcProvider(Guid id, string name, ProviderNameObject details) : base(id, name)
    {
        UpdateDetails(details);
    }

    /// <summary>
    /// When called again with new details, it replaces the endpoints and client values but keeps
    /// the tokens.
    /// </summary>
    public void UpdateDetails(ProviderNameObject details)
    {
        AuthorizationUrl = details.AuthorizationUrl;
        TokenUrl = details.TokenUrl;
        ClientId = details.ClientId;
        Scope = details.Scope;
    }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.IdToken = IdToken;
        // The refresh token goes to the controller only when there is no ID token.
        contract.RefreshToken = IdToken == null ? RefreshToken : null;
        return contract;
    }

    public override void DiscardToken()
    {
        // The refresh token stays, so HasTokens can remain true and the next login can still use
        // it.
        IdToken = null;
    }
}
