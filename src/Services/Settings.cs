/*
 * Keeps every setting as a string in an in-memory, case-insensitive dictionary that is filled from
 * the ini file once at construction and rewritten in full on each change. Each typed property maps
 * to one dotted key and goes through a Get/Set helper pair. Getters parse the stored text and fall
 * back to the property's default when the key is missing or cannot be parsed. Setters format the
 * value and call Set, which saves at once. Reading a property never touches the disk.
 */
using System.Globalization;
using TheCommunicator.Models;

namespace TheCommunicator.Services;

/// <summary>
/// Persistent settings stored as key=value lines in %APPDATA%\TheCommunicator\settings.ini.
/// Values are stored as strings (ConnectionType, Parity, etc. as their lower-case enum name;
/// ints and bools as text). Every Set writes the file immediately.
/// </summary>
public sealed class Settings
{
    private readonly string _configPath;
    /// <summary>
    /// OrdinalIgnoreCase means "Serial.Port" in the file and "serial.port" in code name the same
    /// entry.
    /// </summary>
    private readonly Dictionary<string, string> _data = new(StringComparer.OrdinalIgnoreCase);

    public Settings()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TheCommunicator");
        // CreateDirectory does nothing if the folder already exists, so later saves can open the
        // file without checking for the folder.
        Directory.CreateDirectory(dir);
        _configPath = Path.Combine(dir, "settings.ini");
        Load();
    }

    // ═══════════════════════════════════════════
    // Serial Connection Settings
    // ═══════════════════════════════════════════
    public ConnectionType ConnectionType
    {
        get => GetEnum("serial.connection_type", ConnectionType.Serial);
        set => SetEnum("serial.connection_type", value);
    }

    public string Port
    {
        get => Get("serial.port", "");
        set => Set("serial.port", value);
    }

    public int BaudRate
    {
        get => GetInt("serial.baud", 115200);
        set => SetInt("serial.baud", value);
    }

    public int DataBits
    {
        get => GetInt("serial.data_bits", 8);
        set => SetInt("serial.data_bits", value);
    }

    public System.IO.Ports.Parity Parity
    {
        get => GetEnum("serial.parity", System.IO.Ports.Parity.None);
        set => SetEnum("serial.parity", value);
    }

    public System.IO.Ports.StopBits StopBitsValue
    {
        get => GetEnum("serial.stop_bits", System.IO.Ports.StopBits.One);
        set => SetEnum("serial.stop_bits", value);
    }

    public System.IO.Ports.Handshake FlowControl
    {
        get => GetEnum("serial.flow_control", System.IO.Ports.Handshake.None);
        set => SetEnum("serial.flow_control", value);
    }

    // ═══════════════════════════════════════════
    // TCP Client Settings
    // ═══════════════════════════════════════════
    public string TcpHost
    {
        get => Get("tcp.host", "127.0.0.1");
        set => Set("tcp.host", value);
    }

    public int TcpPort
    {
        get => GetInt("tcp.port", 23);
        set => SetInt("tcp.port", value);
    }

    // ═══════════════════════════════════════════
    // Terminal Settings
    // ═══════════════════════════════════════════
    public LineEnding LineEnding
    {
        get => GetEnum("terminal.line_ending", LineEnding.CR);
        set => SetEnum("terminal.line_ending", value);
    }

    public bool HexDisplay
    {
        get => GetBool("terminal.hex_display", false);
        set => SetBool("terminal.hex_display", value);
    }

    public bool LocalEcho
    {
        get => GetBool("terminal.local_echo", false);
        set => SetBool("terminal.local_echo", value);
    }

    public TimestampMode TimestampMode
    {
        get => GetEnum("terminal.timestamp_mode", TimestampMode.None);
        set => SetEnum("terminal.timestamp_mode", value);
    }

    public int IntercharDelay
    {
        get => GetInt("terminal.interchar_delay", 0);
        set => SetInt("terminal.interchar_delay", value);
    }

    public InputFormat InputFormat
    {
        get => GetEnum("terminal.input_format", InputFormat.ASCII);
        set => SetEnum("terminal.input_format", value);
    }

    /// <summary>Terminal font size, clamped to [5..24] pt.</summary>
    public int FontSize
    {
        // The value is clamped on read as well, so a hand-edited file value of 40 comes back as
        // 24; setting 3 stores 5.
        get => Math.Clamp(GetInt("terminal.font_size", 11), 5, 24);
        set => SetInt("terminal.font_size", Math.Clamp(value, 5, 24));
    }

    // ═══════════════════════════════════════════
    // Speed Panel Settings
    // ═══════════════════════════════════════════
    public bool SpeedPanelVisible
    {
        get => GetBool("ui.speed_panel_visible", false);
        set => SetBool("ui.speed_panel_visible", value);
    }

    public TimePeriod SpeedPanelPeriod
    {
        get => GetEnum("ui.speed_panel_period", TimePeriod.TenSeconds);
        set => SetEnum("ui.speed_panel_period", value);
    }

    // ═══════════════════════════════════════════
    // Transfer Settings
    // ═══════════════════════════════════════════
    public TransferProtocol TransferProtocol
    {
        get => GetEnum("transfer.protocol", TransferProtocol.ZMODEM);
        set => SetEnum("transfer.protocol", value);
    }

    // ═══════════════════════════════════════════
    // TCP Server Settings
    // ═══════════════════════════════════════════
    public bool ServerEnabled
    {
        get => GetBool("server.enabled", false);
        set => SetBool("server.enabled", value);
    }

    public int ServerPort
    {
        get => GetInt("server.port", 2222);
        set => SetInt("server.port", value);
    }

    // ═══════════════════════════════════════════
    // Send History
    // ═══════════════════════════════════════════
    public List<string> SendHistory
    {
        get
        {
            var encoded = Get("history.messages", "");
            if (string.IsNullOrEmpty(encoded)) return new();
            // Entries are separated by the 0x1F character; a missing or empty key yields a new
            // empty list.
            return encoded.Split('\x1F').ToList();
        }
        // Only the first 50 entries are kept when writing.
        set => Set("history.messages", string.Join('\x1F', value.Take(50)));
    }

    public void AddToHistory(string message)
    {
        // An existing copy of the message moves to the front instead of being added twice:
        // ["a","b","c"] plus "b" becomes ["b","a","c"]. Only the first matching copy is removed,
        // and the list is then cut to 50 and saved once.
        var history = SendHistory;
        history.Remove(message);
        history.Insert(0, message);
        if (history.Count > 50) history.RemoveRange(50, history.Count - 50);
        SendHistory = history;
    }

    // ═══════════════════════════════════════════
    // File persistence
    // ═══════════════════════════════════════════
    private void Load()
    {
        // When the file is missing the dictionary stays empty, so every property returns its
        // default.
        if (!File.Exists(_configPath)) return;
        foreach (var line in File.ReadAllLines(_configPath))
        {
            // The split happens at the first '=', so values may contain '='; "a=b=c" stores key
            // "a" with value "b=c". Lines with no '=' or starting with '=' are skipped, and a key
            // repeated later in the file overwrites the earlier one.
            int separator = line.IndexOf('=');
            if (separator > 0)
                _data[line[..separator].Trim()] = line[(separator + 1)..].Trim();
        }
    }

    public void Save()
    {
        // StreamWriter truncates the file, so it always holds exactly the current dictionary,
        // sorted by key.
        using var writer = new StreamWriter(_configPath);
        foreach (var (key, value) in _data.OrderBy(kv => kv.Key))
            writer.WriteLine(key + "=" + value);
    }

    // ═══════════════════════════════════════════
    // Typed accessors
    // ═══════════════════════════════════════════
    private string Get(string key, string defaultValue)
    {
        return _data.TryGetValue(key, out var value) ? value : defaultValue;
    }

    private int GetInt(string key, int defaultValue)
    {
        // Any text that doesn't parse as an invariant-culture integer, such as "fast" for
        // serial.baud, yields the default, here 115200.
        return int.TryParse(Get(key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
            ? result
            : defaultValue;
    }

    private bool GetBool(string key, bool defaultValue)
    {
        // Only the exact lower-case text "true" reads as true; "True" or "1" read as false. When
        // the key is missing, the default is turned into text first and compared the same way.
        return Get(key, defaultValue ? "true" : "false") == "true";
    }

    private T GetEnum<T>(string key, T defaultValue) where T : struct, Enum
    {
        // Parsing ignores case, so the lower-case names SetEnum writes, such as "none", map back
        // to Parity.None; text that cannot be parsed gives the default.
        return Enum.TryParse<T>(Get(key, ""), true, out var result) ? result : defaultValue;
    }

    // Set writes then Save() — every change is persisted to disk immediately.
    private void Set(string key, string value)
    {
        // Every setter writes the whole file, so setting several properties in a row saves once
        // per property.
        _data[key] = value;
        Save();
    }

    private void SetInt(string key, int value)
    {
        Set(key, value.ToString(CultureInfo.InvariantCulture));
    }

    private void SetBool(string key, bool value)
    {
        Set(key, value ? "true" : "false");
    }

    private void SetEnum<T>(string key, T value) where T : struct, Enum
    {
        Set(key, value.ToString().ToLowerInvariant());
    }
}
