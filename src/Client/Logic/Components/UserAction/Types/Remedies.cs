namespace Shared.Client.Logic.Components.UserAction.Types
{
    /// <summary>
    /// A message that a gateway asks the user to read; GroupId joins prompts of which one is answered.
    /// </summary>
    public record RemedyDisplayMessage(string Message, string ActionId, string? GroupId = null);

    /// <summary>
    /// A gateway asks for a one-time password for the claim in RemedyProperties.
    /// </summary>
    public record RemedyOtp(string Message, RemedyProperties RemedyProperties, string ActionId, string? GroupId = null);

    /// <summary>
    /// A gateway asks for the password of the identity provider in RemedyProperties.
    /// </summary>
    public record RemedyEnterPassword(string Message, RemedyProperties RemedyProperties, string ActionId, string? GroupId = null);

    /// <summary>
    /// A gateway asks the user to give a reason for the access.
    /// </summary>
    public record RemedyReason(string Message, RemedyProperties RemedyProperties, string ActionId, string? GroupId = null);
}
