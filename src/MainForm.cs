/*
 * Builds the monitoring window and drives it from a one-second timer. Each tick polls the
 * Telemetry unless in demo and asks the AutopilotEngine for a cool-mode target from the current
 * checkbox state. It then writes the snapshot into the labels of the left column and invalidates
 * the form, so OnPaint redraws seven history charts to the right. Both the labels and the charts
 * read Telemetry.S, and the form disposes the Telemetry when it closes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Yelly {
// The main window. Once a second it polls (never in demo), lets the autopilot set cool mode, and
// shows the snapshot: readings as text in the left column, histories as line charts beside it.
class MainForm : Form {
    readonly Telemetry telemetry;
    readonly AutopilotEngine autopilot;
    readonly bool demo;
    /// <summary>
    /// A Windows Forms timer, so ticks run on the UI thread and Tick can set control text directly.
    /// </summary>
    readonly Timer timer = new Timer { Interval = 1000 };
    /// <summary>
    /// The user's own switch, which the autopilot sets when one of its rules fires.
    /// </summary>
    readonly CheckBox coolMode = new CheckBox { Text = "Cool mode", AutoSize = true };
    readonly Label trigger = NewLabel(), cpu = NewLabel(), memory = NewLabel(), gpu = NewLabel(), peaks = NewLabel(),
                   storage = NewLabel();
    readonly FlowLayoutPanel column = new FlowLayoutPanel {
        Dock = DockStyle.Left, Width = 420, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true
    };

    public MainForm(Telemetry telemetry, AutopilotEngine autopilot, bool demo) {
        this.telemetry = telemetry; this.autopilot = autopilot; this.demo = demo;
        // ResizeRedraw repaints the whole form on resize, so the charts rescale to the new client
        // size.
        Text = "Yelly"; ClientSize = new Size(900, 660); DoubleBuffered = true; ResizeRedraw = true;
        column.Controls.AddRange(new Control[] { coolMode, trigger, cpu, memory, gpu, peaks, storage });
        Controls.Add(column);
        timer.Tick += delegate { Tick(); };
        // The timer stops before the Telemetry is disposed, so no later tick reaches it.
        FormClosed += delegate { timer.Stop(); telemetry.Dispose(); };
        // One tick before the timer starts fills the window at once, not a second later.
        Tick();
        timer.Start();
    }

    static Label NewLabel() { return new Label { AutoSize = true, Margin = new Padding(4, 4, 4, 8) }; }

    internal void Tick() {
        // Poll must not be called on a demo Telemetry.
        if (!demo) telemetry.Poll();
        bool? target = autopilot.Evaluate(telemetry.S, coolMode.Checked);
        // Null leaves the user's choice.
        if (target.HasValue) coolMode.Checked = target.Value;
        ShowSnapshot(telemetry.S);
        Invalidate();
    }

    void ShowSnapshot(Snapshot s) {
        trigger.Text = "Autopilot: " + autopilot.ActiveDescription;
        var text = new StringBuilder();
        text.AppendLine("CPU " + NameText(s.CpuName));
        text.AppendLine(Reading(s.CpuTemp, " °C") + "   load " + Reading(s.CpuLoad, " %") + "   " + Reading(s.CpuMHz, " MHz"));
        foreach (ProcessorReading p in s.Processors)
            text.AppendLine("  " + p.Name + ":   load " + Reading(p.Load, " %") + "   " + Reading(p.MHz, " MHz"));
        cpu.Text = text.ToString();

        memory.Text = "RAM " + Reading(s.RamUsed, "") + " / " + Reading(s.RamTotal, " GB") + " (" + Reading(s.RamPct, " %") + ")\n"
            + "Battery " + Reading(s.Battery, " %") + (s.OnAC ? ", on AC" : ", on battery") + ", remaining "
            + (s.BatteryRemainingSeconds < 0 ? "n/a" : TimeSpan.FromSeconds(s.BatteryRemainingSeconds).ToString(@"h\:mm"));

        gpu.Text = "GPU " + NameText(s.GpuName) + "\n" + Reading(s.GpuTemp, " °C") + "   load " + Reading(s.GpuLoad, " %") + "   "
            + Reading(s.GpuPower, " W") + "   " + Reading(s.GpuClock, " MHz") + "\nmemory " + Reading(s.GpuMemUsed, "") + " / "
            + Reading(s.GpuMemTotal, " MB") + "   fan " + Reading(s.GpuFan, " %");

        // The sum is cast to float so the average keeps its fraction: 680 over 10 samples shows 68
        // °C, and no samples shows n/a.
        peaks.Text = "CPU peak " + Reading(s.PeakCpu, " °C") + ", average "
            + (s.NCpu > 0 ? Reading((float)s.SumCpu / s.NCpu, " °C") : "n/a") + "   GPU peak " + Reading(s.PeakGpu, " °C");

        // The builder still holds the CPU text, which its label already has.
        text.Clear();
        text.AppendLine("Storage Details");
        if (!s.StorageReady) text.AppendLine("reading…");
        else if (s.Drives.Count == 0) text.AppendLine("no drives found");
        foreach (StorageReading d in s.Drives)
            text.AppendLine("  " + d.Name + " (" + d.Type + ", " + (d.SizeBytes / 1e9).ToString("0") + " GB):   "
                + Reading(d.Temperature, " °C") + ", max " + Reading(d.TemperatureMax, " °C") + ", wear "
                + Reading(d.Wear, " %") + ", " + Reading(d.PowerOnHours, " h") + " on");
        storage.Text = text.ToString();
    }

    /// <summary>
    /// -1, or any negative value, is no reading.
    /// </summary>
    static string Reading(float value, string unit) { return value < 0 ? "n/a" : value.ToString("0.#") + unit; }

    static string NameText(string name) { return String.IsNullOrEmpty(name) ? "n/a" : name; }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Snapshot s = telemetry.S;
        Hist[] histories = { s.HCpuTemp, s.HGpuTemp, s.HCpuLoad, s.HCpuMHz, s.HGpuLoad, s.HGpuPower, s.HRam };
        string[] titles = { "CPU °C", "GPU °C", "CPU load %", "CPU MHz", "GPU load %", "GPU W", "RAM %" };
        // The seven charts share the height below an 8-pixel margin: at 660 pixels each slot is
        // (660 - 8) / 7 = 93, drawn 85 high after the gap.
        int left = column.Width + 8, height = (ClientSize.Height - 8) / histories.Length;
        for (int i = 0; i < histories.Length; i++)
            DrawChart(e.Graphics, new Rectangle(left, 8 + i * height, ClientSize.Width - left - 8, height - 8), titles[i],
                      histories[i].ToArray());
    }

    /// <summary>
    /// The newest value stands at the right edge; the vertical scale spans the values shown.
    /// </summary>
    void DrawChart(Graphics g, Rectangle area, string title, float[] values) {
        g.DrawRectangle(Pens.Silver, area);
        g.DrawString(values.Length > 0 ? title + "   " + values[values.Length - 1].ToString("0.#") : title, Font,
                     Brushes.Black, area.X + 2, area.Y + 2);
        // DrawLines needs at least two points, so a single value shows only as the figure in the
        // title.
        if (values.Length < 2) return;
        // span is at least 1 so a flat history does not divide by zero; 18 pixels at the top are
        // kept for the title.
        float min = values.Min(), span = Math.Max(values.Max() - min, 1f), top = area.Y + 18, plot = area.Bottom - 2 - top;
        var points = new PointF[values.Length];
        for (int i = 0; i < values.Length; i++)
            points[i] = new PointF(area.Right - (values.Length - 1 - i) * (area.Width - 1f) / (Hist.Capacity - 1),
                                   area.Bottom - 2 - (values[i] - min) / span * plot);
        g.DrawLines(Pens.SteelBlue, points);
    }
}
}
