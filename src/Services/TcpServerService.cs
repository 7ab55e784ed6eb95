/*
 * Runs a TCP listener on all local addresses that accepts clients in a background loop, gives each
 * client its own read loop, and writes outgoing bytes to every connected client at once. The
 * client list is shared by the accept loop, the read loops, Broadcast and Stop, so every access to
 * it goes through _clientsLock. Events are queued onto the dispatcher instead of being raised on
 * socket threads. Start calls Stop first, so restarting drops existing clients before listening
 * again.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.UI.Dispatching;

namespace TheCommunicator.Services;

/// <summary>
/// TCP server that accepts multiple client connections.
/// Can broadcast data to all connected clients.
/// </summary>
public sealed class TcpServerService : IDisposable
{
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Clients leave this list through their read loop's finally block, through Broadcast when a
    /// write fails, or all at once in Stop.
    /// </summary>
    private readonly List<TcpClient> _clients = new();
    private readonly object _clientsLock = new();
    private readonly DispatcherQueue _dispatcher;

    public event Action<byte[], int>? ClientDataReceived;
    public event Action<int>? ClientCountChanged;

    public bool IsRunning => _listener is not null;
    public int ClientCount
    {
        get { lock (_clientsLock) return _clients.Count; }
    }

    public TcpServerService(DispatcherQueue dispatcher) => _dispatcher = dispatcher;

    public bool Start(int port)
    {
        Stop();

        _cts = new CancellationTokenSource();
        try
        {
            _listener = new TcpListener(IPAddress.Any, port);
            // The argument is the backlog: up to 8 pending connections can wait to be accepted.
            _listener.Start(8);
        }
        catch
        {
            // If binding or starting fails, the listener and token source are torn down so
            // IsRunning stays false and the caller gets false.
            _listener?.Stop();
            _listener = null;
            _cts.Cancel();
            _cts.Dispose();
            _cts = null;
            return false;
        }

        // The accept loop runs unawaited and ends when the token is cancelled or Stop clears the
        // listener.
        _ = AcceptLoopAsync(_cts.Token);
        return true;
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;

        lock (_clientsLock)
        {
            foreach (var client in _clients)
            {
                try { client.Close(); client.Dispose(); } catch { }
            }
            _clients.Clear();
        }

        _listener?.Stop();
        _listener = null;
        // Zero is reported even if no clients were connected, because Stop also runs at the start
        // of every Start.
        _dispatcher.TryEnqueue(() => ClientCountChanged?.Invoke(0));
    }

    /// <summary>Broadcast data to all connected clients.</summary>
    public void Broadcast(byte[] data, int length)
    {
        // Failed clients are collected and removed after the loop, since removing from _clients
        // while enumerating it would throw.
        List<TcpClient> dead = new();
        lock (_clientsLock)
        {
            foreach (var client in _clients)
            {
                try
                {
                    var stream = client.GetStream();
                    stream.Write(data, 0, length);
                }
                catch { dead.Add(client); }
            }
            foreach (var c in dead)
            {
                _clients.Remove(c);
                try { c.Close(); c.Dispose(); } catch { }
            }
        }
        if (dead.Count > 0)
        {
            int count;
            lock (_clientsLock) count = _clients.Count;
            // The count is captured in a local, so the queued callback reports the value read here
            // rather than whatever the list holds when it runs.
            _dispatcher.TryEnqueue(() => ClientCountChanged?.Invoke(count));
        }
    }

    public void Dispose()
    {
        Stop();
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener is not null)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(ct);
                // NoDelay turns off Nagle's algorithm so small writes are sent immediately instead
                // of being batched.
                client.NoDelay = true;

                int count;
                lock (_clientsLock)
                {
                    _clients.Add(client);
                    count = _clients.Count;
                }
                _dispatcher.TryEnqueue(() => ClientCountChanged?.Invoke(count));

                // Start reading from this client
                _ = ClientReadLoopAsync(client, ct).ContinueWith(_ => { }, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (OperationCanceledException) { break; }
            catch { continue; }
        }
    }

    private async Task ClientReadLoopAsync(TcpClient client, CancellationToken ct)
    {
        var buffer = new byte[4096];
        try
        {
            var stream = client.GetStream();
            while (!ct.IsCancellationRequested && client.Connected)
            {
                var read = await stream.ReadAsync(buffer, ct);
                if (read <= 0) break;
                // Each read is copied into its own array because the buffer is reused by the next
                // ReadAsync while the queued callback may still be pending.
                var data = buffer[..read];
                _dispatcher.TryEnqueue(() => ClientDataReceived?.Invoke(data, data.Length));
            }
        }
        catch { }
        finally
        {
            int count;
            lock (_clientsLock)
            {
                // This runs on end of stream, error or cancellation; if Broadcast or Stop already
                // removed the client, Remove finds nothing and the count stays correct.
                _clients.Remove(client);
                count = _clients.Count;
            }
            try { client.Close(); client.Dispose(); } catch { }
            _dispatcher.TryEnqueue(() => ClientCountChanged?.Invoke(count));
        }
    }
}
