namespace TheCommunicator.Models;

/// <summary>Speed sample taken at regular intervals (250ms).</summary>
public record struct SpeedSample(double RxBytesPerSec, double TxBytesPerSec);

/// <summary>Time period for speedometer display.</summary>
public enum TimePeriod : byte { TenSeconds, OneMinute, FiveMinutes }
