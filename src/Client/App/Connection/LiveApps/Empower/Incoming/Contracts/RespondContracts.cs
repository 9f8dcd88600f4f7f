/*
 * Response contracts name a pending user action by Id, and some add the answer: a reason, or a
 * password or PIN kept out of JSON by [JsonIgnore]. The empty subclasses add no fields and exist
 * only as distinct types, so each response logic can ask for its own contract type.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Answers to a pending user action, named by its id.
/// </summary>
public class RespondGenericContract : Contract
{
    public string Id { get; set; }
}

public class UserActionContract : RespondGenericContract
{
}

public class MessageOfTheDayContract : RespondGenericContract
{
}

public class AppTriggeredContract : RespondGenericContract
{
}

public class AppCancelledContract : RespondGenericContract
{
}

public class RespondReasonContract : RespondGenericContract
{
    public string Reason { get; set; }
}

public class RespondCredentialsContract : RespondGenericContract
{
    [JsonIgnore]
    public string Password { get; set; }
}

public class RespondCertificatePinContract : RespondGenericContract
{
    [JsonIgnore]
    public string Pin { get; set; }
}

public class RespondMfaContract : RespondGenericContract
{
    [JsonIgnore]
    public string Pin { get; set; }
}
