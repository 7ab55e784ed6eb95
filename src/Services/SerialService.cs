/*
 * Wraps one serial port at a time, and Open replaces any earlier port. Bytes that arrive on a
 * thread-pool thread are read in one chunk and passed on through DataReceived on the dispatcher's
 * thread. ConnectionChanged is also raised through the dispatcher, so handlers of both events run
 * on the thread that owns the DispatcherQueue. Write and SendBreak do nothing unless a port is
 * open.
 */
using System.IO.Ports;
using System.Text;
using Microsoft.UI.Dispatching;
using TheCommunicator.Models;

namespace TheCommunicator.Services;

/// <summary>
/// Serial port service using System.IO.Ports.SerialPort (COM/UART).
/// </summary>
public sealed class SerialService : IDisposable
{
    private SerialPort? _port;
    private readonly DispatcherQueue _dispatcher;

    public event Action<byte[], int>? DataReceived;
    public event Action<bool, string>? ConnectionChanged; // (isConnected, status)

    public bool IsOpen => _port?.IsOpen == true;
    public long TxBytes { get; private set; }
    public long RxBytes { get; private set; }

    public SerialService(DispatcherQueue dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public void Open(string portName, int baudRate, int dataBits, Parity parity, StopBits stopBits, Handshake handshake)
    {
        try
        {
            _port?.Dispose();
            _port = new SerialPort(portName, baudRate, parity, dataBits, stopBits)
            {
                Handshake = handshake,
                ReadTimeout = 500,
                WriteTimeout = 500,
                ReadBufferSize = 4096,
            };
            // The handler is attached before Open so it is already in place when the first bytes
            // arrive.
            _port.DataReceived += OnDataReceived_BackgroundThread;
            _port.Open();
            // The counters restart only after a successful Open; a failed Open jumps to the catch
            // and leaves them as they were.
            TxBytes = 0;
            RxBytes = 0;
            _dispatcher.TryEnqueue(() => ConnectionChanged?.Invoke(true, string.Empty));
        }
        catch (Exception ex)
        {
            _dispatcher.TryEnqueue(() => ConnectionChanged?.Invoke(false, ex.Message));
        }
    }

    public void Close()
    {
        try
        {
            if (_port != null)
                _port.DataReceived -= OnDataReceived_BackgroundThread;
            _port?.Close();
            _port?.Dispose();
            _port = null;
        }
        catch (Exception) { /* best-effort close */ }
        // This is raised even when no port was open or closing threw, so listeners always end up
        // seeing a disconnected state.
        _dispatcher.TryEnqueue(() => ConnectionChanged?.Invoke(false, string.Empty));
    }

    public void Write(byte[] data)
    {
        if (_port?.IsOpen != true) return;
        // TxBytes grows only when Write returns without throwing; a write that times out after 500
        // ms is dropped and not counted.
        try { _port.Write(data, 0, data.Length); TxBytes += data.Length; } catch (Exception) { }
    }

    /// <summary>
    /// Encoding.ASCII turns any character above 0x7F into '?', so "é" goes out as a single 0x3F
    /// byte.
    /// </summary>
    public void Write(string text) => Write(Encoding.ASCII.GetBytes(text));

    /// <summary>Send BREAK signal (250ms).</summary>
    public void SendBreak()
    {
        if (_port?.IsOpen != true) return;
        try
        {
            _port.BreakState = true;
            // The calling thread is blocked for the full 250 ms while the line is held in break.
            Thread.Sleep(250);
            _port.BreakState = false;
        }
        catch (Exception) { }
    }

    /// <summary>Scan all available serial ports on the system.</summary>
    public static PortInfo[] ScanPorts()
    {
        return SerialPort.GetPortNames()
            .Select(p => new PortInfo(p, p))
            .ToArray();
    }

    /// <summary>Dispose the SerialPort instance.</summary>
    public void Dispose() => _port?.Dispose();

    // THREADING: This runs on a .NET ThreadPool thread (not UI thread)
    private void OnDataReceived_BackgroundThread(object? sender, SerialDataReceivedEventArgs e)
    {
        if (_port == null || !_port.IsOpen) return;
        try
        {
            int bytesAvailable = _port.BytesToRead;
            if (bytesAvailable <= 0) return;

            // Each event gets a fresh array, so every queued DataReceived call keeps its own
            // buffer and a later read cannot overwrite bytes a handler has not seen yet.
            var buffer = new byte[bytesAvailable];
            int read = _port.Read(buffer, 0, bytesAvailable);
            if (read > 0)
            {
                // RxBytes is updated here on the thread-pool thread, before the dispatcher
                // delivers the data.
                RxBytes += read;
                _dispatcher.TryEnqueue(() => DataReceived?.Invoke(buffer, read));
            }
        }
        catch (Exception) { /* best-effort read from serial port */ }
    }
}
