/*
 * Names the claim a remedy asks for and the identity provider it comes from; every remedy answer
 * carries one so the handler knows which claim to give.
 */
namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// Which extra claim a remedy asks for, and from which identity provider.
/// </summary>
public class RemedyProperties
{
    public string ClaimSuffix { get; }
    public Guid ProviderId { get; }
    public string Name { get; }

    public RemedyProperties(string claimSuffix, Guid providerId, string name)
    {
        ClaimSuffix = claimSuffix;
        ProviderId = providerId;
        Name = name;
    }

    /// <summary>
    /// A null or empty provider id becomes Guid.Empty; any other text must be a GUID, or Guid.Parse
    /// throws FormatException.
    /// </summary>
    public RemedyProperties(string claimSuffix, string? providerId, string name)
        : this(claimSuffix, string.IsNullOrEmpty(providerId) ? Guid.Empty : Guid.Parse(providerId), name)
    {
    }

    public override string ToString() => $"ClaimSuffix: {ClaimSuffix}, ProviderId: {ProviderId}, Name: {Name}";
}
