/*
 * Checks Settings.Load both on the settings.xml in the test's base directory and on a fresh
 * Guid-named path that does not exist.
 */
using System;
using System.IO;
using Xunit;

namespace Yelly.Tests {
public class SettingsTests {
    [Fact]
    public void ShippedFileTurnsTheRulesOn() {
        Settings settings = Settings.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml"));
        Assert.True(settings.Autopilot && settings.BatteryRule && settings.TempRule);
        Assert.Equal(90, settings.TempOn);
        Assert.Equal(75, settings.TempOff);
        Assert.Empty(settings.Rules);
    }

    [Fact]
    public void MissingFileTurnsEverythingOff() {
        Settings settings = Settings.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml"));
        Assert.False(settings.Autopilot || settings.BatteryRule || settings.TempRule);
        Assert.Empty(settings.Rules);
    }
}
}
