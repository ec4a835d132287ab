namespace FenraTix.Networking;

/// <summary>
/// One line of chat: who said it, and what.
/// </summary>
public readonly struct ChatLine
{
    public ChatLine(int playerId, string name, string text)
    {
        PlayerId = playerId;
        // A null name or text becomes an empty string, so readers of a ChatLine never need a null
        // check.
        Name = name ?? "";
        Text = text ?? "";
    }

    public int PlayerId { get; }

    /// <summary>The speaker's name as shown to the other players.</summary>
    public string Name { get; }

    public string Text { get; }
}
