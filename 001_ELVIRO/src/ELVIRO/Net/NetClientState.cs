namespace ELVIRO.Net;

/// <summary>
/// The current state of a network client connection.
/// </summary>
public enum NetClientState
{
    Disconnected,
    Connecting,
    Connected,
    Failed
}
