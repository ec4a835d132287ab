namespace FenraTix.Networking.Transport;

/// <summary>One reliable, ordered, message-framed connection between two players.</summary>
public interface IConnection
{
   bool IsOpen { get; }

   /// <summary>Who is on the other end.</summary>
   string RemoteAddress { get; }

   /// <summary>
   /// Each call sends one whole message; framing keeps the boundaries on the other end.
   /// </summary>
   void Send(byte[] message);

   /// <summary>
   /// Returns false when no complete message is waiting.
   /// </summary>
   bool TryReceive(out byte[] message);

   void Close();
}
