namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// Names a collective that configures profiles by the fingerprint of its CA.
/// </summary>
public record ConfiguringCollectiveIdentifier(string CaFingerprint);
