namespace FenraTix.Networking
{
    /// <summary>One chat message as received from the server.</summary>
    public readonly struct ChatLine
    {
        public ChatLine(int playerId, string name, string text)
        {
            PlayerId = playerId;
            // Null becomes empty, but default(ChatLine) still leaves Name and Text null.
            Name = name ?? "";
            Text = text ?? "";
        }

        public int PlayerId { get; }
        public string Name { get; }
        public string Text { get; }
    }
}
