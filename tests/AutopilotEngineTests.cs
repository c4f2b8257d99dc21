/*
 * Tests AutopilotEngine.Evaluate, which returns the cool-mode state to set or null to leave the
 * user's choice, and the trigger and description it records. A default Snapshot acts as on AC with
 * no temperature reading; a demo Telemetry's snapshot acts as on battery at 80%.
 */
using System.Diagnostics;
using Xunit;

namespace Yelly.Tests {
public class AutopilotEngineTests {
    static readonly Snapshot OnAcCold = new Snapshot();

    [Fact]
    public void AutopilotOffLeavesTheUsersChoice() {
        var engine = new AutopilotEngine(new Settings { BatteryRule = true });
        Assert.Null(engine.Evaluate(new Telemetry(true).S, false));
        Assert.Equal(TriggerReason.Manual, engine.ActiveTrigger);
        Assert.Equal("Manual", engine.ActiveDescription);
    }

    [Fact]
    public void AppRuleMatchesARunningProcessAndDisableWinsOverBattery() {
        // The test process itself is the running app; written in upper case with ".EXE", the rule
        // still has to match it.
        string exe = Process.GetCurrentProcess().ProcessName.ToUpperInvariant() + ".EXE";
        var settings = new Settings { Autopilot = true, BatteryRule = true };
        settings.Rules.Add(new Rule { Exe = "not-running-anywhere" });
        settings.Rules.Add(new Rule { Exe = exe });
        var engine = new AutopilotEngine(settings);
        Assert.Equal(true, engine.Evaluate(OnAcCold, false));
        Assert.Equal(TriggerReason.ProcessRule, engine.ActiveTrigger);

        // The engine sees this change to the settings it was given on the next call; on battery,
        // the app rule still wins and turns cool mode off.
        settings.Rules[1].Disable = true;
        Assert.Equal(false, engine.Evaluate(new Telemetry(true).S, true));
        Assert.Equal("App Running: " + exe + " (Boost Requested)", engine.ActiveDescription);
    }

    [Fact]
    public void BatteryRuleTurnsCoolModeOnOnBattery() {
        var engine = new AutopilotEngine(new Settings { Autopilot = true, BatteryRule = true });
        Assert.Equal(true, engine.Evaluate(new Telemetry(true).S, false));
        Assert.Equal(TriggerReason.BatteryRule, engine.ActiveTrigger);
        Assert.Equal("On Battery (80%)", engine.ActiveDescription);
        Assert.Null(engine.Evaluate(OnAcCold, false));
    }

    [Fact]
    public void TemperatureRuleHasHysteresis() {
        var engine = new AutopilotEngine(new Settings { Autopilot = true, TempRule = true, TempOn = 90, TempOff = 75 });
        Assert.Equal(true, engine.Evaluate(new Snapshot { CpuTemp = 90 }, false));
        Assert.Equal(TriggerReason.TemperatureThreshold, engine.ActiveTrigger);
        // Between the two thresholds the state is kept, so 80 °C returns null.
        Assert.Null(engine.Evaluate(new Snapshot { CpuTemp = 80 }, true));
        // At TempOff with cool mode already off nothing changes; the next call, with it on, turns
        // it off.
        Assert.Null(engine.Evaluate(new Snapshot { CpuTemp = 75 }, false));
        Assert.Equal(false, engine.Evaluate(new Snapshot { CpuTemp = 75 }, true));
        Assert.Equal("Cooled Down: 75°C (<= 75°C)", engine.ActiveDescription);
        // With no temperature reading, the rule sets nothing.
        Assert.Null(engine.Evaluate(OnAcCold, true));
    }
}
}
