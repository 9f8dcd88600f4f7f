namespace Shared.Client.Logic.Components.Gateway.Types
{
    /// <summary>
    /// The outcome of one pass: Continue while a request is pending, Aborted when nothing was sent.
    /// </summary>
    public enum ProcessResult
    {
        Success,
        Failed,
        Continue,
        Aborted
    }
}
