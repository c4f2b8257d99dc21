/*
 * Opens the window in demo mode, runs one tick and checks the text of every control, which is
 * gathered recursively from the control tree.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace Yelly.Tests {
public class MainFormTests {
    static IEnumerable<Control> Descendants(Control parent) {
        return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
    }

    [Fact]
    public void DemoWindowShowsTheSnapshotAndTheAutopilotsChoice() {
        var settings = new Settings { Autopilot = true, BatteryRule = true };
        using (var form = new MainForm(new Telemetry(true), new AutopilotEngine(settings), true)) {
            form.Tick();
            string shown = string.Join("\n", Descendants(form).Select(c => c.Text));
            Assert.Contains("average 68 °C", shown);
            // A colon follows each processor name, so this counts the demo processor rows named
            // "0," and a digit; eight are expected.
            Assert.Equal(8, Regex.Matches(shown, @"0,\d:").Count);
            Assert.Contains("fan n/a", shown);
            Assert.Contains("On Battery (80%)", shown);
            Assert.True(Descendants(form).OfType<CheckBox>().Single().Checked);
        }
    }
}
}
