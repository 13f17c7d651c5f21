/*
 * Feeds setup-script output lines to Milestones.Observe and checks Label and PercentComplete.
 * Banners select a weighted phase and only move forward, package and percent lines fill the
 * current phase, and Finish jumps to 100. In each case shown, Observe returns true where a line
 * changes the reading and false where it does not.
 */
using Xunit;

// Weights run 6, 3, 3, 1, 3, 30, 10, 10, 2, 3, 20, ... out of 124.
public class MilestonesTests
{
    [Fact]
    public void BannersMoveForwardInRunOrderOnly()
    {
        var m = new Milestones();
        // Lines before the first banner are ignored.
        Assert.False(m.Observe("Collecting numpy"));
        Assert.Equal("Starting", m.Label);
        Assert.Equal(0, m.PercentComplete);

        Assert.True(m.Observe("==> Installing CUDA PyTorch (cu124) into .venv"));
        Assert.Equal("Installing PyTorch (about 2.5 GB)", m.Label);
        // The PyTorch phase starts after weights 6+3+3+1+3 = 16, and 16/124 = 12.9 shows as 12, so
        // the percent is truncated.
        Assert.Equal(12, m.PercentComplete); // 16 / 124

        // An earlier banner does not move the bar back.
        Assert.False(m.Observe("==> Locating a suitable Python (3.10 - 3.12)"));
        Assert.Equal("Installing PyTorch (about 2.5 GB)", m.Label);

        // A line that names two banners counts as the later one.
        Assert.True(m.Observe("Setup complete! Main runtime imports OK"));
        Assert.Equal("Validating the runtime", m.Label);
    }

    [Fact]
    public void PackageLinesFillAPhase()
    {
        var m = new Milestones();
        m.Observe("==> Installing CUDA PyTorch");
        for (int i = 0; i < 30; i++) m.Observe("  Collecting torch");
        // Collecting lines add to the phase until 20 of them reach the 0.6 cap. 34/124 = 27.4,
        // which shows as 27.
        Assert.Equal(27, m.PercentComplete); // (16 + 30 * 0.6) / 124: capped after 20 lines
        Assert.True(m.Observe("Installing collected packages: torch"));
        Assert.Equal(31, m.PercentComplete); // (16 + 30 * 0.75) / 124
        Assert.True(m.Observe("Successfully installed torch-2.5.1"));
        // 46/124 = 37.1, which shows as 37.
        Assert.Equal(37, m.PercentComplete); // (16 + 30) / 124
        // Once the phase is full, more Collecting lines change nothing.
        Assert.False(m.Observe("Collecting more"));
        Assert.Equal(37, m.PercentComplete);
    }

    [Fact]
    public void PercentReadings()
    {
        var m = new Milestones();
        // This line opens the phase that starts at 71 (16+30+10+10+2+3) and has weight 20.
        m.Observe("    Installing torch 2.4.0 (cu121) for Seed-VC...");
        // A carriage-return record holds every tick; the last one counts.
        Assert.True(m.Observe("Receiving objects:  90% (9/10)\rReceiving objects:  50% (5/10)"));
        // 81/124 = 65.3, which shows as 65. The 90% tick earlier in the same record is overridden.
        Assert.Equal(65, m.PercentComplete); // (71 + 20 * 0.5) / 124
        m.Observe(" 75%|#######   | 3/4");
        Assert.Equal(69, m.PercentComplete); // (71 + 20 * 0.75) / 124
        // 999% is out of range and is ignored.
        Assert.False(m.Observe("Fetching 4 files: 999%"));
        Assert.Equal(69, m.PercentComplete);
    }

    [Fact]
    public void FinishShowsComplete()
    {
        var m = new Milestones();
        m.Observe("==> Installing voice models");
        m.Finish();
        Assert.Equal("Complete", m.Label);
        Assert.Equal(100, m.PercentComplete);
        // After Finish, no line moves the reading.
        Assert.False(m.Observe("runtime imports OK"));
    }
}
