namespace ELVIRO.Net;

/// <summary>
/// Type of a network event.
/// </summary>
public enum NetEventType
{
    Connected,
    Disconnected,
    Message
}
