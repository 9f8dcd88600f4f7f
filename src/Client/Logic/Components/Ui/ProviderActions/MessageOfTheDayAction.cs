/*
 * A message-of-the-day action tied to a collective. It has no group and no remedy.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class MessageOfTheDayAction : UserAction
{
    public readonly string Collective;
    /// <summary>
    /// Every instance shares this id, so two messages of the day cannot be told apart by id.
    /// </summary>
    private const string FixedId = "message-of-the-day";

    public MessageOfTheDayAction(string collective, string message)
        : base(FixedId, message, null, null, false)
    {
        Collective = collective;
    }

    public override string ToString()
    {
        return $"Message: {Message}";
    }

    public override string Type => "messageOfTheDay";
}
