/*
 * JSON shapes for the prompts a gateway sends. DisplayMessageContract is the base, holding the
 * message text and an action identifier. RemedyContract adds the claim suffix and provider it
 * targets, with optional names. OneOfContract groups alternative actions under a group id, and
 * each action carries its own type, claim suffix and provider. Wire names come from the
 * JsonPropertyName attributes, so renaming a C# property leaves the JSON unchanged.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    public class DisplayMessageContract
    {
        [JsonPropertyName("message")]
        public string Message { get; set; }

        [JsonPropertyName("actionIdentifier")]
        public string ActionIdentifier { get; set; }
    }

    /// <summary>
    /// An OTP, password or reason prompt for the claim of an identity provider.
    /// </summary>
    public class RemedyContract : DisplayMessageContract
    {
        [JsonPropertyName("claimSuffix")]
        public string ClaimSuffix { get; set; }

        [JsonPropertyName("providerId")]
        public string ProviderId { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("displayName")]
        public string? DisplayName { get; set; }
    }

    /// <summary>
    /// Prompts of which the user answers one.
    /// </summary>
    public class OneOfContract
    {
        [JsonPropertyName("groupId")]
        public string GroupId { get; set; }

        [JsonPropertyName("displayName")]
        public string DisplayName { get; set; }

        [JsonPropertyName("actions")]
        public List<OneOfActionContract> Actions { get; set; } = new();
    }

    public class OneOfActionContract : DisplayMessageContract
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("claimSuffix")]
        public string ClaimSuffix { get; set; }

        [JsonPropertyName("providerId")]
        public string ProviderId { get; set; }
    }
}
