/*
 * Runs real file transfers between two serial services joined by a pty pair, each wired to its own
 * transfer service. Every byte a service receives is offered to its transfer first and reaches a
 * terminal sink only when the transfer does not take it. The tests cover a ZMODEM receive
 * cancelled while waiting and then a full send, an XMODEM receive into a named file, and a YMODEM
 * receive into a missing folder. In the two-ended tests the sender starts first and gets half a
 * second before the receiver starts.
 */
using System.IO.Ports;
using Microsoft.UI.Dispatching;
using TheCommunicator.Models;
using TheCommunicator.Services;

namespace TheCommunicator.Tests;

public sealed class FileTransferTests : IDisposable
{
    /// <summary>One end of the link, joined to its transfer the way MainWindow joins them.</summary>
    private sealed class End : IDisposable
    {
        public readonly SerialService Serial = new(DispatcherQueue.GetForCurrentThread());
        public readonly FileTransferService Transfer = new();
        public readonly ByteSink Terminal = new();

        public End(string port)
        {
            Serial.DataReceived += (data, length) =>
            {
                // Bytes the transfer refuses reach the terminal sink, which is how a test sees
                // that the link is handed back after a cancel.
                if (!Transfer.TryWriteInput(data, length)) Terminal.Add(data, length);
            };
            Serial.Open(port, 115200, 8, Parity.None, StopBits.One, Handshake.None);
        }

        public Task<TransferResult> Run(TransferDirection direction, TransferProtocol protocol, string path,
            CancellationToken ct = default) =>
            Transfer.ExecuteAsync(direction, protocol, path, Serial.Write, ct);

        public void Dispose() => Serial.Dispose();
    }

    private readonly PtyPair _pair = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("transfer-").FullName;
    private readonly End _sender;
    private readonly End _receiver;

    public FileTransferTests()
    {
        _sender = new End(_pair.A);
        _receiver = new End(_pair.B);
    }

    /// <summary>
    /// The serial ends are closed before socat is killed, and then the temporary folder is deleted
    /// with every source and received file in it.
    /// </summary>
    public void Dispose()
    {
        _sender.Dispose();
        _receiver.Dispose();
        _pair.Dispose();
        Directory.Delete(_dir, true);
    }

    private string SourceFile(int length)
    {
        var bytes = new byte[length];
        // Seeding with the length makes the content repeatable for a given size; every call writes
        // the same source.bin, overwriting the last one.
        new Random(length).NextBytes(bytes);
        var path = Path.Combine(_dir, "source.bin");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task Zmodem_sends_a_file_over_the_link_after_a_cancelled_wait()
    {
        var into = Directory.CreateDirectory(Path.Combine(_dir, "into")).FullName;
        using var cts = new CancellationTokenSource();
        var waiting = _receiver.Run(TransferDirection.Receive, TransferProtocol.ZMODEM, into, cts.Token);
        await Task.Delay(500);
        // The wait ends through Cancel on the service, not through the token, and the result must
        // be a failure with the cancel message.
        _receiver.Transfer.Cancel();
        var cancelled = await waiting;
        Assert.False(cancelled.Success);
        Assert.Equal("Transfer was cancelled.", cancelled.ErrorMessage);
        _sender.Serial.Write("after");
        Assert.Equal("after"u8.ToArray(), _receiver.Terminal.WaitFor(5)); // the terminal has the link again

        var source = SourceFile(30000);
        var send = _sender.Run(TransferDirection.Send, TransferProtocol.ZMODEM, source);
        await Task.Delay(500);
        var received = await _receiver.Run(TransferDirection.Receive, TransferProtocol.ZMODEM, into);
        var sent = await send;

        Assert.True(sent.Success, sent.ErrorMessage + sent.StderrOutput);
        Assert.True(received.Success, received.ErrorMessage + received.StderrOutput);
        Assert.Equal(30000, sent.BytesTransferred);
        // When receiving into a folder, the file keeps the sender's name.
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(into, "source.bin")));
    }

    [Fact]
    public async Task Xmodem_receives_into_the_chosen_file()
    {
        var source = SourceFile(1000);
        var target = Path.Combine(_dir, "chosen.bin");
        var send = _sender.Run(TransferDirection.Send, TransferProtocol.XMODEM, source);
        await Task.Delay(500);
        var received = await _receiver.Run(TransferDirection.Receive, TransferProtocol.XMODEM, target);

        Assert.True(received.Success, received.ErrorMessage + received.StderrOutput);
        Assert.True((await send).Success);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(target)[..1000]);
        // 1000 bytes need eight 128-byte blocks, so the file holds 1024 bytes and only its first
        // 1000 are compared.
        Assert.Equal(1024, new FileInfo(target).Length); // padded to 128-byte blocks
    }

    [Fact]
    public async Task Receiving_into_a_missing_folder_fails_with_a_message()
    {
        var result = await _receiver.Run(TransferDirection.Receive, TransferProtocol.YMODEM,
            Path.Combine(_dir, "missing"));

        Assert.False(result.Success);
        Assert.NotEmpty(result.ErrorMessage);
    }
}
