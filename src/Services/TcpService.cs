using System.Net.Sockets;
using Microsoft.UI.Dispatching;

namespace TheCommunicator.Services;

/// <summary>
/// Manages a TCP client connection. Provides async read/write and events.
/// </summary>
public sealed class TcpService : IDisposable
{
    private TcpClient? _client;
    private NetworkStream? _stream;
    private CancellationTokenSource? _readCts;
    private readonly DispatcherQueue _dispatcher;

    /// <summary>Fires on the UI thread when data is received.</summary>
    public event Action<byte[], int>? DataReceived;

    /// <summary>Fires on the UI thread when connection state changes.</summary>
    public event Action<bool, string>? ConnectionChanged; // bool = isOpen, string = error message

    /// <summary>
    /// Connected reflects the last socket operation, so this can stay true for a while after the
    /// peer drops.
    /// </summary>
    public bool IsOpen => _client?.Connected ?? false;
    public long TxBytes { get; private set; }
    public long RxBytes { get; private set; }

    public TcpService(DispatcherQueue dispatcher) => _dispatcher = dispatcher;

    /// <summary>Connect to a TCP server.</summary>
    public async Task ConnectAsync(string host, int port)
    {
        try
        {
            // Reconnecting cancels the old read loop before its client is dropped, so the loop
            // does not report the drop as an error.
            _readCts?.Cancel();
            _readCts?.Dispose();
            _readCts = null;
            _client?.Dispose();
            _client = new TcpClient();
            await _client.ConnectAsync(host, port);
            _stream = _client.GetStream();
            // Counters restart at zero for each new connection.
            TxBytes = 0;
            RxBytes = 0;

            _dispatcher.TryEnqueue(() => ConnectionChanged?.Invoke(true, string.Empty));

            // The read loop starts only after ConnectionChanged(true) is queued, so the UI sees
            // the open state before any data.
            _readCts = new CancellationTokenSource();
            _ = ReadLoopAsync(_readCts.Token);
        }
        catch (Exception ex)
        {
            _dispatcher.TryEnqueue(() => ConnectionChanged?.Invoke(false, ex.Message));
        }
    }

    public void Close()
    {
        _readCts?.Cancel();
        _readCts?.Dispose();
        _readCts = null;
        _stream?.Close();
        _client?.Close();
        _client?.Dispose();
        _client = null;
        _stream = null;
        _dispatcher.TryEnqueue(() => ConnectionChanged?.Invoke(false, string.Empty));
    }

    /// <summary>Write data to the TCP stream.</summary>
    public void Write(byte[] data)
    {
        if (_stream is null) return;
        try
        {
            _stream.Write(data, 0, data.Length);
            // Counts only after Write returns, so a failed write leaves TxBytes unchanged.
            TxBytes += data.Length;
        }
        catch (Exception ex)
        {
            _dispatcher.TryEnqueue(() => ConnectionChanged?.Invoke(false, ex.Message));
        }
    }

    public void Dispose()
    {
        _readCts?.Cancel();
        _readCts?.Dispose();
        _stream?.Dispose();
        _client?.Dispose();
    }

    private async Task ReadLoopAsync(CancellationToken ct)
    {
        var buffer = new byte[4096];
        try
        {
            while (!ct.IsCancellationRequested && _stream is not null)
            {
                var read = await _stream.ReadAsync(buffer, ct);
                // Zero bytes means the peer closed the connection.
                if (read <= 0) break;
                RxBytes += read;
                // Copy, because buffer is reused by the next read.
                var data = buffer[..read];
                _dispatcher.TryEnqueue(() => DataReceived?.Invoke(data, data.Length));
            }
            // Close and a reconnect cancel the loop and report for themselves.
            if (!ct.IsCancellationRequested)
                _dispatcher.TryEnqueue(() => ConnectionChanged?.Invoke(false, string.Empty));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (!ct.IsCancellationRequested)
                _dispatcher.TryEnqueue(() => ConnectionChanged?.Invoke(false, ex.Message));
        }
    }
}
