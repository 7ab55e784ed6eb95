namespace TheCommunicator.Models;

// ===================================================================
// File Transfer Models
// ===================================================================

/// <summary>Transfer protocol selection.</summary>
public enum TransferProtocol : byte
{
    /// <summary>
    /// Values are set explicitly so stored or compared numbers stay stable if members are
    /// reordered.
    /// </summary>
    ZMODEM = 0,
    XMODEM = 1,
    YMODEM = 2,
}

/// <summary>Whether the transfer is sending a file to device or receiving from device.</summary>
public enum TransferDirection : byte
{
    /// <summary>Host sends file to device.</summary>
    Send = 0,
    /// <summary>Host receives file from device.</summary>
    Receive = 1,
}

/// <summary>Result of a file transfer operation.</summary>
public sealed class TransferResult
{
    /// <summary>
    /// Init-only, so a result cannot change once it is built.
    /// </summary>
    public bool Success { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, so it can be shown without a null check.
    /// </summary>
    public string ErrorMessage { get; init; } = string.Empty;
    public TransferDirection Direction { get; init; }
    public long BytesTransferred { get; init; }
    /// <summary>
    /// Together with StderrOutput, this holds the exit code and error output of an external
    /// process.
    /// </summary>
    public int ExitCode { get; init; }
    public string StderrOutput { get; init; } = string.Empty;
}
