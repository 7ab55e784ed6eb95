namespace TheCommunicator.Models;

/// <summary>Input format options.</summary>
public enum InputFormat : byte { ASCII, HEX, Decimal }

/// <summary>Line ending options.</summary>
public enum LineEnding : byte { CR, LF, CRLF }

/// <summary>Preset baud rates for serial connections.</summary>
public static class BaudRates
{
    /// <summary>
    /// Index 8 is 115200; DefaultIndex depends on this order.
    /// </summary>
    public static readonly int[] Values = [300, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600, 1000000, 2000000, 4000000];
    /// <summary>
    /// Must be kept in step with the position of 115200 in Values.
    /// </summary>
    public static int DefaultIndex => 8; // 115200
}
