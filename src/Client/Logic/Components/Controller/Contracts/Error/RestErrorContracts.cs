/*
 * Error bodies the controller sends back. Every body has a message, and the subtypes add an
 * authentication failure type or on-boarding OTP details. The not-acceptable reply is parsed from
 * raw text by FromBody.
 */
using System.Text.Json;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

public class RestErrorContract
{
    public string? Message { get; set; }
}

public class AuthenticationErrorContract : RestErrorContract
{
    public string? FailureType { get; set; }
}

public class OnBoardingRestErrorContract : RestErrorContract
{
    public bool OtpRequired { get; set; }
    public string? OtpMessage { get; set; }
    public string? Username { get; set; }
}

public class NotAcceptableRestErrorContract : RestErrorContract
{
    /// <summary>
    /// A body that is not this contract gives an empty one.
    /// </summary>
    public static NotAcceptableRestErrorContract FromBody(string? body)
    {
        try
        {
            return Serializer.ToObject<NotAcceptableRestErrorContract>(body ?? "") ?? new();
        }
        catch (JsonException)
        {
            // A body that is not valid JSON still reaches the user, because the raw text becomes
            // the message.
            return new NotAcceptableRestErrorContract { Message = body };
        }
    }
}
