/*
 * Session modes: Solo 0, Host 1, Client 2.
 */
namespace FenraTix.Networking;

public enum SessionMode
{
    Solo = 0,
    Host = 1,
    Client = 2,
}
