/*
 * Runs a NetServer and a NetClient over loopback and polls their event queues until each expected
 * event arrives. The first part checks the connect, a typed message in each direction, and the
 * disconnect as seen from both ends. The second part repeats a peer that sends once and closes at
 * once, 40 times, and checks that a NetClient and a NetServer each report connect, message and
 * close in that order. Both parts use one free port, found by briefly binding a listener to port
 * 0.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using ELVIRO.Net;
using Xunit;

namespace LastLaunch.Tests.Engine;

/// <summary>B11: a NetServer and a NetClient talking over loopback.</summary>
public class EngineNetTests
{
    /// <summary>
    /// Next retries the poll every 5 ms and throws after 5 s, so a lost event fails the test
    /// instead of hanging it.
    /// </summary>
    private static NetEvent Next(Func<(bool, NetEvent)> poll)
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < 5000)
        {
            var (got, e) = poll();
            if (got) return e;
            Thread.Sleep(5);
        }
        throw new TimeoutException("No network event within 5 s.");
    }

    [Fact]
    public void ServerAndClientExchangeMessagesAndSeeTheDisconnect()
    {
        // Port 0 makes the OS pick a free port; the probe is stopped at once so the NetServer can
        // bind the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var server = new NetServer();
        var client = new NetClient();
        server.Start(port);
        try
        {
            // These lambdas turn each TryGetNextEvent out parameter into the tuple that Next
            // expects.
            Func<(bool, NetEvent)> fromServer = () => (server.TryGetNextEvent(out var e), e);
            Func<(bool, NetEvent)> fromClient = () => (client.TryGetNextEvent(out var e), e);
            client.Connect("127.0.0.1", port);
            Assert.Equal(NetEventType.Connected, Next(fromClient).Type);
            var joined = Next(fromServer);
            Assert.Equal(NetEventType.Connected, joined.Type);
            Assert.True(client.IsConnected);

            client.Send(new NetMessageWriter().WriteInt(7).WriteString("hello").WriteFloat(1.5f).WriteBool(true).ToArray());
            var message = Next(fromServer);
            Assert.Equal((NetEventType.Message, joined.ConnectionId), (message.Type, message.ConnectionId));
            // Reading the payload with BinaryReader checks that NetMessageWriter lays out the int,
            // string, float and bool the way BinaryReader reads them back.
            using (var reader = new BinaryReader(new MemoryStream(message.Message)))
                Assert.Equal((7, "hello", 1.5f, true), (reader.ReadInt32(), reader.ReadString(), reader.ReadSingle(), reader.ReadBoolean()));

            server.Send(joined.ConnectionId, new NetMessageWriter().WriteByte(42).ToArray());
            var reply = Next(fromClient);
            Assert.Equal(NetEventType.Message, reply.Type);
            Assert.Equal(new byte[] { 42 }, reply.Message);

            client.Disconnect();
            var gone = Next(fromServer);
            Assert.Equal((NetEventType.Disconnected, joined.ConnectionId), (gone.Type, gone.ConnectionId));
            // Once the disconnect event is seen, the server lists no connections and no socket on
            // the port is in CloseWait, the state a socket stays in while its peer has closed and
            // the local end has not.
            Assert.Empty(server.Connections);
            Assert.DoesNotContain(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections(),
                c => c.LocalEndPoint.Port == port && c.State == TcpState.CloseWait);   // the server closed its socket
        }
        finally
        {
            // Disconnect runs again here so the client is closed even when an assertion above
            // fails.
            client.Disconnect();
            server.Stop();
        }

        // A peer that sends one message and hangs up as soon as it connects: the receiving end hears
        // the connect, the message and the close, in that order, every time.
        var greeter = new TcpListener(IPAddress.Loopback, 0);
        var quickServer = new NetServer();
        greeter.Start();
        quickServer.Start(port);
        try
        {
            for (int n = 0; n < 40; n++)
            {
                var quick = new NetClient();
                // In each round the NetClient connects to a plain listener whose accepted socket
                // writes five bytes and closes, and a plain TcpClient does the same to
                // quickServer.
                quick.Connect("127.0.0.1", ((IPEndPoint)greeter.LocalEndpoint).Port);
                using (var peer = greeter.AcceptTcpClient()) peer.GetStream().Write([1, 0, 0, 0, 42]);
                using (var peer = new TcpClient("127.0.0.1", port)) peer.GetStream().Write([1, 0, 0, 0, 7]);
                // Array elements are evaluated left to right, so the three Next calls read each
                // end's first, second and third events in order.
                foreach (Func<(bool, NetEvent)> poll in new Func<(bool, NetEvent)>[] { () => (quick.TryGetNextEvent(out var e), e), () => (quickServer.TryGetNextEvent(out var e), e) })
                    Assert.Equal([NetEventType.Connected, NetEventType.Message, NetEventType.Disconnected], new[] { Next(poll).Type, Next(poll).Type, Next(poll).Type });
                // After the close event the client's own state is Disconnected, checked in every
                // round.
                Assert.Equal(NetClientState.Disconnected, quick.State);
            }
        }
        finally
        {
            greeter.Stop();
            quickServer.Stop();
        }
    }
}
