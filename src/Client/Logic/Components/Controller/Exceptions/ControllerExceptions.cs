using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// The controller refused the API version (HTTP 406); the body tells which versions it takes.
/// </summary>
public class ControllerApiVersionIncompatibleException : HttpNotAcceptableException
{
    public NotAcceptableRestErrorContract ErrorContract { get; }

    public ControllerApiVersionIncompatibleException(string message, Exception innerException, NotAcceptableRestErrorContract errorContract)
        : base((innerException as HttpException)?.Body, message)
    {
        ErrorContract = errorContract;
    }
}

/// <summary>
/// The first step of an on-boarding login expired before its OTP came: log in again.
/// </summary>
public class OnBoardingLoginException : Exception
{
}

/// <summary>
/// The RADIUS challenge was refused and must be started again.
/// </summary>
public class RadiusReinitializeException : Exception
{
    public string? ResponseMessage { get; }

    public RadiusReinitializeException(HttpException innerException, string? responseMessage)
        : base(responseMessage ?? innerException.Message, innerException)
    {
        ResponseMessage = responseMessage;
    }
}
