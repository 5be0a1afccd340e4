using MelroZo.WebFilter.Core.Bandwidth;

namespace MelroZo.WebFilter.Tests.Core;

[Collection("CoreStatic")]
public class BandwidthTests
{
    [Fact]
    public void Limiter_DelaysPastBurstAndRefillsOverTime()
    {
        var lim = new BandwidthLimiter(uploadBps: 100_000, downloadBps: 0);
        Assert.True(lim.HasAnyLimit);
        Assert.Equal(TimeSpan.Zero, lim.ReserveInbound(1_000_000));

        // 0.25 s burst = 25 kB of tokens, then 100 kB/s.
        Assert.InRange(lim.ReserveOutbound(50_000).TotalSeconds, 0.2, 0.3);
        Assert.InRange(lim.ReserveOutbound(50_000).TotalSeconds, 0.7, 0.8);

        var refill = new BandwidthLimiter(100_000, 0);
        Assert.Equal(TimeSpan.Zero, refill.ReserveOutbound(25_000));
        Assert.True(refill.ReserveOutbound(10_000) > TimeSpan.Zero);
        Thread.Sleep(300);
        Assert.Equal(TimeSpan.Zero, refill.ReserveOutbound(10_000));

        lim.Reconfigure(0, 0);
        Assert.False(lim.HasAnyLimit);
        Assert.Equal(TimeSpan.Zero, lim.ReserveOutbound(1_000_000));
    }

    [Fact]
    public void RateMeter_ReportsTotalsAndSmoothedRate()
    {
        var (up0, down0) = InternetRateMeter.Totals();
        InternetRateMeter.Snapshot();
        InternetRateMeter.Record(true, 50_000);
        InternetRateMeter.Record(false, 200_000);
        InternetRateMeter.Record(false, 0);

        Assert.Equal((up0 + 50_000, down0 + 200_000), InternetRateMeter.Totals());
        Thread.Sleep(450);
        var (up, down) = InternetRateMeter.Snapshot();
        Assert.True(up > 0 && down > up, $"{up}/{down}");
    }
}
