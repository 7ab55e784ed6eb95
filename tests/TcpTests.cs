/*
 * Exercises the TCP client and server services against real loopback sockets. The client tests
 * connect to a listener on a port the OS chooses, then check the byte exchange, the counters, and
 * the connection events for a normal close, a peer close, a reset, a failed write and a refused
 * connect. The server test starts on a free port, passes a client's bytes to its data event, sends
 * part of a buffer to its clients, refuses a second server on the same port and closes its clients
 * on Stop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.UI.Dispatching;
using TheCommunicator.Services;

namespace TheCommunicator.Tests;

public class TcpTests
{
    /// <summary>
    /// Port 0 lets the OS choose a free port. The listener is stopped again, so nothing listens
    /// there afterwards: a connect to it fails, and a server can start on it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static byte[] ReadExactly(NetworkStream stream, int count)
    {
        var buffer = new byte[count];
        // The timeout keeps a missing reply from hanging the test, since the read throws after 10
        // seconds instead.
        stream.ReadTimeout = 10000;
        stream.ReadExactly(buffer);
        return buffer;
    }

    [Fact]
    public async Task Client_exchanges_bytes_with_a_listener_and_counts_them()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var tcp = new TcpService(DispatcherQueue.GetForCurrentThread());
        var states = new Received<(bool, string)>();
        var sink = new ByteSink();
        tcp.ConnectionChanged += (connected, status) => states.Add((connected, status));
        tcp.DataReceived += sink.Add;

        await tcp.ConnectAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        using var peer = await listener.AcceptTcpClientAsync();
        Assert.Equal((true, ""), states.Next());

        tcp.Write(Encoding.ASCII.GetBytes("ping"));
        Assert.Equal("ping", Encoding.ASCII.GetString(ReadExactly(peer.GetStream(), 4)));
        peer.GetStream().Write(Encoding.ASCII.GetBytes("pong!"));
        Assert.Equal("pong!", Encoding.ASCII.GetString(sink.WaitFor(5)));
        Assert.Equal(4, tcp.TxBytes);
        Assert.Equal(5, tcp.RxBytes);

        tcp.Close();
        Assert.Equal((false, ""), states.Next());
        listener.Stop();
    }

    [Fact]
    public async Task A_peer_close_and_a_failed_write_are_reported()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        using var tcp = new TcpService(DispatcherQueue.GetForCurrentThread());
        var states = new Received<(bool Connected, string Status)>();
        tcp.ConnectionChanged += (connected, status) => states.Add((connected, status));

        await tcp.ConnectAsync("127.0.0.1", port);
        using (var peer = await listener.AcceptTcpClientAsync())
        {
            Assert.Equal((true, ""), states.Next());
            peer.Close();
            // A plain close from the peer gives a disconnect with an empty status.
            Assert.Equal((false, ""), states.Next());
        }

        await tcp.ConnectAsync("127.0.0.1", port);
        using (var peer = await listener.AcceptTcpClientAsync())
        {
            Assert.Equal((true, ""), states.Next());
            peer.LingerState = new LingerOption(true, 0); // closing sends a reset
            peer.Close();
            // After the reset only the disconnected state is checked, not the status.
            Assert.False(states.Next().Connected);
        }

        // Writing after the link is gone raises a disconnect with an error status and counts no
        // sent bytes.
        tcp.Write(Encoding.ASCII.GetBytes("lost"));
        var failed = states.Next();
        Assert.False(failed.Connected);
        Assert.NotEmpty(failed.Status);
        Assert.Equal(0, tcp.TxBytes);
        listener.Stop();
    }

    [Fact]
    public async Task Connecting_to_a_closed_port_reports_the_error()
    {
        using var tcp = new TcpService(DispatcherQueue.GetForCurrentThread());
        var states = new Received<(bool Connected, string Status)>();
        tcp.ConnectionChanged += (connected, status) => states.Add((connected, status));

        await tcp.ConnectAsync("127.0.0.1", FreePort());

        var state = states.Next();
        Assert.False(state.Connected);
        Assert.NotEmpty(state.Status);
    }

    [Fact]
    public void Server_relays_to_its_clients_and_back()
    {
        var port = FreePort();
        using var server = new TcpServerService(DispatcherQueue.GetForCurrentThread());
        var counts = new Received<int>();
        var sink = new ByteSink();
        server.ClientCountChanged += counts.Add;
        server.ClientDataReceived += sink.Add;

        Assert.True(server.Start(port));
        Assert.Equal(0, counts.Next()); // Start first stops any earlier run
        using var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        Assert.Equal(1, counts.Next());

        // Only the first 4 of the 9 bytes are sent, so the client reads "from".
        server.Broadcast(Encoding.ASCII.GetBytes("from link"), 4);
        Assert.Equal("from", Encoding.ASCII.GetString(ReadExactly(client.GetStream(), 4)));
        client.GetStream().Write(Encoding.ASCII.GetBytes("to link"));
        Assert.Equal("to link", Encoding.ASCII.GetString(sink.WaitFor(7)));

        using var second = new TcpServerService(DispatcherQueue.GetForCurrentThread());
        // The first server holds the port, so Start on a second one returns false.
        Assert.False(second.Start(port));

        server.Stop();
        Assert.False(server.IsRunning);
        // After Stop the client's read returns 0, the end of the stream, because the server closed
        // the connection.
        Assert.Equal(0, client.GetStream().Read(new byte[1]));
    }
}
