using TheCommunicator.Models;

namespace TheCommunicator.Services;

/// <summary>
/// Rolling buffer of speed samples sampled at 250ms intervals.
/// Stores up to 1200 samples (5 minutes at 250ms).
/// Provides aggregated data for 10s, 1m, and 5m views.
/// </summary>
public sealed class SpeedMonitor
{
    /// <summary>
    /// Ring buffer: _writePos is the next slot to write, so the newest sample sits at _writePos - 1
    /// and the oldest filled one at _writePos - _count.
    /// </summary>
    private readonly SpeedSample[] _buffer = new SpeedSample[MaxSamples];
    private int _writePos;
    private int _count;
    private long _prevRx;
    private long _prevTx;
    private bool _firstSample = true;

    /// <summary>Total samples stored (up to MaxSamples).</summary>
    public const int MaxSamples = 1200; // 5 minutes at 250ms

    /// <summary>Sample interval in milliseconds.</summary>
    public const int SampleIntervalMs = 250;

    /// <summary>
    /// Called periodically (every 250ms) with cumulative byte counters.
    /// Computes bytes/sec from delta since last sample.
    /// </summary>
    public void Sample(long totalRx, long totalTx)
    {
        // The first call has no previous totals, so it records a zero sample and only seeds the
        // counters; a delta taken from zero would show all earlier traffic as one spike.
        if (_firstSample)
        {
            _prevRx = totalRx;
            _prevTx = totalTx;
            _firstSample = false;
            _buffer[_writePos] = new SpeedSample(0, 0);
        }
        else
        {
            var deltaRx = totalRx - _prevRx;
            var deltaTx = totalTx - _prevTx;
            _prevRx = totalRx;
            _prevTx = totalTx;

            // Convert bytes per sample to bytes/sec (samples are 250ms = 4 per sec)
            _buffer[_writePos] = new SpeedSample(
                deltaRx * (1000.0 / SampleIntervalMs),
                deltaTx * (1000.0 / SampleIntervalMs));
        }

        // Wraps so the 1201st sample overwrites the oldest; _count stops at MaxSamples.
        _writePos = (_writePos + 1) % MaxSamples;
        if (_count < MaxSamples) _count++;
    }

    /// <summary>
    /// Backfill speed data for a completed file transfer.
    /// Distributes the transfer bytes evenly across the last N samples,
    /// so the speedometer reflects that data moved during the transfer.
    /// </summary>
    public void BackfillTransfer(bool isTx, long bytes, int numSamples)
    {
        if (numSamples == 0 || bytes == 0 || _count == 0)
            return;

        // Spreads the bytes over the transfer's duration, e.g. 40,000 bytes over 40 samples (10 s)
        // gives 4,000 bytes/sec.
        var bytesPerSecond = bytes / (numSamples * SampleIntervalMs / 1000.0);
        // Only as many slots as hold data are overwritten; the rate is still taken from
        // numSamples, so the sum of rewritten samples can fall short of bytes.
        var actualSamples = Math.Min(numSamples, _count);

        for (int i = 0; i < actualSamples; i++)
        {
            // Walks backwards from the newest sample; adding MaxSamples before the modulo keeps
            // the index from going negative.
            int pos = (_writePos + MaxSamples - 1 - i) % MaxSamples;
            if (isTx)
                _buffer[pos].TxBytesPerSec = bytesPerSecond;
            else
                _buffer[pos].RxBytesPerSec = bytesPerSecond;
        }
    }

    /// <summary>Reset all samples (e.g. on disconnect/clear).</summary>
    public void Reset()
    {
        Array.Clear(_buffer);
        _writePos = 0;
        _count = 0;
        _prevRx = 0;
        _prevTx = 0;
        _firstSample = true;
    }

    /// <summary>Number of samples needed for the given period.</summary>
    public int SamplesForPeriod(TimePeriod period) => period switch
    {
        TimePeriod.TenSeconds => 40,      // 10s / 0.25s = 40
        TimePeriod.OneMinute => 240,      // 60s / 0.25s = 240
        TimePeriod.FiveMinutes => MaxSamples, // 300s / 0.25s = 1200
        _ => 40,
    };

    /// <summary>
    /// Visit each sample in the given period, from oldest to newest.
    /// Callback receives (index, sample).
    /// </summary>
    public void ForEachSample(TimePeriod period, Action<int, SpeedSample> callback)
    {
        int needed = Math.Min(SamplesForPeriod(period), _count);
        // Adding MaxSamples keeps the start index non-negative, e.g. _writePos 10 and needed 40
        // give start 1170.
        int start = (_writePos - needed + MaxSamples) % MaxSamples;
        for (int i = 0; i < needed; i++)
        {
            int pos = (start + i) % MaxSamples;
            callback(i, _buffer[pos]);
        }
    }

    /// <summary>Get maximum receive and transmit speeds in a period (for Y axis scaling).</summary>
    public (double MaxRx, double MaxTx) GetMaxSpeed(TimePeriod period)
    {
        // Starting at zero means an empty buffer, or one with no traffic, returns (0, 0), so
        // callers scaling an axis must handle a zero maximum.
        double maxRx = 0, maxTx = 0;
        ForEachSample(period, (_, s) =>
        {
            maxRx = Math.Max(maxRx, s.RxBytesPerSec);
            maxTx = Math.Max(maxTx, s.TxBytesPerSec);
        });
        return (maxRx, maxTx);
    }
}
