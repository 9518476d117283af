using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ELVIRO.Net
{
    /// <summary>
    /// Listens on a TCP port and lets any number of clients connect to it.
    /// </summary>
    /// <remarks>
    /// Usually the game would sit in a loop checking <see cref="TryGetNextEvent"/> each frame:
    /// <code>
    /// NetServer server = new NetServer();
    /// server.Start(7777);
    ///
    /// void OnUpdate(double dt)
    /// {
    ///     while (server.TryGetNextEvent(out NetEvent netEvent))
    ///     {
    ///         switch (netEvent.Type)
    ///         {
    ///             case NetEventType.Connected:
    ///                 server.Send(netEvent.ConnectionId, hello);
    ///                 break;
    ///             case NetEventType.Message:
    ///                 server.Broadcast(netEvent.Message, netEvent.ConnectionId);
    ///                 break;
    ///             case NetEventType.Disconnected:
    ///                 break;
    ///         }
    ///     }
    /// }
    /// </code>
    /// <para />
    /// The private accept thread and each connection's receive thread run outside the game loop and
    /// queue their events, so new events can arrive while the game is reading them. Work the game
    /// does in response to an event should itself be kept thread safe when the game uses these
    /// with multi-threading.
    /// </remarks>
    public sealed class NetServer
    {
        /// <summary>
        /// The accept thread adds entries, receive threads remove them on close, and the game
        /// thread reads them, so the map has to be concurrent.
        /// </summary>
        private readonly ConcurrentDictionary<int, NetConnection> _connections = new ConcurrentDictionary<int, NetConnection>();
        private readonly ConcurrentQueue<NetEvent> _events = new ConcurrentQueue<NetEvent>();

        private TcpListener _listener;
        private Thread _acceptThread;
        private int _nextConnectionId;
        private volatile bool _running;

        /// <summary>
        /// True while <see cref="Start(System.Int32)"/> has been called and it hasn't been stopped.
        /// </summary>
        /// <value>True if the server is running, false otherwise.</value>
        public bool IsRunning => _running;

        /// <summary>
        /// The clients connected at the moment.
        /// </summary>
        /// <value>A snapshot of the current connections.</value>
        public System.Collections.Generic.ICollection<NetConnection> Connections => _connections.Values;

        /// <summary>
        /// Starts listening for clients and accepting connections.
        /// </summary>
        /// <param name="port">The TCP port to listen on.</param>
        /// <exception cref="System.InvalidOperationException">The server is already running.</exception>
        public void Start(int port)
        {
            if (_running)
            {
                throw new InvalidOperationException("The server is already running.");
            }

            // IPAddress.Any listens on every local interface.
            _listener = new TcpListener(IPAddress.Any, port);
            // If the port can't be bound this throws and _running stays false, so Start can be
            // tried again.
            _listener.Start();
            // Set before the thread starts, otherwise AcceptLoop would see false and exit at once.
            _running = true;

            _acceptThread = new Thread(AcceptLoop)
            {
                IsBackground = true,
                Name = "ELVIRO.Net server accept"
            };
            _acceptThread.Start();
        }

        /// <summary>
        /// Stops listening, and disconnects every client currently attached.
        /// </summary>
        public void Stop()
        {
            if (!_running)
            {
                return;
            }

            // Cleared first so the accept loop ends once the listener is closed, instead of
            // waiting for another client.
            _running = false;

            try
            {
                _listener.Stop();
            }
            catch (SocketException) { }

            // Each Disconnect fires OnConnectionClosed, which removes the entry and queues a
            // Disconnected event. Enumerating a ConcurrentDictionary while it changes doesn't
            // throw.
            foreach (NetConnection connection in _connections.Values)
            {
                connection.Disconnect();
            }

            // Drops any entry whose close didn't remove it.
            _connections.Clear();
        }

        /// <summary>
        /// Sends a message to one specific client.
        /// </summary>
        /// <param name="connectionId">The id of the client, found with <see cref="NetEvent.ConnectionId"/>.</param>
        /// <param name="message">The message body. See <see cref="NetMessageWriter"/> for building one.</param>
        public void Send(int connectionId, byte[] message)
        {
            // An unknown or already closed id is ignored.
            if (_connections.TryGetValue(connectionId, out NetConnection connection))
            {
                connection.Send(message);
            }
        }

        /// <summary>
        /// Sends a message to every connected client.
        /// </summary>
        /// <param name="message">The message body. See <see cref="NetMessageWriter"/> for building one.</param>
        /// <param name="excludeConnectionId">A client id to leave out, usually the one that just sent the message being relayed. Use -1 to send to everyone.</param>
        public void Broadcast(byte[] message, int excludeConnectionId = -1)
        {
            foreach (NetConnection connection in _connections.Values)
            {
                // Ids start at 1, so the default -1 never matches and every client gets the
                // message.
                if (connection.Id != excludeConnectionId)
                {
                    connection.Send(message);
                }
            }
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

        private void AcceptLoop()
        {
            while (_running)
            {
                TcpClient client;

                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    // Stop() closes the listener out from under a blocked AcceptTcpClient, which
                    // surfaces here as an error; the loop's own test then ends it, as a normal
                    // shutdown is expected to look. While still running, it was one failed accept.
                    //
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    // Once the listener is disposed no further accept can succeed, so the loop
                    // ends even if _running is still set.
                    break;
                }

                // The first client gets 1, so 0 (the client side's id) and -1 (Broadcast's "none")
                // never name a server connection.
                int id = Interlocked.Increment(ref _nextConnectionId);
                NetConnection connection = new NetConnection(client, id);

                connection.MessageReceived += OnConnectionMessage;
                connection.Closed += OnConnectionClosed;

                // The entry is stored before Start, so a close raised by the receive thread always
                // finds it to remove, and Connected is queued ahead of any Message from this
                // client.
                _connections[id] = connection;
                _events.Enqueue(new NetEvent(NetEventType.Connected, id));
                connection.Start();

                if (!_running)
                {
                    // Stop() ran while this client was being accepted, after it disconnected the others.
                    connection.Disconnect();
                }
            }
        }

        private void OnConnectionMessage(NetConnection connection, byte[] message)
        {
            _events.Enqueue(new NetEvent(NetEventType.Message, connection.Id, message));
        }

        private void OnConnectionClosed(NetConnection connection)
        {
            // Removing before queuing means the id is already gone from Connections when the game
            // reads its Disconnected event.
            _connections.TryRemove(connection.Id, out _);
            _events.Enqueue(new NetEvent(NetEventType.Disconnected, connection.Id));
        }
    }
}
