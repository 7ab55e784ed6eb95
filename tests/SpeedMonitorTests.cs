using TheCommunicator.Models;
using TheCommunicator.Services;

namespace TheCommunicator.Tests;

public class SpeedMonitorTests
{
    private static List<SpeedSample> Samples(SpeedMonitor monitor, TimePeriod period)
    {
        var samples = new List<SpeedSample>();
        monitor.ForEachSample(period, (_, sample) => samples.Add(sample));
        return samples;
    }

    [Fact]
    public void Rates_come_from_counter_deltas_over_windows_of_the_ring()
    {
        var monitor = new SpeedMonitor();
        monitor.Sample(5000, 7000); // seeds the counters: a zero sample
        monitor.Sample(5100, 7050); // 100 and 50 bytes in 250 ms
        Assert.Equal([new(0, 0), new(400, 200)], Samples(monitor, TimePeriod.TenSeconds));

        // Past 1200 samples the oldest are overwritten; each sample i moved i bytes.
        monitor.Reset();
        for (long i = 0, total = 0; i < 1300; i++) monitor.Sample(total += i, 0);
        var all = Samples(monitor, TimePeriod.FiveMinutes);
        Assert.Equal(1200, all.Count);
        Assert.Equal(100 * 4, all[0].RxBytesPerSec);
        Assert.Equal(1299 * 4, all[^1].RxBytesPerSec);
        Assert.Equal(all.TakeLast(40), Samples(monitor, TimePeriod.TenSeconds));
        Assert.Equal(all.TakeLast(240), Samples(monitor, TimePeriod.OneMinute));
        Assert.Equal((1299 * 4, 0), monitor.GetMaxSpeed(TimePeriod.TenSeconds));
    }

    [Fact]
    public void A_transfer_is_spread_over_the_last_samples()
    {
        var monitor = new SpeedMonitor();
        for (int i = 0; i < 6; i++) monitor.Sample(0, 0);
        // The link's counter includes the transfer's bytes while they move, unevenly.
        foreach (var total in new long[] { 500, 1500, 3500, 4000 }) monitor.Sample(0, total);

        monitor.BackfillTransfer(isTx: true, bytes: 4000, numSamples: 4); // 4000 bytes in 1 s

        var samples = Samples(monitor, TimePeriod.TenSeconds);
        Assert.All(samples.Take(6), s => Assert.Equal(0, s.TxBytesPerSec));
        Assert.All(samples.Skip(6), s => Assert.Equal(new SpeedSample(0, 4000), s));

        // The counters were sampled already, so unchanged totals give no speed, not a negative one.
        monitor.Sample(0, 4000);
        Assert.Equal(new SpeedSample(0, 0), Samples(monitor, TimePeriod.TenSeconds)[^1]);
    }
}
