namespace Shared.Base.Stream.Interfaces
{
    /// <summary>
    /// A link that carries whole text messages. Reads throw IOException once the link is lost.
    /// </summary>
    public interface ITextMessageCommunication : IDisposable
    {
        Task<string> ReadMessageAsync();

        Task SendMessageAsync(string message);
    }

    public interface ITextMessageCommunicationFactory
    {
        /// <summary>
        /// Opens the message link to a site; throws IOException when it cannot be opened.
        /// </summary>
        ITextMessageCommunication Create(string siteId);
    }
}
