/*
 * Plain data shapes exchanged with the controller: a public key sent in, a certificate returned
 * (null when there is none), and one identity provider's id, name, type and optional sign-in URLs,
 * client id and scope.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class PublicKeyContract
{
    public string PublicKey { get; set; }
}

public class CertificateContract
{
    public string? Certificate { get; set; }
}

/// <summary>
/// An identity provider as the controller describes it.
/// </summary>
public class ProviderNameObject
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Type { get; set; }
    public string? RedirectUrl { get; set; }
    public string? AuthorizationUrl { get; set; }
    public string? TokenUrl { get; set; }
    public string? ClientId { get; set; }
    public string? Scope { get; set; }
}
