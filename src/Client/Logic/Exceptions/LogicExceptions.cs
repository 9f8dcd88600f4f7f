/*
 * Exceptions the client logic raises for states the login and session flow must handle on their
 * own: an incompatible API version, a missing entitlement token, an invalid claims token and a
 * demand to set up a second factor.
 */
namespace Shared.Client.Logic.Exceptions
{
    public class ApiVersionIncompatibleException : Exception
    {
        public ApiVersionIncompatibleException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class NoEntitlementException : Exception
    {
        public NoEntitlementException() : base("No entitlement token was issued")
        {
        }
    }

    public class InvalidClaimsTokenException : Exception
    {
        public InvalidClaimsTokenException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The controller asks the user to set up a second factor before the login completes.
    /// </summary>
    public class OnBoardingOtpException : Exception
    {
        public OnBoardingOtpException(string message = "On-boarding OTP required") : base(message)
        {
        }

        /// <summary>
        /// OtpMessage and Username are set after construction and may stay null.
        /// </summary>
        public string? OtpMessage { get; set; }

        public string? Username { get; set; }
    }
}
