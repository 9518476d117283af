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
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var server = new NetServer();
        var client = new NetClient();
        server.Start(port);
        try
        {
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
            using (var reader = new BinaryReader(new MemoryStream(message.Message)))
                Assert.Equal((7, "hello", 1.5f, true), (reader.ReadInt32(), reader.ReadString(), reader.ReadSingle(), reader.ReadBoolean()));

            server.Send(joined.ConnectionId, new NetMessageWriter().WriteByte(42).ToArray());
            var reply = Next(fromClient);
            Assert.Equal(NetEventType.Message, reply.Type);
            Assert.Equal(new byte[] { 42 }, reply.Message);

            client.Disconnect();
            var gone = Next(fromServer);
            Assert.Equal((NetEventType.Disconnected, joined.ConnectionId), (gone.Type, gone.ConnectionId));
            Assert.Empty(server.Connections);
            Assert.DoesNotContain(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections(),
                c => c.LocalEndPoint.Port == port && c.State == TcpState.CloseWait);   // the server closed its socket
        }
        finally
        {
            client.Disconnect();
            server.Stop();
        }
    }
}
