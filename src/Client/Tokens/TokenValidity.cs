/*
 * Where a token stands against its validity window, or that this cannot be told.
 */
namespace Shared.Client.Tokens;

public enum TokenValidity
{
    ValidityUnknown,
    NotValidYet,
    Valid,
    Expired
}
