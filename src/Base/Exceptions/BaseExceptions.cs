/*
 * Declares the exception types the shared code throws, each a thin wrapper that only fixes or
 * passes on a message and an inner exception. The three token exceptions share an abstract base
 * that also carries the rejected token's id, so one catch on the base covers all of them.
 */
namespace Shared.Base.Exceptions
{
    public class SessionNotFoundException : Exception
    {
        /// <summary>
        /// Takes no arguments, so every instance carries the same fixed message.
        /// </summary>
        public SessionNotFoundException() : base("Session not found")
        {
        }
    }

    public class OperationFailedException : Exception
    {
        public OperationFailedException(string message) : base(message)
        {
        }

        public OperationFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class InvalidDeviceClaimsException : Exception
    {
        /// <summary>
        /// Requires an inner exception, unlike OperationFailedException, which also offers a
        /// message-only constructor.
        /// </summary>
        public InvalidDeviceClaimsException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A token that the gateway refused; <see cref="TokenId"/> names it.
    /// </summary>
    public abstract class TokenRejectedException : Exception
    {
        protected TokenRejectedException(string message, Exception innerException, string tokenId) : base(message, innerException)
        {
            TokenId = tokenId;
        }

        /// <summary>
        /// Set once in the constructor and read-only after that; the subclasses pass the id through
        /// unchanged.
        /// </summary>
        public string TokenId { get; }
    }

    public class ClaimsTokenInvalidException : TokenRejectedException
    {
        public ClaimsTokenInvalidException(string message, Exception innerException, string tokenId) : base(message, innerException, tokenId)
        {
        }
    }

    public class NewClaimsTokenRequiredException : TokenRejectedException
    {
        public NewClaimsTokenRequiredException(string message, Exception innerException, string tokenId) : base(message, innerException, tokenId)
        {
        }
    }

    public class NewEntitlementTokenRequiredException : TokenRejectedException
    {
        public NewEntitlementTokenRequiredException(string message, Exception innerException, string tokenId) : base(message, innerException, tokenId)
        {
        }
    }
}
