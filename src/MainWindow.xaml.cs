/*
 * Runs the main terminal window. It opens a serial or TCP link through the service objects and
 * shows incoming bytes as text or as a hex dump, with optional per-line timestamps. It also turns
 * typed ASCII, hex or decimal input into bytes for the active link. Each incoming chunk passes
 * through OnDataReceived, which hands it to a running file transfer if there is one; otherwise it
 * relays the chunk to the TCP server's clients, appends it to the terminal and writes it to an
 * optional capture file. OnConnectionChanged receives link state and starts or stops the two
 * timers behind the elapsed-time label and the RX/TX speed graphs. Most user choices go straight
 * into the shared Settings object, so each takes effect the next time a connect, send, display or
 * transfer reads it.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using TheCommunicator.Models;
using TheCommunicator.Services;

namespace TheCommunicator;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Settings is the one shared store: handlers write user choices into it, and the connect,
    /// send, display and transfer code read from it at the moment they run.
    /// </summary>
    private readonly Settings _settings = new();
    /// <summary>
    /// SpeedTimer_Tick feeds this monitor with the link's byte counters, and DoTransferAsync adds a
    /// backfill after each transfer; UpdateSpeedGraphs reads its samples.
    /// </summary>
    private readonly SpeedMonitor _speedMonitor = new();
    /// <summary>
    /// While a transfer is active it claims incoming link bytes through TryWriteInput, so
    /// OnDataReceived shows nothing during that time.
    /// </summary>
    private readonly FileTransferService _fileTransfer = new();
    /// <summary>
    /// Every piece of text appended to the terminal also goes here, and only Clear_Click empties
    /// it; the terminal itself is rebuilt from the RichEditBox document, not from this buffer.
    /// </summary>
    private readonly StringBuilder _terminalBuffer = new();
    /// <summary>
    /// Holds one entry per timestamped line, with brackets stripped; UpdateTimestampColumn binds it
    /// to the side list, and it is cleared along with the terminal.
    /// </summary>
    private readonly List<string> _timestampLines = new();
    private SerialService? _serial;
    private TcpService? _tcp;
    private TcpServerService? _tcpServer;

    /// <summary>
    /// Both timers run only between a connect event and a disconnect event; OnConnectionChanged
    /// starts and stops them.
    /// </summary>
    private DispatcherTimer? _statusTimer;
    private DispatcherTimer? _speedTimer;
    private DateTime _connectTime;
    /// <summary>
    /// Baseline for Delta timestamps. It moves forward after each displayed chunk, on connect, and
    /// when Delta mode is chosen.
    /// </summary>
    private DateTime _lastDataTime = DateTime.Now;
    private bool _connected;
    private StreamWriter? _captureWriter;
    private bool _capturing;
    private string _capturePath = string.Empty;
    /// <summary>
    /// True when the next displayed character begins a new line and so needs a timestamp. It
    /// persists between chunks, so a line split across two reads gets only one stamp.
    /// </summary>
    private bool _atLineStart = true;

    // Speed graph
    private double[] _rxSamples = [];
    /// <summary>
    /// The sample arrays and their scales are kept from the last UpdateSpeedGraphs so the
    /// SizeChanged handlers can redraw without resampling; 100 is the starting scale.
    /// </summary>
    private double[] _txSamples = [];
    private double _rxMax = 100;
    private double _txMax = 100;

    public MainWindow()
    {
        InitializeComponent();

        // Window title and custom title bar
        Title = "TheCommunicator";
        // Content extends into the title bar, and AppTitleBar becomes the drag region for it.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);

        AppWindow.Resize(new Windows.Graphics.SizeInt32(1000, 600));
        AppWindow.SetIcon("Assets/TheCommunicator.ico");

        // Initialize services with UI dispatcher
        var dispatcher = DispatcherQueue.GetForCurrentThread();
        // The services get the UI thread's dispatcher queue; the handlers hooked up below update
        // controls directly.
        _serial = new SerialService(dispatcher);
        _tcp = new TcpService(dispatcher);
        _tcpServer = new TcpServerService(dispatcher);

        // Serial and TCP share the same two handlers, so the handlers can tell the links apart
        // only through _settings.ConnectionType.
        _serial.DataReceived += OnDataReceived;
        _serial.ConnectionChanged += OnConnectionChanged;
        _tcp.DataReceived += OnDataReceived;
        _tcp.ConnectionChanged += OnConnectionChanged;
        _tcpServer.ClientDataReceived += OnServerClientData;
        _tcpServer.ClientCountChanged += OnServerClientCountChanged;

        // Set initial UI state from settings
        EchoToggle.IsChecked = _settings.LocalEcho;
        HexToggle.IsChecked = _settings.HexDisplay;
        // These casts assume each enum's numeric values match the order of the items in its combo
        // box; the *_Changed handlers rely on the same order when they cast SelectedIndex back.
        ConnTypeCombo.SelectedIndex = (byte)_settings.ConnectionType;
        GraphToggle.IsChecked = _settings.SpeedPanelVisible;
        PeriodCombo.SelectedIndex = (byte)_settings.SpeedPanelPeriod;
        TerminalBox.FontSize = _settings.FontSize;
        FormatCombo.SelectedIndex = (byte)_settings.InputFormat;
        TcpHostBox.Text = _settings.TcpHost;
        TcpPortBox.Value = _settings.TcpPort;
        DelayBox.Value = _settings.IntercharDelay;
        if (_settings.SpeedPanelVisible) ShowSpeedPanel(true);

        // Timers
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _statusTimer.Tick += StatusTimer_Tick;

        // The speed timer ticks at the monitor's own sample interval, the same constant
        // DoTransferAsync uses to size its backfill, so one tick equals one graph sample.
        _speedTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SpeedMonitor.SampleIntervalMs) };
        _speedTimer.Tick += SpeedTimer_Tick;

        // Initial Connect button state
        ConnectBtn.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x2E, 0xC2, 0x7E));
        ConnectBtn.Foreground = new SolidColorBrush(Colors.White);

        // The control-character flyout and the shortcuts are built once here; RefreshPorts fills
        // the port list and selects the saved port.
        BuildControlCharFlyout();
        SetupKeyboardShortcuts();
        RefreshPorts();

        // Cleanup on window closed
        this.Closed += MainWindow_Closed;
    }

    /// <summary>
    /// Tears down in a set order. Handlers come off first, so events raised while the services stop
    /// no longer reach this window; then the timers stop, the capture file closes, and last the
    /// server and both links are disposed.
    /// </summary>
    private void MainWindow_Closed(object sender, WindowEventArgs args)
    {
        // Unsubscribe service handlers
        if (_serial != null)
        {
            _serial.DataReceived -= OnDataReceived;
            _serial.ConnectionChanged -= OnConnectionChanged;
        }
        if (_tcp != null)
        {
            _tcp.DataReceived -= OnDataReceived;
            _tcp.ConnectionChanged -= OnConnectionChanged;
        }
        if (_tcpServer != null)
        {
            _tcpServer.ClientDataReceived -= OnServerClientData;
            _tcpServer.ClientCountChanged -= OnServerClientCountChanged;
        }

        // Stop timers
        if (_statusTimer is not null)
        {
            _statusTimer.Tick -= StatusTimer_Tick;
            _statusTimer.Stop();
        }
        if (_speedTimer is not null)
        {
            _speedTimer.Tick -= SpeedTimer_Tick;
            _speedTimer.Stop();
        }

        // Close capture file
        if (_capturing)
        {
            // Closing a StreamWriter flushes pending text before the file is released.
            _captureWriter?.Close();
            _captureWriter?.Dispose();
            _captureWriter = null;
            _capturing = false;
        }

        _tcpServer?.Dispose();
        _serial?.Dispose();
        _tcp?.Dispose();
    }

    /// <summary>
    /// Registers window-wide shortcuts on RootGrid. Each one calls the matching click handler with
    /// a null sender and null event arguments, which works because none of those handlers read
    /// either argument. Ctrl+L clears the terminal, while Ctrl+Shift+L toggles capture.
    /// </summary>
    private void SetupKeyboardShortcuts()
    {
        var clearAccel = new KeyboardAccelerator
        {
            Key = Windows.System.VirtualKey.L,
            Modifiers = Windows.System.VirtualKeyModifiers.Control
        };
        clearAccel.Invoked += (_, _) => Clear_Click(null!, null!);
        RootGrid.KeyboardAccelerators.Add(clearAccel);

        var sendFileAccel = new KeyboardAccelerator
        {
            Key = Windows.System.VirtualKey.S,
            Modifiers = Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift
        };
        sendFileAccel.Invoked += (_, _) => SendFile_Click(null!, null!);
        RootGrid.KeyboardAccelerators.Add(sendFileAccel);

        var receiveFileAccel = new KeyboardAccelerator
        {
            Key = Windows.System.VirtualKey.R,
            Modifiers = Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift
        };
        receiveFileAccel.Invoked += (_, _) => ReceiveFile_Click(null!, null!);
        RootGrid.KeyboardAccelerators.Add(receiveFileAccel);

        var copyAccel = new KeyboardAccelerator
        {
            Key = Windows.System.VirtualKey.C,
            Modifiers = Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift
        };
        copyAccel.Invoked += (_, _) => ContextCopy_Click(null!, null!);
        RootGrid.KeyboardAccelerators.Add(copyAccel);

        var pasteAccel = new KeyboardAccelerator
        {
            Key = Windows.System.VirtualKey.V,
            Modifiers = Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift
        };
        pasteAccel.Invoked += (_, _) => ContextPaste_Click(null!, null!);
        RootGrid.KeyboardAccelerators.Add(pasteAccel);

        var selectAllAccel = new KeyboardAccelerator
        {
            Key = Windows.System.VirtualKey.A,
            Modifiers = Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift
        };
        selectAllAccel.Invoked += (_, _) => ContextSelectAll_Click(null!, null!);
        RootGrid.KeyboardAccelerators.Add(selectAllAccel);

        // VirtualKey.Add and Subtract are the numeric keypad plus and minus keys, so font sizing
        // needs Ctrl+Shift with the keypad.
        var fontIncreaseAccel = new KeyboardAccelerator
        {
            Key = Windows.System.VirtualKey.Add,
            Modifiers = Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift
        };
        fontIncreaseAccel.Invoked += (_, _) => FontSizeIncrease_Click(null!, null!);
        RootGrid.KeyboardAccelerators.Add(fontIncreaseAccel);

        var fontDecreaseAccel = new KeyboardAccelerator
        {
            Key = Windows.System.VirtualKey.Subtract,
            Modifiers = Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift
        };
        fontDecreaseAccel.Invoked += (_, _) => FontSizeDecrease_Click(null!, null!);
        RootGrid.KeyboardAccelerators.Add(fontDecreaseAccel);

        var captureAccel = new KeyboardAccelerator
        {
            Key = Windows.System.VirtualKey.L,
            Modifiers = Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift
        };
        captureAccel.Invoked += (_, _) => CaptureToFile_Click(null!, null!);
        RootGrid.KeyboardAccelerators.Add(captureAccel);
    }

    // ========================================================================
    // Connect / Disconnect
    // ========================================================================

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // The button toggles. While connected it disconnects; otherwise it only starts opening the
        // link, and the outcome arrives later through OnConnectionChanged, which sets _connected.
        if (_connected)
        {
            Disconnect();
            return;
        }

        if (_settings.ConnectionType == ConnectionType.Serial)
        {
            // The selected item is normally a ComboBoxItem built by RefreshPorts; the second form
            // covers any other item type. With no port selected, nothing happens.
            var portName = (PortCombo.SelectedItem as ComboBoxItem)?.Content?.ToString()
                        ?? PortCombo.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(portName)) return;
            // The chosen port is saved so RefreshPorts can reselect it next time; the other serial
            // options are taken from settings as they stand now.
            _settings.Port = portName;

            _serial?.Open(portName, _settings.BaudRate, _settings.DataBits,
                          _settings.Parity, _settings.StopBitsValue, _settings.FlowControl);
        }
        else
        {
            var host = TcpHostBox.Text;
            // A NumberBox reports NaN when empty, so an empty box, or any value outside 1–65535,
            // is refused with a terminal message before host and port are saved; the host text is
            // passed on as typed.
            if (double.IsNaN(TcpPortBox.Value) || TcpPortBox.Value < 1 || TcpPortBox.Value > 65535)
            {
                AppendTerminalText("\r\n--- Invalid port number ---\r\n");
                return;
            }
            var port = (int)TcpPortBox.Value;
            _settings.TcpHost = host;
            _settings.TcpPort = port;
            if (_tcp != null)
                await _tcp.ConnectAsync(host, port);
        }
    }

    /// <summary>
    /// Disconnect closes the open link, whichever type is selected now, then always stops the relay
    /// server.
    /// </summary>
    private void Disconnect()
    {
        // The link to close is chosen by whether the serial port is open, not by the selected
        // type: an open serial port is closed, otherwise the TCP link is closed.
        if (_serial?.IsOpen == true)
            _serial.Close();
        else
            _tcp?.Close();

        // The relay server is stopped here as well, but the saved ServerEnabled flag stays set.
        _tcpServer?.Stop();
    }

    // ========================================================================
    // Connection state
    // ========================================================================

    private void OnConnectionChanged(bool connected, string? error)
    {
        // Handles both outcomes of a link. On connect it sets up timers, labels, the button and
        // the relay server; on disconnect, with or without an error text, it undoes them.
        _connected = connected;
        ConnectBtn.Content = connected ? "Disconnect" : "Connect";

        if (connected)
        {
            StateLabel.Text = "Connected";
            StateLabel.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x2E, 0xC2, 0x7E));
            // _connectTime feeds the elapsed-time label. Resetting _lastDataTime makes the first
            // Delta stamp count from the connect, and resetting _atLineStart makes the first
            // received character start a stamped line.
            _connectTime = DateTime.Now;
            _lastDataTime = DateTime.Now;
            _atLineStart = true;
            _statusTimer?.Start();
            _speedTimer?.Start();
            // The monitor is reset so samples from an earlier session don't appear in the new
            // graph.
            _speedMonitor.Reset();

            // The port label reads the host and port boxes as they are now, not the values saved
            // at Connect.
            var portLabel = _settings.ConnectionType == ConnectionType.TCP
                ? $"{TcpHostBox.Text}:{(int)TcpPortBox.Value}"
                : (PortCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";

            PortLabel.Text = portLabel;
            ConfigLabel.Text = _settings.ConnectionType == ConnectionType.Serial
                ? FormatSerialConfigSummary()
                : "TCP";

            // Connected: red background + white text
            ConnectBtn.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xC0, 0x1C, 0x28));
            ConnectBtn.Foreground = new SolidColorBrush(Colors.White);
            ToolTipService.SetToolTip(ConnectBtn, "Disconnect");

            if (_settings.ConnectionType == ConnectionType.Serial)
                AppendTerminalText($"\r\n--- Connected to {portLabel} at {FormatSerialConfigSummary()} ---\r\n");
            else
                AppendTerminalText($"\r\n--- Connected to {TcpHostBox.Text}:{(int)TcpPortBox.Value} ---\r\n");

            SendFileMenuItem.IsEnabled = true;
            ReceiveFileMenuItem.IsEnabled = true;

            // Auto-start server if it was enabled before
            ServerToggle.IsEnabled = true;
            // ServerEnabled persists across sessions, so the relay server restarts on every
            // connect while it is set. A failed start only prints a message and leaves the flag
            // set and the toggle unchecked.
            if (_settings.ServerEnabled && _tcpServer?.Start(_settings.ServerPort) == true)
            {
                ServerToggle.IsChecked = true;
                ServerLabel.Text = $"Server :{_settings.ServerPort}";
            }
            else if (_settings.ServerEnabled)
            {
                AppendTerminalText($"\r\n--- TCP server failed to start on port {_settings.ServerPort} ---\r\n");
            }
        }
        else
        {
            // An error text replaces the plain Disconnected label and is also printed into the
            // terminal below.
            StateLabel.Text = string.IsNullOrEmpty(error) ? "Disconnected" : $"Error: {error}";
            StateLabel.Foreground = (SolidColorBrush)Application.Current.Resources["TextFillColorSecondaryBrush"];
            _statusTimer?.Stop();
            _speedTimer?.Stop();

            PortLabel.Text = "";
            ConfigLabel.Text = "";
            TimeLabel.Text = "";

            // Reset to green Connect button
            ConnectBtn.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x2E, 0xC2, 0x7E));
            ConnectBtn.Foreground = new SolidColorBrush(Colors.White);
            ToolTipService.SetToolTip(ConnectBtn, "Connect");

            if (!string.IsNullOrEmpty(error))
                AppendTerminalText($"\r\n--- {error} ---\r\n");
            else
                AppendTerminalText($"\r\n--- Disconnected ---\r\n");

            SendFileMenuItem.IsEnabled = false;
            ReceiveFileMenuItem.IsEnabled = false;

            // Server off when disconnected — stop server and reset state
            ServerToggle.IsEnabled = false;
            ServerToggle.IsChecked = false;
            ServerLabel.Text = "";
            if (_tcpServer?.IsRunning == true)
                _tcpServer.Stop();
        }
    }

    // ========================================================================
    // Data handling
    // ========================================================================

    private void OnDataReceived(byte[] data, int length)
    {
        // While a file transfer runs, the link's bytes go to the transfer tool instead.
        if (_fileTransfer.TryWriteInput(data, length))
        {
            // Counters still update during a transfer, since the link's byte counts keep rising.
            UpdateCounters();
            return;
        }

        // Broadcast to TCP server clients if running
        _tcpServer?.Broadcast(data, length);

        // The raw bytes have already gone to the server clients unchanged; only the terminal copy
        // is formatted. Hex mode produces a dump from FormatHex; otherwise the bytes decode as
        // ASCII, where .NET substitutes '?' for each byte above 127.
        string displayText;
        if (_settings.HexDisplay)
            displayText = FormatHex(data, length);
        else
            displayText = Encoding.ASCII.GetString(data, 0, length);

        // Timestamps go into the terminal copy only. In hex mode every dump row ends in a line
        // break, so each row gets its own stamp. The capture file below gets displayText without
        // stamps.
        if (_settings.TimestampMode != TimestampMode.None)
            AppendWithTimestamps(displayText);
        else
            AppendTerminalText(displayText);

        // Flushing after every chunk keeps the file current on disk even if the app stops without
        // closing it.
        if (_capturing && _captureWriter != null)
        {
            _captureWriter.Write(displayText);
            _captureWriter.Flush();
        }

        // _lastDataTime moves only after the chunk is shown, so Delta stamps in this chunk measure
        // from the previous chunk's arrival.
        _lastDataTime = DateTime.Now;
        UpdateCounters();
    }

    /// <summary>
    /// Relays bytes typed by a server client onto the link of the selected connection type. The
    /// range slice copies exactly length bytes into a new array, so a longer buffer never sends
    /// stale bytes. With local echo on, the bytes also appear in the terminal, decoded as ASCII.
    /// </summary>
    private void OnServerClientData(byte[] data, int length)
    {
        // Forward received data to output (loop back to serial/TCP)
        if (_settings.ConnectionType == ConnectionType.Serial)
            _serial?.Write(data[..length]);
        else
            _tcp?.Write(data[..length]);

        if (_settings.LocalEcho)
        {
            var text = Encoding.ASCII.GetString(data, 0, length);
            AppendTerminalText(text);
        }
    }

    private void OnServerClientCountChanged(int count)
    {
        // Has three states: with clients connected it shows the count, a running server with none
        // shows "Server", and a stopped server clears the label. The "Server :port" text set at
        // start stays until the first count change.
        ServerLabel.Text = count > 0 ? $"Server ({count} clients)" : _tcpServer?.IsRunning == true ? "Server" : "";
    }

    /// <summary>
    /// Appends to the terminal by reading the whole document and writing it back with SetText, so
    /// each call costs time in proportion to the text already shown. The one closing paragraph mark
    /// that GetText returns is dropped before the new text is joined on. Without that, line breaks
    /// would pile up at the end on every call; the text's own line breaks stay.
    /// </summary>
    private void AppendTerminalText(string text)
    {
        _terminalBuffer.Append(text);
        // Native RichEditBox — SetText replaces the whole contents.
        TerminalBox.Document.GetText(TextGetOptions.None, out var current);
        // Example: if the document holds "abc\r" and text is "d\r\n", the new contents are
        // "abcd\r\n".
        TerminalBox.Document.SetText(TextSetOptions.None,
            (current.EndsWith('\r') ? current[..^1] : current) + text);
        // Scroll to end
        var sv = FindScrollViewer(TerminalBox);
        // The inner ScrollViewer is looked up on every call; if none is found, the text is still
        // set but no scrolling happens. The final true argument jumps to the end without
        // animation.
        sv?.ChangeView(null, sv.ScrollableHeight, null, true);
    }

    private void AppendWithTimestamps(string text)
    {
        // Walks the text one character at a time and inserts a stamp before the first character of
        // each line. Only '\n' ends a line; a lone '\r' does not. Example in Simple mode, with
        // _atLineStart true: "ab\ncd" becomes "[12:00:01] ab\n[12:00:01] cd" and adds two list
        // entries. Since that text doesn't end in '\n', the next chunk continues the "cd" line
        // without a stamp.
        var sb = new StringBuilder();
        foreach (var ch in text)
        {
            if (_atLineStart)
            {
                var ts = FormatTimestamp();
                sb.Append(ts);
                // The list entry drops the brackets and the trailing space, so "[+0.250s] "
                // becomes "+0.250s".
                _timestampLines.Add(ts.Trim(' ', '[', ']'));
                _atLineStart = false;
            }
            sb.Append(ch);
            if (ch == '\n') _atLineStart = true;
        }
        AppendTerminalText(sb.ToString());
        // The side column is rebound after every chunk, so the list grows in step with the
        // terminal lines.
        UpdateTimestampColumn();
    }

    private string FormatTimestamp()
    {
        // Delta gives the seconds since _lastDataTime with three decimals and a plus sign: 1.25 s
        // later gives "[+1.250s] ". The invariant culture keeps a dot as the decimal separator.
        // None returns an empty string.
        return _settings.TimestampMode switch
        {
            TimestampMode.Simple => $"[{DateTime.Now:HH:mm:ss}] ",
            TimestampMode.Extended => $"[{DateTime.Now:HH:mm:ss.fff}] ",
            TimestampMode.Delta => $"[+{(DateTime.Now - _lastDataTime).TotalSeconds.ToString("F3", CultureInfo.InvariantCulture)}s] ",
            _ => string.Empty
        };
    }

    private void UpdateTimestampColumn()
    {
        // None collapses the column to zero width; any other mode shows it 120 wide.
        if (_settings.TimestampMode == TimestampMode.None)
        {
            TimestampColumnDef.Width = new GridLength(0);
            return;
        }
        TimestampColumnDef.Width = new GridLength(120);
        // Setting ItemsSource to null first forces the list to re-read _timestampLines, since a
        // List<T> raises no change notifications and reassigning the same instance would not be
        // seen as a change.
        TimestampList.ItemsSource = null;
        TimestampList.ItemsSource = _timestampLines;
    }

    // ========================================================================
    // Send
    // ========================================================================

    private void Send_Click(object sender, RoutedEventArgs e) => SendCurrentInput();

    private void SendBox_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Enter sends and is marked handled so the TextBox doesn't also act on it.
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            SendCurrentInput();
            e.Handled = true;
        }
    }

    private async void SendCurrentInput()
    {
        // Empty input does nothing. The text is parsed in the selected input format; any exception
        // from parsing, such as a bad hex digit or a value over 255, is shown in the terminal, and
        // the box keeps its text for correction.
        var text = SendBox.Text;
        if (string.IsNullOrEmpty(text)) return;

        byte[] data;
        try
        {
            data = _settings.InputFormat switch
            {
                InputFormat.HEX => ParseHexInput(text),
                InputFormat.Decimal => ParseDecimalInput(text),
                _ => ParseAsciiInput(text)
            };
        }
        catch (Exception ex)
        {
            AppendTerminalText($"\r\n--- Parse error: {ex.Message} ---\r\n");
            return;
        }

        // Echo shows the parsed bytes decoded as ASCII, so in ASCII format it includes the
        // expanded control bytes and the line ending; hex and decimal input get no line ending.
        if (_settings.LocalEcho)
            AppendTerminalText(Encoding.ASCII.GetString(data));

        // Record in history
        _settings.AddToHistory(text);
        // History records the text as typed, not the parsed bytes, and the box is cleared only
        // after a successful parse.
        SendBox.Text = "";

        // The delay is read from the box on each send and saved to settings.
        var delay = (int)DelayBox.Value;
        _settings.IntercharDelay = delay;
        // With a delay, bytes go out one per write, with a pause between them and none after the
        // last: 5 bytes at 10 ms wait four times, about 40 ms. The send box is disabled meanwhile
        // so a second send can't interleave with this one, and the counters update after each
        // byte.
        if (delay > 0)
        {
            SendBox.IsEnabled = false;
            for (int i = 0; i < data.Length; i++)
            {
                var chunk = new[] { data[i] };
                if (_settings.ConnectionType == ConnectionType.Serial)
                    _serial?.Write(chunk);
                else
                    _tcp?.Write(chunk);
                UpdateCounters();
                if (i < data.Length - 1)
                    await Task.Delay(delay);
            }
            SendBox.IsEnabled = true;
            SendBox.Focus(FocusState.Programmatic);
        }
        else
        {
            // Without a delay, the whole array goes out in one write to the link of the selected
            // type.
            if (_settings.ConnectionType == ConnectionType.Serial)
                _serial?.Write(data);
            else
                _tcp?.Write(data);
        }
        UpdateCounters();
    }

    /// <summary>Parse ASCII input, expanding <keyword> control sequences.</summary>
    private byte[] ParseAsciiInput(string input)
    {
        // Each '<' starts a lookup: the text up to the next '>' is compared case-sensitively with
        // ControlCharacters.Names, and a match at index c adds the byte c and skips past the '>'.
        // With no '>' or no match, only the '<' is taken literally, and scanning resumes at the
        // next character, so the rest is read as plain text.
        var result = new List<byte>();
        int i = 0;
        while (i < input.Length)
        {
            if (input[i] == '<')
            {
                int close = input.IndexOf('>', i + 1);
                if (close >= 0)
                {
                    var keyword = input[(i + 1)..close];
                    bool found = false;
                    for (int c = 0; c < ControlCharacters.Count; c++)
                    {
                        if (string.Equals(keyword, ControlCharacters.Names[c], StringComparison.Ordinal))
                        {
                            result.Add((byte)c);
                            found = true;
                            break;
                        }
                    }
                    if (found)
                    {
                        i = close + 1;
                        continue;
                    }
                }
            }
            // Casting a char to byte keeps its low 8 bits, so characters up to U+00FF pass through
            // as their code, and higher ones lose their upper byte.
            result.Add((byte)input[i]);
            i++;
        }
        // Append line ending
        var ending = GetLineEndingString();
        // The configured line ending is always added, even when the input held only
        // control-character tokens.
        foreach (var ch in ending)
            result.Add((byte)ch);
        return result.ToArray();
    }

    /// <summary>
    /// Any value other than LF or CRLF falls back to CR.
    /// </summary>
    private string GetLineEndingString() => _settings.LineEnding switch
    {
        LineEnding.CR => "\r",
        LineEnding.LF => "\n",
        LineEnding.CRLF => "\r\n",
        _ => "\r"
    };

    /// <summary>
    /// Parses in one of two modes. With more than one token or any comma, each space- or
    /// comma-separated token is one byte with an optional 0x prefix: "0x41, 42 7" gives 41 42 07,
    /// and a token worth more than FF throws. Otherwise all spaces and 0x prefixes are stripped and
    /// the digits are read in pairs, left-padded to an even length: "4142A" becomes "04142A" and
    /// gives 04 14 2A.
    /// </summary>
    private static byte[] ParseHexInput(string input)
    {
        var parts = input.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length > 1 || input.Contains(','))
        {
            var output = new List<byte>();
            foreach (var p in parts)
            {
                var t = p.Trim();
                if (string.IsNullOrEmpty(t)) continue;
                var hex = t.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? t[2..] : t;
                output.Add(byte.Parse(hex, NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture));
            }
            return output.ToArray();
        }

        // Input made only of spaces reaches here with no digits and yields an empty array; a
        // character that isn't a hex digit throws, and SendCurrentInput reports it.
        var cleaned = input.Replace(" ", "").Replace("0x", "").Replace("0X", "");
        if (cleaned.Length % 2 != 0) cleaned = "0" + cleaned;
        var bytes = new byte[cleaned.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = byte.Parse(cleaned.Substring(i * 2, 2),
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture);
        return bytes;
    }

    private static byte[] ParseDecimalInput(string input)
    {
        // Every space- or comma-separated token must parse as a byte, 0 to 255; the first one that
        // doesn't throws a FormatException naming it, and the whole send is refused. Example:
        // "65,66 10" gives the bytes 41 42 0A in hex.
        var parts = input.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        var output = new List<byte>(parts.Length);
        foreach (var p in parts)
        {
            var t = p.Trim();
            if (string.IsNullOrEmpty(t)) continue;
            if (!byte.TryParse(t, CultureInfo.InvariantCulture, out var v))
                throw new FormatException($"Invalid decimal byte value: '{t}' (must be 0-255)");
            output.Add(v);
        }
        return output.ToArray();
    }

    /// <summary>Format bytes as a hex dump: offset, 16 hex bytes per row, printable ASCII column.</summary>
    private static string FormatHex(byte[] data, int length)
    {
        var sb = new StringBuilder(length * 5);
        // Each row holds a 4-digit hex offset, two spaces, and 16 byte columns of "XX " with an
        // extra space before the ninth. Then come a space and the row's bytes as characters, with
        // '.' for anything outside 32–126. A 20-byte chunk gives rows at 0000 and 0010; the second
        // shows 4 bytes and 12 blank columns, so its character column still lines up.
        for (int offset = 0; offset < length; offset += 16)
        {
            int rowLength = Math.Min(16, length - offset);
            // Offsets restart at 0000 for every chunk, since each call sees only the bytes of one
            // read.
            sb.Append(offset.ToString("X4", CultureInfo.InvariantCulture));
            sb.Append("  ");
            for (int col = 0; col < 16; col++)
            {
                if (col == 8) sb.Append(' ');
                if (col < rowLength)
                    sb.Append(data[offset + col].ToString("X2", CultureInfo.InvariantCulture));
                else
                    sb.Append("  ");
                sb.Append(' ');
            }
            sb.Append(' ');
            for (int col = 0; col < rowLength; col++)
            {
                var b = data[offset + col];
                sb.Append(b < 32 || b > 126 ? '.' : (char)b);
            }
            // Every row ends with a line break, including the last.
            sb.AppendLine();
        }
        return sb.ToString();
    }

    // ========================================================================
    // History flyout
    // ========================================================================

    private void HistoryFlyout_Opening(object sender, object e)
    {
        RebuildHistoryFlyout();
    }

    private void RebuildHistoryFlyout()
    {
        // The flyout is rebuilt on each opening, so it always reflects the current history; with
        // no entries it shows one disabled placeholder.
        HistoryFlyout.Items.Clear();
        var entries = _settings.SendHistory;
        if (entries.Count == 0)
        {
            HistoryFlyout.Items.Add(new MenuFlyoutItem
            {
                Text = "(no history)",
                IsEnabled = false
            });
            return;
        }
        foreach (var entry in entries)
        {
            var item = new MenuFlyoutItem { Text = entry };
            // Picking an entry only puts its text back into the send box; it is parsed and sent
            // again only when the user sends.
            item.Click += (_, _) =>
            {
                SendBox.Text = entry;
                SendBox.Focus(FocusState.Programmatic);
            };
            HistoryFlyout.Items.Add(item);
        }
    }

    // ========================================================================
    // Control character picker
    // ========================================================================

    private void BuildControlCharFlyout()
    {
        // Adds one menu item per entry of ControlCharacters, labelled with its name and its index
        // in hex, so index 13 reads "name (0x0D)".
        ControlCharFlyout.Items.Clear();
        for (int i = 0; i < ControlCharacters.Count; i++)
        {
            var name = ControlCharacters.Names[i];
            var hex = $"0x{i:X2}";
            var item = new MenuFlyoutItem { Text = $"{name} ({hex})" };
            // A for-loop variable is shared by all iterations, so each lambda needs its own copy;
            // otherwise every item would insert the last index.
            int byteVal = i; // capture for lambda
            item.Click += (_, _) =>
            {
                // The inserted token has the same "<name>" form that ParseAsciiInput turns back
                // into byte byteVal; in HEX or Decimal format it is not expanded, and the send
                // stops with a parse error.
                var token = $"<{ControlCharacters.Names[byteVal]}>";
                var pos = SendBox.SelectionStart;
                var text = SendBox.Text;
                // The token goes in at the caret, and the caret moves past it; any selected text
                // is kept, not replaced.
                SendBox.Text = text.Insert(pos, token);
                SendBox.SelectionStart = pos + token.Length;
                SendBox.Focus(FocusState.Programmatic);
            };
            ControlCharFlyout.Items.Add(item);
        }
    }

    // ========================================================================
    // Context menu
    // ========================================================================

    private void ContextCopy_Click(object sender, RoutedEventArgs e)
    {
        // Native RichEditBox copy: get selected text
        TerminalBox.Document.Selection.GetText(TextGetOptions.None, out var sel);
        // Only a non-empty selection touches the clipboard, so an empty one leaves the clipboard
        // contents as they were.
        if (!string.IsNullOrEmpty(sel))
        {
            var pkg = new DataPackage();
            pkg.SetText(sel);
            Clipboard.SetContent(pkg);
        }
    }

    private async void ContextPaste_Click(object sender, RoutedEventArgs e)
    {
        var content = Clipboard.GetContent();
        if (content.Contains(StandardDataFormats.Text))
        {
            var text = await content.GetTextAsync();
            // Clipboard text is added at the end of the send box rather than at the caret, and the
            // caret moves to the end.
            SendBox.Text += text;
            SendBox.SelectionStart = SendBox.Text.Length;
            SendBox.Focus(FocusState.Programmatic);
        }
    }

    private void ContextSelectAll_Click(object sender, RoutedEventArgs e)
    {
        // The range end comes from the full document text, which includes the closing paragraph
        // mark.
        TerminalBox.Document.GetText(TextGetOptions.None, out var text);
        TerminalBox.Document.Selection.SetRange(0, text.Length);
    }

    private void FontSizeIncrease_Click(object sender, RoutedEventArgs e)
    {
        // The size steps by one, is clamped to 5–24, and is saved and applied at once.
        var newSize = Math.Min(_settings.FontSize + 1, 24);
        _settings.FontSize = newSize;
        TerminalBox.FontSize = newSize;
    }

    private void FontSizeDecrease_Click(object sender, RoutedEventArgs e)
    {
        var newSize = Math.Max(_settings.FontSize - 1, 5);
        _settings.FontSize = newSize;
        TerminalBox.FontSize = newSize;
    }

    private async void SendFile_Click(object sender, RoutedEventArgs e)
    {
        // Transfers start only while connected. The picker is given the window handle, which a
        // desktop WinUI app needs before showing it.
        if (!_connected) return;
        var picker = new FileOpenPicker();
        picker.FileTypeFilter.Add("*");
        var hwnd = WindowNative.GetWindowHandle(this);
        InitializeWithWindow.Initialize(picker, hwnd);
        var file = await picker.PickSingleFileAsync();
        if (file != null)
            await DoTransferAsync(TransferDirection.Send, file.Path);
    }

    private async void ReceiveFile_Click(object sender, RoutedEventArgs e)
    {
        if (!_connected) return;
        // XMODEM receives into a single file that the user names; the other protocols are given a
        // folder path instead.
        if (_settings.TransferProtocol == TransferProtocol.XMODEM)
        {
            var picker = new FileSavePicker { SuggestedFileName = "received_file" };
            picker.FileTypeChoices.Add("All Files", new List<string> { "." });
            var hwnd = WindowNative.GetWindowHandle(this);
            InitializeWithWindow.Initialize(picker, hwnd);
            var file = await picker.PickSaveFileAsync();
            if (file != null)
                await DoTransferAsync(TransferDirection.Receive, file.Path);
        }
        else
        {
            var picker = new FolderPicker();
            picker.FileTypeFilter.Add("*");
            var hwnd = WindowNative.GetWindowHandle(this);
            InitializeWithWindow.Initialize(picker, hwnd);
            var folder = await picker.PickSingleFolderAsync();
            if (folder != null)
                await DoTransferAsync(TransferDirection.Receive, folder.Path);
        }
    }

    /// <summary>Shared transfer logic for SendFile_Click and ReceiveFile_Click.</summary>
    private async Task DoTransferAsync(TransferDirection direction, string path)
    {
        var protocol = _settings.TransferProtocol;
        var dirWord = direction == TransferDirection.Send ? "Sending" : "Receiving";
        var baseName = Path.GetFileName(path);

        // The bar spins while the transfer runs, since no progress is reported to it; at the end
        // it becomes full or empty.
        var progressBar = new ProgressBar { IsIndeterminate = true, Width = 280, Margin = new(0, 12, 0, 0) };
        var statusLabel = new TextBlock { Text = "Transferring...", Foreground = (SolidColorBrush)Application.Current.Resources["TextFillColorSecondaryBrush"], FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 8, 0, 0) };

        var panel = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(new FontIcon { Glyph = direction == TransferDirection.Send ? "\uE898" : "\uE896", FontSize = 48 });
        panel.Children.Add(new TextBlock { Text = $"{dirWord}...", FontSize = 18, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = baseName, Foreground = (SolidColorBrush)Application.Current.Resources["TextFillColorSecondaryBrush"], TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 280, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = $"via {protocol}", Foreground = (SolidColorBrush)Application.Current.Resources["TextFillColorSecondaryBrush"], FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(progressBar);
        panel.Children.Add(statusLabel);

        // Abort cancels through both the transfer service's Cancel and the token passed to
        // ExecuteAsync.
        var cts = new CancellationTokenSource();
        var dialog = new ContentDialog { Title = "File Transfer", Content = panel, CloseButtonText = "Abort", XamlRoot = Content.XamlRoot };
        dialog.CloseButtonClick += (_, _) => { _fileTransfer.Cancel(); cts.Cancel(); };

        var startTime = DateTime.Now;
        // ShowAsync is not awaited, so the dialog stays up while the transfer runs below, and
        // after it ends, until the dialog is closed.
        dialog.ShowAsync();

        AppendTerminalText($"\r\n--- {dirWord}: {path} ---\r\n");

        // The target link is fixed from the connection type at the start, and every chunk the
        // transfer sends goes to that service.
        var toSerial = _settings.ConnectionType == ConnectionType.Serial;
        var result = await _fileTransfer.ExecuteAsync(direction, protocol, path, data =>
        {
            if (toSerial)
                _serial?.Write(data);
            else
                _tcp?.Write(data);
        }, cts.Token);

        // Backfill the speed graph with the transferred bytes over the transfer duration.
        var elapsedSec = (DateTime.Now - startTime).TotalSeconds;
        // Backfill runs only when bytes moved, adding them to the TX graph for a send and the RX
        // graph for a receive.
        if (result.BytesTransferred > 0)
        {
            bool backfillIsTx = direction == TransferDirection.Send;
            // The transfer's bytes are spread across graph samples of 250 ms each. For example, a
            // 3 s transfer fills 12 samples, with a minimum of 1.
            int backfillSamples = (int)Math.Max((DateTime.Now - startTime).TotalMilliseconds / SpeedMonitor.SampleIntervalMs, 1);
            _speedMonitor.BackfillTransfer(backfillIsTx, result.BytesTransferred, backfillSamples);
        }

        // The terminal line carries time and speed, such as " (1.0s, 18.0 KB/s)", or the error
        // text on failure.
        if (result.Success)
        {
            var timeMsg = FormatTransferTerminalMessage(elapsedSec, result.BytesTransferred);
            AppendTerminalText($"\r\n--- Transfer complete{timeMsg} ---\r\n");
        }
        else
            AppendTerminalText($"\r\n--- Transfer failed: {result.ErrorMessage} ---\r\n");

        progressBar.IsIndeterminate = false;
        if (result.Success)
        {
            progressBar.Value = 100;
            statusLabel.Text = FormatTransferResult(elapsedSec, result.BytesTransferred);
            // These lookups rely on the panel's child order built above: the icon first, the title
            // second.
            if (panel.Children[0] is FontIcon icon)
            {
                icon.Glyph = "\uE73E";
                icon.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x2E, 0xC2, 0x7E));
            }
            if (panel.Children[1] is TextBlock title) title.Text = "Transfer Complete";
        }
        else
        {
            progressBar.Value = 0;
            statusLabel.Text = result.ErrorMessage;
            if (panel.Children[0] is FontIcon icon)
            {
                icon.Glyph = "\uE783";
                icon.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xE8, 0x11, 0x23));
            }
            if (panel.Children[1] is TextBlock title) title.Text = "Transfer Failed";
        }
        // The new button text marks the end of the transfer; the dialog stays open until the user
        // closes it.
        dialog.CloseButtonText = "Close";
    }

    /// <summary>Format file transfer time and speed for terminal output: "(1.0s, 18.0 KB/s)"</summary>
    private static string FormatTransferTerminalMessage(double elapsedSec, long bytes)
    {
        // Under a minute it shows seconds with one decimal; from 60 s up it splits into minutes
        // and remaining seconds, so 75.3 s gives "1m 15.3s".
        string timeStr = elapsedSec < 60
            ? $"{elapsedSec.ToString("F1", CultureInfo.InvariantCulture)}s"
            : $"{(int)elapsedSec / 60}m {(elapsedSec - (int)elapsedSec / 60 * 60).ToString("F1", CultureInfo.InvariantCulture)}s";
        // Zero bytes or zero time leaves out the speed, which also avoids dividing by zero.
        if (bytes <= 0 || elapsedSec <= 0)
            return $" ({timeStr})";
        double bps = bytes / elapsedSec;
        // Units step at 1024: 18432 bytes in 1.0 s is 18432 B/s, shown as "18.0 KB/s"; below 1024
        // B/s it shows whole bytes per second.
        string spdStr = bps >= 1024.0 * 1024.0 ? $"{(bps / (1024.0 * 1024.0)).ToString("F1", CultureInfo.InvariantCulture)} MB/s" : bps >= 1024.0 ? $"{(bps / 1024.0).ToString("F1", CultureInfo.InvariantCulture)} KB/s" : $"{bps.ToString("F0", CultureInfo.InvariantCulture)} B/s";
        return $" ({timeStr}, {spdStr})";
    }

    /// <summary>Format file transfer time and speed for dialog: "1.0s — 18.0 KB/s"</summary>
    private static string FormatTransferResult(double elapsedSec, long bytes)
    {
        // Uses the same time and speed rules as FormatTransferTerminalMessage, joined with a dash
        // for the dialog instead of wrapped in parentheses.
        string timeStr = elapsedSec < 60
            ? $"{elapsedSec.ToString("F1", CultureInfo.InvariantCulture)}s"
            : $"{(int)elapsedSec / 60}m {(elapsedSec - (int)elapsedSec / 60 * 60).ToString("F1", CultureInfo.InvariantCulture)}s";
        if (bytes <= 0 || elapsedSec <= 0)
            return timeStr;
        double bps = bytes / elapsedSec;
        string spdStr = bps >= 1024.0 * 1024.0 ? $"{(bps / (1024.0 * 1024.0)).ToString("F1", CultureInfo.InvariantCulture)} MB/s" : bps >= 1024.0 ? $"{(bps / 1024.0).ToString("F1", CultureInfo.InvariantCulture)} KB/s" : $"{bps.ToString("F0", CultureInfo.InvariantCulture)} B/s";
        return $"{timeStr} — {spdStr}";
    }

    /// <summary>
    /// Offering Copy marks file drops as accepted; other data keeps the default operation.
    /// </summary>
    private void Terminal_DragOver(object sender, DragEventArgs e)
    {
        // Accept storage items (dropped files)
        if (e.DataView.Contains(StandardDataFormats.StorageItems))
            e.AcceptedOperation = DataPackageOperation.Copy;
    }

    private async void Terminal_Drop(object sender, DragEventArgs e)
    {
        // Drops are ignored while disconnected. Only the first dropped item is sent, and only when
        // it is a file, not a folder.
        if (!_connected) return;
        if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;

        // A dropped file is sent with the current protocol.
        var items = await e.DataView.GetStorageItemsAsync();
        if (items.Count > 0 && items[0] is StorageFile file)
            await DoTransferAsync(TransferDirection.Send, file.Path);
    }

    private void GraphToggle_Click(object sender, RoutedEventArgs e)
    {
        var shown = GraphToggle.IsChecked ?? false;
        _settings.SpeedPanelVisible = shown;
        ShowSpeedPanel(shown);
    }

    private void ShowSpeedPanel(bool show)
    {
        SpeedPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // Collapsing the panel also zeroes its column width so the terminal takes the space; when
        // shown, the column is 280 wide.
        SpeedPanelColumn.Width = show ? new GridLength(280) : new GridLength(0);
    }

    private void PeriodCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The period only selects how many samples UpdateSpeedGraphs shows; UpdateSpeedGraphs
        // reads it from the combo again on each tick.
        _settings.SpeedPanelPeriod = (TimePeriod)PeriodCombo.SelectedIndex;
    }

    private void RxCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Resizing redraws from the arrays kept by the last update, with no new sampling.
        DrawGraph(RxCanvas, _rxSamples, _rxMax, isRx: true);
    }

    private void TxCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        DrawGraph(TxCanvas, _txSamples, _txMax, isRx: false);
    }

    // ========================================================================
    // Speed monitoring & graphing
    // ========================================================================

    private void UpdateSpeedGraphs()
    {
        // Skipped while the panel is hidden, so the kept arrays can lag behind the monitor's data
        // until the panel is shown again.
        if (SpeedPanel.Visibility != Visibility.Visible) return;

        var period = (TimePeriod)PeriodCombo.SelectedIndex;
        int count = _speedMonitor.SamplesForPeriod(period);

        // Allocate fixed-size arrays so missing samples show as zero
        _rxSamples = new double[count];
        _txSamples = new double[count];

        // Count actual samples to compute the right-aligned offset
        int actualCount = 0;
        // The first pass only learns how many samples exist, as the last index plus one; the
        // second pass fills them. Example: a period of 240 slots with 40 samples gives offset 200,
        // so data fills slots 200–239 with the newest at the right, and the left part stays zero.
        // The fill relies on ForEachSample yielding no more samples than SamplesForPeriod reports.
        _speedMonitor.ForEachSample(period, (idx, _) => actualCount = idx + 1);

        int offset = actualCount < count ? count - actualCount : 0;

        _speedMonitor.ForEachSample(period, (idx, s) =>
        {
            _rxSamples[offset + idx] = s.RxBytesPerSec;
            _txSamples[offset + idx] = s.TxBytesPerSec;
        });

        // Compute scale from sampled values with headroom
        _rxMax = 100; _txMax = 100;
        // The scale starts at 100 B/s and gets 10% headroom: a 2000 B/s peak gives 2200, so the
        // peak reaches about 91% of the height, and a quiet link scales to 110.
        foreach (var v in _rxSamples) _rxMax = Math.Max(_rxMax, v);
        foreach (var v in _txSamples) _txMax = Math.Max(_txMax, v);
        _rxMax *= 1.1;
        _txMax *= 1.1;

        // The labels show the newest slot, which is zero when the period holds no samples yet.
        var latestRx = _rxSamples.Length > 0 ? _rxSamples[^1] : 0;
        var latestTx = _txSamples.Length > 0 ? _txSamples[^1] : 0;
        RxSpeedLabel.Text = FormatSpeed(latestRx);
        TxSpeedLabel.Text = FormatSpeed(latestTx);

        DrawGraph(RxCanvas, _rxSamples, _rxMax, isRx: true);
        DrawGraph(TxCanvas, _txSamples, _txMax, isRx: false);
    }

    private static void DrawGraph(Canvas canvas, double[]? samples, double maxVal, bool isRx)
    {
        // Clears and redraws the whole canvas. Nothing beyond the clear happens when the canvas
        // has no size yet, there are no samples, or the scale isn't positive.
        canvas.Children.Clear();
        var width = canvas.ActualWidth;
        var height = canvas.ActualHeight;

        if (width <= 0 || height <= 0 || (samples == null || samples.Length == 0) || maxVal <= 0) return;

        // Grid lines
        for (int i = 1; i <= 3; i++)
        {
            // Draws three faint lines at one, two and three quarters of the height, measured from
            // the bottom.
            var y = height - (height * i / 4.0);
            var line = new Microsoft.UI.Xaml.Shapes.Line
            {
                X1 = 0, Y1 = y, X2 = width, Y2 = y,
                Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(38, 128, 128, 128)),
                StrokeThickness = 1
            };
            canvas.Children.Add(line);
        }

        // Data line
        var strokeColor = isRx
            ? Windows.UI.Color.FromArgb(255, 0x63, 0xB5, 0xE3)
            : Windows.UI.Color.FromArgb(255, 0xF2, 0x8C, 0x4D);
        var fillColor = isRx
            ? Windows.UI.Color.FromArgb(0x33, 0x63, 0xB5, 0xE3)
            : Windows.UI.Color.FromArgb(0x33, 0xF2, 0x8C, 0x4D);

        // Samples span the full width: n samples are spaced width/(n−1) apart, so the first sits
        // at x=0 and the last at x=width. A single sample uses a step of width and sits at x=0.
        var xStep = width / (samples.Length > 1 ? samples.Length - 1 : 1);

        // Fill area under the curve
        var fillPoints = new PointCollection();
        // The fill polygon closes along the bottom edge: it starts at the bottom-left, follows the
        // samples, and ends at the bottom-right.
        fillPoints.Add(new Windows.Foundation.Point(0, height));
        for (int i = 0; i < samples.Length; i++)
        {
            var x = i * xStep;
            // A value v maps to height − v/max·height, so zero sits on the bottom edge and max on
            // the top; with the 10% headroom, no sample reaches the top.
            var y = height - (samples[i] / maxVal) * height;
            fillPoints.Add(new Windows.Foundation.Point(x, y));
        }
        fillPoints.Add(new Windows.Foundation.Point(width, height));
        var fillPolygon = new Microsoft.UI.Xaml.Shapes.Polygon
        {
            Points = fillPoints,
            Fill = new SolidColorBrush(fillColor)
        };
        canvas.Children.Add(fillPolygon);

        // Stroke line
        var lineColl = new PointCollection();
        for (int i = 0; i < samples.Length; i++)
        {
            var x = i * xStep;
            var y = height - (samples[i] / maxVal) * height;
            lineColl.Add(new Windows.Foundation.Point(x, y));
        }
        var polyline = new Microsoft.UI.Xaml.Shapes.Polyline
        {
            Points = lineColl,
            Stroke = new SolidColorBrush(strokeColor),
            StrokeThickness = 2
        };
        // The line is added after the fill so it draws over it.
        canvas.Children.Add(polyline);
    }

    private static string FormatSpeed(double bytesPerSec)
    {
        // Units step at 1024: 1536 B/s shows as "1.5 KB/s", and 1048576 shows as "1.0 MB/s".
        if (bytesPerSec < 1024) return $"{bytesPerSec.ToString("F0", CultureInfo.InvariantCulture)} B/s";
        if (bytesPerSec < 1048576) return $"{(bytesPerSec / 1024).ToString("F1", CultureInfo.InvariantCulture)} KB/s";
        return $"{(bytesPerSec / 1048576).ToString("F1", CultureInfo.InvariantCulture)} MB/s";
    }

    private void ServerToggle_Click(object sender, RoutedEventArgs e)
    {
        // Starting saves ServerEnabled only when the server really starts; a failed start unchecks
        // the toggle and leaves the flag as it was. Stopping clears the flag, so the next connect
        // won't restart the server.
        if (ServerToggle.IsChecked == true)
        {
            var port = _settings.ServerPort;
            var ok = _tcpServer?.Start(port) == true;
            if (ok)
            {
                _settings.ServerEnabled = true;
                ServerLabel.Text = $"Server :{port}";
                AppendTerminalText($"\r\n--- TCP server started on port {port} ---\r\n");
            }
            else
            {
                ServerToggle.IsChecked = false;
                AppendTerminalText($"\r\n--- TCP server failed to start on port {port} ---\r\n");
            }
        }
        else
        {
            _tcpServer?.Stop();
            _settings.ServerEnabled = false;
            ServerLabel.Text = "";
            AppendTerminalText("\r\n--- TCP server stopped ---\r\n");
        }
    }

    private void ConnType_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Index 0 means serial, and anything else means TCP; only the matching input controls are
        // shown. An open link isn't touched, but later sends, counters and transfers follow the
        // new type.
        var isSerial = ConnTypeCombo.SelectedIndex == 0;
        _settings.ConnectionType = isSerial ? ConnectionType.Serial : ConnectionType.TCP;
        PortCombo.Visibility = isSerial ? Visibility.Visible : Visibility.Collapsed;
        TcpHostBox.Visibility = isSerial ? Visibility.Collapsed : Visibility.Visible;
        TcpPortBox.Visibility = isSerial ? Visibility.Collapsed : Visibility.Visible;
    }

    private void EchoToggle_Click(object sender, RoutedEventArgs e)
    {
        _settings.LocalEcho = EchoToggle.IsChecked == true;
    }

    private void HexToggle_Click(object sender, RoutedEventArgs e)
    {
        // Applies from the next received chunk; text already shown keeps its earlier form.
        _settings.HexDisplay = HexToggle.IsChecked == true;
    }

    private void FormatCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        _settings.InputFormat = (InputFormat)FormatCombo.SelectedIndex;
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        // Resets everything tied to the shown text: the buffer, the timestamp list and the
        // line-start flag, so the next character gets a fresh stamp. Then the emptied list is
        // rebound.
        _terminalBuffer.Clear();
        _timestampLines.Clear();
        _atLineStart = true;
        TerminalBox.Document.SetText(TextSetOptions.None, "");
        UpdateTimestampColumn();
    }

    private void RefreshPorts_Click(object sender, RoutedEventArgs e) => RefreshPorts();

    /// <summary>
    /// Clears and refills the port list and selects the saved port, else the first, if any exist.
    /// </summary>
    private void RefreshPorts()
    {
        PortCombo.Items.Clear();
        var ports = SerialService.ScanPorts();
        foreach (var port in ports)
            PortCombo.Items.Add(new ComboBoxItem { Content = port.Name });
        // FindIndex returns −1 when the saved port is gone, and Math.Max turns that into the first
        // entry. With no ports found, the list stays empty and nothing is selected.
        if (PortCombo.Items.Count > 0)
            PortCombo.SelectedIndex = Math.Max(Array.FindIndex(ports, p => p.Name == _settings.Port), 0);
    }

    /// <summary>Find the internal ScrollViewer in a visual tree.</summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject obj)
    {
        // Searches depth-first: each child is checked and then searched before its next sibling,
        // so the first ScrollViewer met in that order is returned, or null if there is none.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
        {
            var child = VisualTreeHelper.GetChild(obj, i);
            if (child is ScrollViewer sv) return sv;
            var result = FindScrollViewer(child);
            if (result != null) return result;
        }
        return null;
    }

    // ========================================================================
    // Timers
    // ========================================================================

    private void StatusTimer_Tick(object? sender, object e)
    {
        // Shows the time since OnConnectionChanged recorded the connect, as hours, minutes and
        // seconds.
        if (!_connected) return;
        var elapsed = DateTime.Now - _connectTime;
        TimeLabel.Text = elapsed.ToString(@"hh\:mm\:ss");
    }

    private void SpeedTimer_Tick(object? sender, object e)
    {
        // Passes the selected link's cumulative byte counters to the monitor, using 0 when that
        // service is missing, and then redraws.
        var rx = _settings.ConnectionType == ConnectionType.Serial ? _serial?.RxBytes : _tcp?.RxBytes;
        var tx = _settings.ConnectionType == ConnectionType.Serial ? _serial?.TxBytes : _tcp?.TxBytes;
        _speedMonitor.Sample(rx ?? 0, tx ?? 0);
        UpdateSpeedGraphs();
    }

    private void UpdateCounters()
    {
        // Reads the counters of the service for the selected type, so after a type switch the
        // labels show the other service's totals.
        var rx = _settings.ConnectionType == ConnectionType.Serial ? _serial?.RxBytes : _tcp?.RxBytes;
        var tx = _settings.ConnectionType == ConnectionType.Serial ? _serial?.TxBytes : _tcp?.TxBytes;
        RxLabel.Text = $"RX: {FormatBytes(rx ?? 0)}";
        TxLabel.Text = $"TX: {FormatBytes(tx ?? 0)}";
    }

    private static string FormatBytes(long bytes)
    {
        // Below 1024 it shows whole bytes; 1536 gives "1.5 KB", and 1048576 gives "1.0 MB".
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1048576) return $"{(bytes / 1024.0).ToString("F1", CultureInfo.InvariantCulture)} KB";
        return $"{(bytes / 1048576.0).ToString("F1", CultureInfo.InvariantCulture)} MB";
    }

    // ========================================================================
    // Menu handlers
    // ========================================================================

    private void SetBaud_Click(object sender, RoutedEventArgs e)
    {
        // Tags that aren't a number are ignored. The new rate is only stored: Connect_Click passes
        // it to the port the next time the port opens, and the label refreshes only while a serial
        // link is connected.
        if (sender is MenuFlyoutItem item && item.Tag is string tag && int.TryParse(tag, CultureInfo.InvariantCulture, out var baud))
        {
            _settings.BaudRate = baud;
            UpdateConfigLabel();
        }
    }

    private void SetLineEnding_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem item && item.Tag is string tag)
        {
            // Unknown tags mean CR. The setting applies to ASCII input on the next send.
            _settings.LineEnding = tag switch
            {
                "LF" => LineEnding.LF,
                "CRLF" => LineEnding.CRLF,
                _ => LineEnding.CR
            };
        }
    }

    private void SetProtocol_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem item && item.Tag is string tag)
        {
            // Any tag other than XMODEM or YMODEM selects ZMODEM; the choice is read when a
            // transfer starts.
            _settings.TransferProtocol = tag switch
            {
                "XMODEM" => TransferProtocol.XMODEM,
                "YMODEM" => TransferProtocol.YMODEM,
                _ => TransferProtocol.ZMODEM
            };
        }
    }

    private void SetTimestamp_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem item && item.Tag is string tag)
        {
            _settings.TimestampMode = tag switch
            {
                "Simple" => TimestampMode.Simple,
                "Extended" => TimestampMode.Extended,
                "Delta" => TimestampMode.Delta,
                _ => TimestampMode.None
            };
            // Switching to Delta resets its baseline, so the first stamp doesn't count time from
            // before the switch.
            if (_settings.TimestampMode == TimestampMode.Delta)
                _lastDataTime = DateTime.Now;
            // Forcing line start gives the next received character a stamp in the new mode, even
            // mid-line.
            _atLineStart = true;
            UpdateTimestampColumn();
        }
    }

    private void SetDataBits_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem item && item.Tag is string tag && int.TryParse(tag, CultureInfo.InvariantCulture, out var bits))
        {
            _settings.DataBits = bits;
            UpdateConfigLabel();
        }
    }

    private void SetParity_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem item && item.Tag is string tag)
        {
            // Unknown tags mean no parity.
            _settings.Parity = tag switch
            {
                "Even" => System.IO.Ports.Parity.Even,
                "Odd" => System.IO.Ports.Parity.Odd,
                _ => System.IO.Ports.Parity.None
            };
            UpdateConfigLabel();
        }
    }

    private void SetStopBits_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem item && item.Tag is string tag)
        {
            // Any tag other than "2" means one stop bit.
            _settings.StopBitsValue = tag == "2" ? System.IO.Ports.StopBits.Two : System.IO.Ports.StopBits.One;
            UpdateConfigLabel();
        }
    }

    private void SetFlowControl_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuFlyoutItem item && item.Tag is string tag)
        {
            // Hardware maps to the RTS/CTS handshake and Software to XON/XOFF. Flow control is not
            // part of the config label, so the label isn't refreshed here.
            _settings.FlowControl = tag switch
            {
                "Hardware" => System.IO.Ports.Handshake.RequestToSend,
                "Software" => System.IO.Ports.Handshake.XOnXOff,
                _ => System.IO.Ports.Handshake.None
            };
        }
    }

    private void UpdateConfigLabel()
    {
        if (!_connected || _settings.ConnectionType != ConnectionType.Serial) return;
        ConfigLabel.Text = FormatSerialConfigSummary();
    }

    private string FormatSerialConfigSummary()
    {
        // Builds the short form of the serial settings: 115200 baud, 8 data bits, no parity and
        // one stop bit give "115200 8N1".
        var p = _settings.Parity switch { System.IO.Ports.Parity.Odd => 'O', System.IO.Ports.Parity.Even => 'E', _ => 'N' };
        var s = _settings.StopBitsValue == System.IO.Ports.StopBits.Two ? 2 : 1;
        return $"{_settings.BaudRate.ToString(CultureInfo.InvariantCulture)} {_settings.DataBits.ToString(CultureInfo.InvariantCulture)}{p}{s.ToString(CultureInfo.InvariantCulture)}";
    }

    private void SendBreak_Click(object sender, RoutedEventArgs e)
    {
        // Acts only on a connected serial link; otherwise the click does nothing.
        if (_connected && _settings.ConnectionType == ConnectionType.Serial)
        {
            _serial?.SendBreak();
            AppendTerminalText("\r\n--- BREAK sent ---\r\n");
        }
    }

    private async void CaptureToFile_Click(object sender, RoutedEventArgs e)
    {
        // Toggles capture: a running capture is closed and reported; otherwise a save picker
        // opens.
        if (_capturing)
        {
            _captureWriter?.Close();
            _captureWriter?.Dispose();
            _captureWriter = null;
            _capturing = false;
            CaptureLabel.Visibility = Visibility.Collapsed;
            AppendTerminalText($"\r\n--- Capture stopped: {_capturePath} ---\r\n");
            return;
        }

        var picker = new FileSavePicker
        {
            FileTypeChoices = { { "Text Files", new List<string> { ".txt" } }, { "Log Files", new List<string> { ".log" } } },
            SuggestedFileName = $"capture_{DateTime.Now:yyyyMMdd_HHmmss}"
        };
        var hwnd = WindowNative.GetWindowHandle(this);
        InitializeWithWindow.Initialize(picker, hwnd);

        var file = await picker.PickSaveFileAsync();
        if (file == null) return;

        try
        {
            // The writer overwrites any existing file; if the file can't be opened, capture stays
            // off.
            _captureWriter = new StreamWriter(file.Path, false);
        }
        catch
        {
            AppendTerminalText($"\r\n--- Failed to open capture file: {file.Path} ---\r\n");
            return;
        }
        _capturing = true;
        _capturePath = file.Path;
        CaptureLabel.Visibility = Visibility.Visible;
        AppendTerminalText($"\r\n--- Capture started: {file.Path} ---\r\n");
    }

    private async void About_Click(object sender, RoutedEventArgs e)
    {
        var dotnetVersion = RuntimeInformation.FrameworkDescription;
        string buildConfig = "Release";

        // Executable build date/time
        string buildTime = "Unknown";
        // Build time comes from the executable's last write time; any failure leaves "Unknown".
        try
        {
            var exePath = Environment.ProcessPath ?? Assembly.GetExecutingAssembly().Location;
            if (!string.IsNullOrEmpty(exePath) && File.Exists(exePath))
            {
                var fileInfo = new FileInfo(exePath);
                buildTime = fileInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
        }
        catch { }

        // Git commit hash embedded at build time
        var commit = "unknown";
        var branch = "unknown";
        // Commit and branch come from assembly metadata entries named GitCommit and GitBranch;
        // missing or empty ones stay "unknown".
        foreach (var attr in Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (attr.Key == "GitCommit" && !string.IsNullOrEmpty(attr.Value))
                commit = attr.Value;
            else if (attr.Key == "GitBranch" && !string.IsNullOrEmpty(attr.Value))
                branch = attr.Value;
        }

        var dialog = new ContentDialog
        {
            Title = "About TheCommunicator",
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "TheCommunicator", FontSize = 18, FontWeight = FontWeights.Bold },
                    new TextBlock { Text = "Version 0.8.0" },
                    new TextBlock { Text = "Developer: Dana Whitfield" },
                    new TextBlock { Text = "Modern serial terminal with VTE4 terminal emulation." },
                    new TextBlock { Text = "© 2025 Dana Whitfield", Foreground = (SolidColorBrush)Application.Current.Resources["TextFillColorSecondaryBrush"] },
                    new TextBlock { Text = "License: MIT" },
                    new Border
                    {
                        Margin = new Thickness(0, 4, 0, 0),
                        Padding = new Thickness(8),
                        Background = (SolidColorBrush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                        CornerRadius = new CornerRadius(4),
                        Child = new TextBlock
                        {
                            Text = $"Git commit: {commit}\nGit branch: {branch}\nRuntime: {dotnetVersion}\nBuild config: {buildConfig}\nBuild time: {buildTime}",
                            FontFamily = new FontFamily("Consolas"),
                            FontSize = 11,
                            IsTextSelectionEnabled = true,
                            Foreground = (SolidColorBrush)Application.Current.Resources["TextFillColorSecondaryBrush"]
                        }
                    }
                }
            },
            CloseButtonText = "OK",
            XamlRoot = Content.XamlRoot
        };
        await dialog.ShowAsync();
    }
}
