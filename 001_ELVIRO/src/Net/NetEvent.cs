namespace ELVIRO.Net
{
    /// <summary>
    /// What kind of thing happened on a <see cref="NetClient"/> or <see cref="NetServer"/>.
    /// </summary>
    public enum NetEventType
    {
        /// <summary>A peer connected. On a client this means the connection was made.</summary>
        Connected,
        /// <summary>A peer sent a message.</summary>
        Message,
        /// <summary>A peer disconnected, either politely or because the connection was lost.</summary>
        Disconnected
    }

    /// <summary>
    /// One thing that happened, ready to be picked up with <see cref="NetClient.TryGetNextEvent"/>
    /// or <see cref="NetServer.TryGetNextEvent"/>.
    /// </summary>
    /// <remarks>
    /// Events are the normal way to find out what's going on with the network. They can be polled
    /// every frame from the game's update loop, so a game loop that wants everything done in
    /// <c>OnUpdate</c> doesn't need to know anything about which threads do the actual waiting for
    /// connections and messages.
    /// </remarks>
    public sealed class NetEvent
    {
        /// <summary>
        /// Internal, so only library code creates events and games only read them. Message defaults
        /// to null for Connected and Disconnected, and the array is stored as passed.
        /// </summary>
        internal NetEvent(NetEventType type, int connectionId, byte[] message = null)
        {
            Type = type;
            ConnectionId = connectionId;
            Message = message;
        }

        /// <summary>
        /// What happened.
        /// </summary>
        /// <value>The event type.</value>
        public NetEventType Type { get; }

        /// <summary>
        /// The connection this event relates to. Only meaningful on a <see cref="NetServer"/>, where
        /// it's the id of the client the event is about. Zero on a <see cref="NetClient"/>.
        /// </summary>
        /// <value>The connection id.</value>
        public int ConnectionId { get; }

        /// <summary>
        /// The message body for <see cref="NetEventType.Message"/> events, or null otherwise.
        /// </summary>
        /// <value>The message bytes, or null.</value>
        public byte[] Message { get; }
    }
}
