namespace Shared.Client.Logic.Components.Sites.Enum
{
    /// <summary>
    /// Working while a logic still has something to do, Idle when it is in step.
    /// </summary>
    public enum LogicStatus
    {
        Working,
        Idle
    }
}
