using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;

namespace ELVIRO.Net
{
    /// <summary>
    /// The current state of a <see cref="NetClient"/>.
    /// </summary>
    public enum NetClientState
    {
        /// <summary>The client isn't connected and isn't trying to connect.</summary>
        Disconnected,
        /// <summary>The client is currently trying to reach the server.</summary>
        Connecting,
        /// <summary>The client is connected to a server.</summary>
        Connected,
        /// <summary>The last connection attempt failed. <see cref="NetClient.LastError"/> holds the exception.</summary>
        Failed
    }

    /// <summary>
    /// Connects to a <see cref="NetServer"/> and exchanges messages with it.
    /// </summary>
    /// <remarks>
    /// The connection attempt itself runs on a background thread, so <see cref="Connect(System.String, System.Int32)"/>
    /// doesn't stall the game while waiting on the network.
    /// <para />
    /// As with <see cref="NetServer"/>, messages arrive on a background thread and are queued, so polling
    /// <see cref="TryGetNextEvent"/> from the game's update loop is the way to pick them up.
    /// </remarks>
    public sealed class NetClient
    {
        /// <summary>
        /// The receive thread fills this queue and the game thread drains it, so it has to be a
        /// concurrent queue.
        /// </summary>
        private readonly ConcurrentQueue<NetEvent> _events = new ConcurrentQueue<NetEvent>();

        /// <summary>
        /// Volatile so the game thread sees the connection and state set by the connect thread
        /// without a lock.
        /// </summary>
        private volatile NetConnection _connection;
        private volatile NetClientState _state = NetClientState.Disconnected;

        /// <summary>
        /// The current state of this client.
        /// </summary>
        /// <value>The client state.</value>
        public NetClientState State => _state;

        /// <summary>
        /// True while connected to a server.
        /// </summary>
        /// <value>True if connected, false otherwise.</value>
        public bool IsConnected => _state == NetClientState.Connected;

        /// <summary>
        /// The exception from the last failed connection attempt, if any.
        /// </summary>
        /// <value>The connection failure, or null.</value>
        public Exception LastError { get; private set; }

        /// <summary>
        /// Starts connecting to a server. Returns straight away; watch <see cref="State"/> or wait for
        /// a <see cref="NetEventType.Connected"/> event to find out how it went.
        /// </summary>
        /// <param name="host">The hostname or IP address of the server.</param>
        /// <param name="port">The TCP port the server is listening on.</param>
        public void Connect(string host, int port)
        {
            // Only Disconnected and Failed allow a new attempt.
            if (_state == NetClientState.Connecting || _state == NetClientState.Connected)
            {
                throw new InvalidOperationException("Already connecting or connected; call Disconnect() first.");
            }

            // The state moves to Connecting before the thread starts, so a second Connect made
            // straight after this one throws instead of opening a second socket.
            _state = NetClientState.Connecting;
            LastError = null;

            new Thread(() => ConnectInBackground(host, port))
            {
                IsBackground = true,
                Name = "ELVIRO.Net client connect"
            }.Start();
        }

        /// <summary>
        /// Sends a message to the server. Safe to call from any thread; does nothing if there's no
        /// live connection.
        /// </summary>
        /// <param name="message">The message body. See <see cref="NetMessageWriter"/> for building one.</param>
        public void Send(byte[] message)
        {
            // The field is read once into a local so the null test and the Send use the same
            // connection, even if another thread replaces it.
            NetConnection connection = _connection;

            if (connection != null && connection.IsConnected)
            {
                connection.Send(message);
            }
        }

        /// <summary>
        /// Closes the connection to the server.
        /// </summary>
        public void Disconnect()
        {
            NetConnection connection = _connection;

            if (connection != null)
            {
                connection.Disconnect();
            }

            // Reached even when there was no connection. The Disconnected event itself only ever
            // comes from OnClosed.
            _state = NetClientState.Disconnected;
        }

        /// <summary>
        /// Gets the next pending event, if any.
        /// </summary>
        /// <param name="netEvent">The next event.</param>
        /// <returns>True if an event was returned, false if none is pending.</returns>
        public bool TryGetNextEvent(out NetEvent netEvent)
        {
            return _events.TryDequeue(out netEvent);
        }

        private void ConnectInBackground(string host, int port)
        {
            TcpClient client = new TcpClient();

            try
            {
                // Blocks this background thread, not the caller, until the server answers or the
                // attempt fails.
                client.Connect(host, port);
            }
            catch (SocketException ex)
            {
                client.Close();
                LastError = ex;
                _state = NetClientState.Failed;
                return;
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // TcpClient.Connect takes an int port, but a port out of a valid range is possible,
                // so rather than handing back an unexpected error type it's reported as a failure.
                //
                client.Close();
                LastError = ex;
                _state = NetClientState.Failed;
                return;
            }

            // A client has only one connection, so its id is always 0, and every event it queues
            // carries 0.
            NetConnection connection = new NetConnection(client, 0);
            // Handlers are attached and Connected is queued before Start, so the game sees
            // Connected before any Message or Disconnected from this connection.
            connection.MessageReceived += OnMessageReceived;
            connection.Closed += OnClosed;
            // The connection is published before the state turns Connected, so a caller that sees
            // IsConnected also finds _connection set.
            _connection = connection;
            _state = NetClientState.Connected;

            _events.Enqueue(new NetEvent(NetEventType.Connected, 0));
            connection.Start();
        }

        private void OnMessageReceived(NetConnection connection, byte[] message)
        {
            // Runs on the connection's receive thread, so only the concurrent queue is touched
            // here.
            _events.Enqueue(new NetEvent(NetEventType.Message, connection.Id, message));
        }

        private void OnClosed(NetConnection connection)
        {
            // Runs on whichever thread closed the connection: the receive thread, or a caller of
            // Disconnect.
            _state = NetClientState.Disconnected;
            _events.Enqueue(new NetEvent(NetEventType.Disconnected, connection.Id));
        }
    }
}
