namespace Shared.Client.Url;

/// <summary>
/// A profile address that cannot be used; UserFriendlyError is the text the UI shows.
/// </summary>
public class UrlException : Exception
{
    public UrlException(string message, string userFriendlyError) : base(message)
    {
        UserFriendlyError = userFriendlyError;
    }

    public string UserFriendlyError { get; }
}
