namespace TheCommunicator.Models;

/// <summary>Connection type: serial port or TCP.</summary>
public enum ConnectionType : byte { Serial, TCP }

/// <summary>Timestamping mode for received data.</summary>
public enum TimestampMode : byte { None, Simple, Extended, Delta }

/// <summary>Port name and description.</summary>
public sealed record PortInfo(string Name, string Description);
