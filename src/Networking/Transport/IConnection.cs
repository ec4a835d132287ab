/*
 * A connection that sends and receives whole byte-array messages and can be closed.
 */
namespace FenraTix.Networking.Transport;

public interface IConnection
{
    bool IsOpen { get; }
    string RemoteAddress { get; }
    void Send(byte[] message);
    bool TryReceive(out byte[] message);
    void Close();
}
