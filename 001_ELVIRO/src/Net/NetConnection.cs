using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ELVIRO.Net
{
    /// <summary>
    /// A single two-way TCP connection between this program and one peer.
    /// </summary>
    /// <remarks>
    /// A <see cref="NetServer"/> makes one of these for every client that connects, and a
    /// <see cref="NetClient"/> makes one for its connection to the server.
    /// <para />
    /// Every message is sent with a four byte length in front of it, so the receiving end knows
    /// exactly where one message stops and the next one starts. This is why the rest of the TCP
    /// stream can be trusted even though messages can be any size up to <see cref="MaxMessageBytes"/>.
    /// </remarks>
    public sealed class NetConnection
    {
        /// <summary>
        /// The largest message, in bytes, accepted from either end.
        /// </summary>
        /// <remarks>
        /// This guards against the length prefix being read wrongly, or deliberately forged, causing a
        /// rogue allocation of gigabytes.
        /// </remarks>
        public const int MaxMessageBytes = 1024 * 1024;

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly object _sendLock = new object();
        private readonly Thread _receiveThread;

        private volatile bool _connected;
        /// <summary>
        /// An int rather than a bool so Interlocked.CompareExchange can flip it once from 0 to 1.
        /// </summary>
        private int _closedRaised;

        internal NetConnection(TcpClient client, int id)
        {
            if (client == null)
            {
                throw new ArgumentNullException(nameof(client));
            }

            _client = client;
            // Small messages are sent immediately rather than being held back to fill a packet, which
            // is the right trade for a stream of frequent, small game updates.
            //
            _client.NoDelay = true;
            // GetStream throws if the client isn't connected, so only a connected TcpClient can
            // make a NetConnection.
            _stream = _client.GetStream();

            Id = id;
            // The cast gives null rather than throwing if the socket's endpoint isn't an
            // IPEndPoint.
            RemoteEndPoint = client.Client.RemoteEndPoint as IPEndPoint;
            _connected = true;

            // The thread is only created here. Start runs it, after the owner has attached its
            // handlers.
            _receiveThread = new Thread(ReceiveLoop)
            {
                IsBackground = true,
                Name = "ELVIRO.Net connection " + id
            };
        }

        /// <summary>
        /// Starts receiving, once the owner has attached its handlers, so that no message or close is missed.
        /// </summary>
        internal void Start()
        {
            _receiveThread.Start();
        }

        /// <summary>
        /// A unique identifier for this connection within its server.
        /// </summary>
        /// <value>The connection id.</value>
        public int Id { get; }

        /// <summary>
        /// The address and port of the peer this connection is talking to.
        /// </summary>
        /// <value>The remote endpoint.</value>
        public IPEndPoint RemoteEndPoint { get; }

        /// <summary>
        /// True while the connection is open and usable.
        /// </summary>
        /// <value>True if connected, false otherwise.</value>
        public bool IsConnected => _connected;

        internal event Action<NetConnection, byte[]> MessageReceived;
        internal event Action<NetConnection> Closed;

        /// <summary>
        /// Sends a message to the other end. Does nothing if the connection is already closed.
        /// </summary>
        /// <remarks>
        /// Sends are serialised with a lock, so it's safe to call this from more than one thread at
        /// once; messages will simply be written one behind the other.
        /// </remarks>
        /// <param name="message">The message body. See <see cref="NetMessageWriter"/> for building one.</param>
        public void Send(byte[] message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            if (message.Length > MaxMessageBytes)
            {
                throw new ArgumentException("Message is larger than MaxMessageBytes.", nameof(message));
            }

            // Checked before the lock. A close that lands between this check and the write
            // surfaces as one of the exceptions below and ends in Disconnect.
            if (!_connected)
            {
                return;
            }

            try
            {
                // The lock keeps each header and its body together, so messages from two threads
                // can't interleave on the stream.
                lock (_sendLock)
                {
                    // The length is written in this machine's byte order and read back with
                    // BitConverter.ToInt32, so both ends must share the same endianness. A 300
                    // byte message on a little-endian machine gets the header 2C 01 00 00.
                    byte[] header = BitConverter.GetBytes(message.Length);
                    _stream.Write(header, 0, header.Length);
                    _stream.Write(message, 0, message.Length);
                }
            }
            catch (IOException)
            {
                // Any write failure is treated as a dead connection. The caller only learns of it
                // through IsConnected turning false and the Closed event.
                Disconnect();
            }
            catch (ObjectDisposedException)
            {
                Disconnect();
            }
            catch (SocketException)
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void Disconnect()
        {
            if (!_connected)
            {
                return;
            }

            // Cleared before closing so the receive loop stops at its next test, and a second
            // Disconnect returns early.
            _connected = false;

            try
            {
                // Closing the client makes a Read blocked in ReceiveLoop fail, which ends that
                // thread through its finally block.
                _client.Close();
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }

            // Raised on the caller's thread here. The receive thread's finally then finds the flag
            // already set and raises nothing.
            RaiseClosedOnce();
        }

        private void ReceiveLoop()
        {
            try
            {
                // One header buffer is reused for every message. Only the body gets a fresh array,
                // since it is handed to the handlers.
                byte[] header = new byte[4];

                while (_connected)
                {
                    if (!ReadExactly(header, 4))
                    {
                        break;
                    }

                    int length = BitConverter.ToInt32(header, 0);

                    // Valid lengths run from 0 to 1,048,576 bytes.
                    if (length < 0 || length > MaxMessageBytes)
                    {
                        // An impossible length means the stream has lost sync, so there's no safe way
                        // to find the next message and the only sensible thing left to do is close.
                        //
                        break;
                    }

                    byte[] message = new byte[length];

                    // A zero length message skips the read and is delivered as an empty array.
                    if (length > 0 && !ReadExactly(message, length))
                    {
                        break;
                    }

                    // Handlers run on this receive thread, and the next message isn't read until
                    // they return.
                    MessageReceived?.Invoke(this, message);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
            finally
            {
                // Reaching here means the peer closed the connection or the stream broke, so the
                // connection is over and the owner needs to be told so it can clean up.
                //
                _connected = false;
                _client.Close();
                RaiseClosedOnce();
            }
        }

        private bool ReadExactly(byte[] buffer, int count)
        {
            // _stream.Read is allowed to stop short of 'count', it just reports fewer bytes, so the
            // real end of the stream has to be detected by the count falling to zero.
            //
            int total = 0;

            while (total < count)
            {
                int read = _stream.Read(buffer, total, count - total);

                // Read returns 0 only when the peer has shut down its side, so a cut-off stream
                // reports false rather than a half-filled buffer.
                if (read <= 0)
                {
                    return false;
                }

                total += read;
            }

            return true;
        }

        private void RaiseClosedOnce()
        {
            // Whichever of Disconnect or the receive loop gets here first raises Closed. Every
            // later call does nothing.
            if (Interlocked.CompareExchange(ref _closedRaised, 1, 0) == 0)
            {
                Closed?.Invoke(this);
            }
        }
    }
}
