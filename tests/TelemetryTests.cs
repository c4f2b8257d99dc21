/*
 * Samples with a live, non-demo Telemetry. GPU and drive readings arrive in the background after
 * construction, so those tests wait up to five seconds before asserting. Poll is what adds
 * readings to the histories, and a reading of -1 is left out.
 */
using System.Threading;
using Xunit;

namespace Yelly.Tests {
// Live sampling with the stand-ins of stubs/ in place, as the README's test command runs it.
public class TelemetryTests {
    [Fact]
    public void PollReadsThisMachinesMemoryAndNoCpuTemperature() {
        using (var telemetry = new Telemetry(false)) {
            telemetry.Poll();
            Snapshot s = telemetry.S;
            Assert.True(s.RamUsed > 0 && s.RamUsed < s.RamTotal, s.RamUsed + " of " + s.RamTotal);
            Assert.InRange(s.RamPct, 0, 100);
            // One poll gives a RAM history of exactly the current percentage.
            Assert.Equal(new[] { s.RamPct }, s.HRam.ToArray());
            Assert.Equal(-1, s.CpuTemp);
            Assert.Empty(s.HCpuTemp.ToArray());
        }
    }

    [Fact]
    public void GpuFieldsFollowNvidiaSmiLines() {
        using (var telemetry = new Telemetry(false)) {
            Snapshot s = telemetry.S;
            Assert.True(SpinWait.SpinUntil(() => s.GpuClock > 0, 5000));
            // The first line of stubs/nvidia-smi.csv; it reports no power draw.
            Assert.Equal("GeForce RTX 2050", s.GpuName);
            Assert.Equal(52, s.GpuTemp);
            Assert.Equal(-1, s.GpuPower);
            Assert.Equal(1245, s.GpuClock);
            telemetry.Poll();
            Assert.Equal(new[] { 52f }, s.HGpuTemp.ToArray());
            // The missing power draw, -1, adds nothing to its history.
            Assert.Empty(s.HGpuPower.ToArray());
        }
    }

    [Fact]
    public void FailedDriveQueryGivesReadyAndEmpty() {
        using (var telemetry = new Telemetry(false)) {
            Assert.False(telemetry.S.StorageReady);
            Assert.True(SpinWait.SpinUntil(() => telemetry.S.StorageReady, 5000));
            Assert.Empty(telemetry.S.Drives);
        }
    }
}
}
