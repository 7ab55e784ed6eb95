namespace TheCommunicator.Models;

/// <summary>
/// ASCII control character names (0x00–0x1B).
/// </summary>
public static class ControlCharacters
{
    /// <summary>
    /// Order: NUL, SOH, STX, ETX, EOT, ENQ, ACK, BEL, BS, TAB, LF, VT, FF, CR, SO, SI, DLE, DC1, DC2, DC3, DC4, NAK, SYN, ETB, CAN, EM, SUB, ESC
    /// </summary>
    public static readonly string[] Names =
    [
        "NUL", "SOH", "STX", "ETX", "EOT", "ENQ", "ACK", "BEL",
        "BS",  "TAB", "LF",  "VT",  "FF",  "CR",  "SO",  "SI",
        "DLE", "DC1", "DC2", "DC3", "DC4", "NAK", "SYN", "ETB",
        "CAN", "EM",  "SUB", "ESC",
    ];

    /// <summary>
    /// 28 names cover codes 0x00 to 0x1B; the index into Names is the character code.
    /// </summary>
    public static int Count => Names.Length;
}
