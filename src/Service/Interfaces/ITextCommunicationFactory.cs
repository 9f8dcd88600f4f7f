namespace Shared.Service.Interfaces
{
    /// <summary>
    /// Opens the text stream to the VPN driver; throws IOException when the driver cannot be reached.
    /// </summary>
    public interface ITextCommunicationFactory
    {
        System.IO.Stream Connect();
    }
}
