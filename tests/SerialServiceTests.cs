/*
 * Checks a serial service over a pty pair: what one end writes reaches the other, both ends count
 * the bytes, and an open, a close and a failed open each raise one connection event.
 */
using System.IO.Ports;
using System.Text;
using Microsoft.UI.Dispatching;
using TheCommunicator.Services;

namespace TheCommunicator.Tests;

public class SerialServiceTests
{
    private static void Open(SerialService serial, string port) =>
        serial.Open(port, 115200, 8, Parity.None, StopBits.One, Handshake.None);

    [Fact]
    public void Bytes_written_on_one_end_arrive_on_the_other_and_are_counted()
    {
        using var pair = new PtyPair();
        var dispatcher = DispatcherQueue.GetForCurrentThread();
        using var sender = new SerialService(dispatcher);
        using var receiver = new SerialService(dispatcher);
        var states = new Received<(bool, string)>();
        var sink = new ByteSink();
        sender.ConnectionChanged += (connected, status) => states.Add((connected, status));
        receiver.DataReceived += sink.Add;

        Open(sender, pair.A);
        Open(receiver, pair.B);
        // Only the sender's events are collected, so this is its open, with an empty status.
        Assert.Equal((true, ""), states.Next());

        sender.Write("hello\r");
        Assert.Equal("hello\r", Encoding.ASCII.GetString(sink.WaitFor(6)));
        // "hello\r" is six bytes, counted as sent on one end and as received on the other.
        Assert.Equal(6, sender.TxBytes);
        Assert.Equal(6, receiver.RxBytes);

        sender.Close();
        Assert.Equal((false, ""), states.Next());
    }

    [Fact]
    public void Opening_a_missing_port_reports_the_error()
    {
        using var serial = new SerialService(DispatcherQueue.GetForCurrentThread());
        var states = new Received<(bool Connected, string Status)>();
        serial.ConnectionChanged += (connected, status) => states.Add((connected, status));

        // A missing device raises no exception here; the failure arrives as a disconnected event
        // with a status text, and the port stays closed.
        Open(serial, "/dev/no-such-port");

        var state = states.Next();
        Assert.False(state.Connected);
        Assert.NotEmpty(state.Status);
        Assert.False(serial.IsOpen);
    }
}
