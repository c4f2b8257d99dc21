/*
 * Keeps one shared Snapshot, S, filled from three threads of work. The constructor opens the
 * performance counters, starts a long-running GPU query process whose output events write GPU
 * fields as lines arrive, and starts a timer that re-reads storage over WMI. The caller must
 * invoke Poll periodically to refresh CPU, RAM and battery and to append to the history buffers.
 * Dispose stops the timer, releases the counters and kills the child process, and it is also
 * hooked to process exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace Yelly {

// Sampling. CPU temperature comes from the first ACPI thermal zone, which reports kelvin in
// whole steps and can read a degree or two off the package temperature.
//
//  GPU .... one long-lived nvidia-smi process in CSV loop mode (no fork per tick), found
//           on PATH.
//  Load ... "% Processor Utility" - it reaches above 100 when the chip is boosting past its
//           nominal clock, which "% Processor Time" never does. Frequency is the same
//           performance-counter set.
//  RAM .... GlobalMemoryStatusEx.
//  Battery  SystemInformation.PowerStatus.
class Telemetry : IDisposable {
    /// <summary>
    /// Each counter stays null when its category or instance is missing, and Poll checks each one
    /// before reading.
    /// </summary>
    PerformanceCounter tz, load, freq;
    Process smi;
    System.Threading.Timer driveTimer;
    /// <summary>
    /// 0 or 1, swapped with Interlocked so that two timer callbacks never poll drives at once.
    /// </summary>
    int drivePollActive;

    [DllImport("kernel32.dll")]
    static extern bool GlobalMemoryStatusEx([In, Out] MemStatus s);

    [StructLayout(LayoutKind.Sequential)]
    class MemStatus {
        /// <summary>
        /// The API requires the struct size up front: two uints (8 bytes) plus seven ulongs (56
        /// bytes) make 64.
        /// </summary>
        public uint Length = 64;
        public uint Load;
        public ulong TotalPhys, AvailPhys, TotalPage, AvailPage, TotalVirt, AvailVirt, AvailExt;
    }

    public readonly Snapshot S = new Snapshot();

    public Telemetry(bool demo) {
        // Demo mode returns before any counter, process or timer is created, so Dispose only finds
        // nulls.
        if (demo) { FillDemo(); return; }
        S.CpuName = CpuNameFromRegistry();
        try {
            string[] zones = new PerformanceCounterCategory("Thermal Zone Information").GetInstanceNames();
            if (zones.Length > 0)
                tz = Counter("Thermal Zone Information", "Temperature", zones[0]);
        } catch { }
        load = Counter("Processor Information", "% Processor Utility", "_Total");
        freq = Counter("Processor Information", "Processor Frequency", "_Total");
        try {
            foreach (string instance in new PerformanceCounterCategory("Processor Information").GetInstanceNames()) {
                // Aggregate instances such as "_Total" and "0,_Total" are skipped; per-processor
                // names such as "0,3" are kept.
                if (instance == "_Total" || instance.EndsWith(",_Total", StringComparison.OrdinalIgnoreCase)) continue;
                PerformanceCounter l = Counter("Processor Information", "% Processor Utility", instance);
                PerformanceCounter f = Counter("Processor Information", "Processor Frequency", instance);
                // A processor is listed if at least one of its two counters opened; Poll tolerates
                // the other being null.
                if (l != null || f != null)
                    S.Processors.Add(new ProcessorReading { Name = instance, LoadCounter = l, ClockCounter = f });
            }
        } catch { }
        StartSmi();
        // The first drive poll runs after 1 s and then every 15 s on a thread-pool thread.
        driveTimer = new System.Threading.Timer(PollDrives, null, 1000, 15000);
        // Ensures the child GPU process is killed even when Dispose is never called explicitly.
        AppDomain.CurrentDomain.ProcessExit += delegate { Dispose(); };
    }

    void PollDrives(object state) {
        // If the previous poll is still inside WMI, this tick is dropped rather than queued.
        if (Interlocked.Exchange(ref drivePollActive, 1) != 0) return;
        try {
            var reliability = new Dictionary<string, StorageReading>(StringComparer.OrdinalIgnoreCase);
            using (ManagementObjectSearcher q = new ManagementObjectSearcher("root\\Microsoft\\Windows\\Storage",
                    "SELECT DeviceId, Temperature, TemperatureMax, Wear, PowerOnHours FROM MSFT_StorageReliabilityCounter")) {
                using (ManagementObjectCollection rows = q.Get()) {
                    foreach (ManagementObject row in rows) using (row) {
                        string id = Convert.ToString(row["DeviceId"], CultureInfo.InvariantCulture);
                        if (String.IsNullOrEmpty(id)) continue;
                        var reading = new StorageReading();
                        reading.Temperature    = SensorValue(row["Temperature"]);
                        reading.TemperatureMax = SensorValue(row["TemperatureMax"]);
                        reading.Wear           = SensorValue(row["Wear"]);
                        // Power-on hours may be any non-negative int, unlike the byte-sized
                        // readings capped at 254.
                        reading.PowerOnHours   = SensorValue(row["PowerOnHours"], Int32.MaxValue);
                        reliability[id] = reading;
                    }
                }
            }

            var list = new List<StorageReading>();
            using (ManagementObjectSearcher q = new ManagementObjectSearcher("root\\Microsoft\\Windows\\Storage",
                    "SELECT DeviceId, FriendlyName, Size, MediaType FROM MSFT_PhysicalDisk")) {
                using (ManagementObjectCollection rows = q.Get()) {
                    foreach (ManagementObject row in rows) using (row) {
                        string id = Convert.ToString(row["DeviceId"], CultureInfo.InvariantCulture);
                        StorageReading sensor;
                        // Disks without a matching reliability row, or with a null id, get -1 for
                        // all four sensor fields.
                        reliability.TryGetValue(id ?? "", out sensor);
                        list.Add(new StorageReading {
                            Name = CleanDriveName(Convert.ToString(row["FriendlyName"], CultureInfo.InvariantCulture)),
                            Type = MediaType(row["MediaType"]),
                            SizeBytes = SafeSize(row["Size"]),
                            Temperature = sensor == null ? -1 : sensor.Temperature,
                            TemperatureMax = sensor == null ? -1 : sensor.TemperatureMax,
                            Wear = sensor == null ? -1 : sensor.Wear,
                            PowerOnHours = sensor == null ? -1 : sensor.PowerOnHours
                        });
                    }
                }
            }
            // The whole list is replaced at once, so readers on other threads see either the old
            // list or the new one.
            S.Drives = list;
        } catch {
            S.Drives = new List<StorageReading>();
        } finally {
            // Set even when the query failed, so readers can tell that the first poll has
            // finished.
            S.StorageReady = true;
            Interlocked.Exchange(ref drivePollActive, 0);
        }
    }

    /// <summary>
    /// For example, 40 gives 40, 255 gives -1, and null gives -1.
    /// </summary>
    static int SensorValue(object value, int max = 254) {
        try {
            if (value == null) return -1;
            int raw = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            // Keeps 0 to max (254 for the byte-sized readings); negative or larger values, and
            // anything unconvertible, become -1.
            return raw >= 0 && raw <= max ? raw : -1;
        } catch { return -1; }
    }

    static long SafeSize(object value) {
        try { return value == null ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture); }
        catch { return 0; }
    }

    static string MediaType(object value) {
        try {
            int type = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            switch (type) {
                // Any other code, or an unconvertible value, is shown as a generic "Drive".
                case 3: return "HDD"; case 4: return "SSD"; case 5: return "SCM"; default: return "Drive";
            }
        }
        catch { return "Drive"; }
    }

    static string CleanDriveName(string name) {
        if (!String.IsNullOrWhiteSpace(name))
            return Regex.Replace(name.Trim(), @"\s+", " ");
        return "Unknown physical drive";
    }

    static PerformanceCounter Counter(string cat, string name, string inst) {
        // The first NextValue on a rate counter reads as 0, so priming it here makes Poll's first
        // sample real; any failure yields null.
        try { var c = new PerformanceCounter(cat, name, inst, true); c.NextValue(); return c; }
        catch { return null; }
    }

    static string CpuNameFromRegistry() {
        try {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0")) {
                string n = Convert.ToString(key.GetValue("ProcessorNameString"));
                // Strips (R), (TM) and (tm) and cuts from " CPU" or " with " to the end: "Brand(R)
                // Model(TM) X CPU @ 2.60GHz" becomes "Brand Model X". A missing key or value ends
                // in the catch and yields "".
                n = Regex.Replace(n, @"\((R|TM|tm)\)|\s+CPU.*$|\s+with .*$", "");
                return Regex.Replace(n, @"\s+", " ").Trim();
            }
        } catch { return ""; }
    }

    void StartSmi() {
        try {
            var psi = new ProcessStartInfo("nvidia-smi",
                "--query-gpu=name,temperature.gpu,utilization.gpu,power.draw,memory.used,memory.total,clocks.sm,fan.speed "
                + "--format=csv,noheader,nounits -lms 1500");
            psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true;
            smi = Process.Start(psi);
            // The handler runs on a background thread, so GPU fields change concurrently with
            // Poll's reads.
            smi.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { OnSmiLine(e.Data); };
            smi.BeginOutputReadLine();
        } catch { smi = null; }
    }

    void OnSmiLine(string line) {
        if (String.IsNullOrEmpty(line)) return;
        string[] f = line.Split(',');
        // Lines with fewer than the eight queried fields are ignored.
        if (f.Length < 8) return;
        // Removes the vendor prefix so only the model name is shown.
        S.GpuName = f[0].Trim().Replace("NVIDIA ", "");
        S.GpuTemp = (int)Num(f[1]);
        S.GpuLoad = Num(f[2]);
        S.GpuPower = Num(f[3]);
        S.GpuMemUsed = Num(f[4]);
        S.GpuMemTotal = Num(f[5]);
        S.GpuClock = Num(f[6]);
        S.GpuFan = (int)Num(f[7]);
    }
    /// <summary>
    /// A non-numeric field such as N/A becomes -1, which Push later leaves out of the histories.
    /// </summary>
    static float Num(string s) { float v; return float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : -1f; }

    /// <summary>
    /// Each source is read in its own try block, so one failing sensor leaves its last value in
    /// place and does not stop the others.
    /// </summary>
    public void Poll() {
        try {
            if (tz != null) {
                // The counter reports kelvin: 345 K becomes 72 °C.
                float k = tz.NextValue();
                // 200-420 K is the sane window; outside it the sensor is starting up
                // or reporting nothing, and the sample is dropped.
                if (k > 200f && k < 420f) S.CpuTemp = (int)Math.Round(k - 273.15f);
            }
        } catch { }
        // Utility can read above 100 while boosting; the stored load is clamped, so 130 becomes
        // 100.
        try { if (load != null) S.CpuLoad = Math.Max(0, Math.Min(100, load.NextValue())); } catch { }
        try { if (freq != null) S.CpuMHz = freq.NextValue(); } catch { }
        foreach (ProcessorReading processor in S.Processors) {
            try { if (processor.LoadCounter != null) processor.Load = Math.Max(0, Math.Min(100, processor.LoadCounter.NextValue())); } catch { }
            try { if (processor.ClockCounter != null) processor.MHz = processor.ClockCounter.NextValue(); } catch { }
        }
        MemStatus m = new MemStatus();
        if (GlobalMemoryStatusEx(m)) {
            // Bytes to GiB: 17179869184 gives 16.
            S.RamTotal = m.TotalPhys / (1024f * 1024 * 1024);
            S.RamUsed = (m.TotalPhys - m.AvailPhys) / (1024f * 1024 * 1024);
            S.RamPct = m.Load;
        }
        try {
            var p = System.Windows.Forms.SystemInformation.PowerStatus;
            S.OnAC = p.PowerLineStatus != System.Windows.Forms.PowerLineStatus.Offline;
            S.BatteryRemainingSeconds = p.BatteryLifeRemaining;
            // -1 means no usable reading, either no battery or a fraction above 1; otherwise 0.8
            // becomes 80.
            S.Battery = (p.BatteryChargeStatus & System.Windows.Forms.BatteryChargeStatus.NoSystemBattery) != 0 || p.BatteryLifePercent > 1f
                        ? -1 : (int)Math.Round(p.BatteryLifePercent * 100f);
        } catch { }

        // Push drops negative values, so -1 readings never enter the graphs.
        Push(S.HCpuTemp, S.CpuTemp); Push(S.HGpuTemp, S.GpuTemp); Push(S.HCpuLoad, S.CpuLoad);
        Push(S.HCpuMHz, S.CpuMHz); Push(S.HGpuLoad, S.GpuLoad); Push(S.HGpuPower, S.GpuPower); Push(S.HRam, S.RamPct);
        // Peak, sum and count only take positive temperatures, so 0 readings before the first
        // valid sample do not count.
        if (S.CpuTemp > 0) {
            S.PeakCpu = Math.Max(S.PeakCpu, S.CpuTemp);
            S.SumCpu += S.CpuTemp;
            S.NCpu++;
        }
        if (S.GpuTemp > 0) S.PeakGpu = Math.Max(S.PeakGpu, S.GpuTemp);
    }
    static void Push(Hist h, float v) { if (v >= 0) h.Add(v); }

    void FillDemo() {
        S.CpuName = "13th Gen Intel Core i5-13420H"; S.GpuName = "GeForce RTX 2050";
        S.CpuTemp = 71; S.GpuTemp = 58; S.GpuFan = -1; S.Battery = 80; S.OnAC = false;
        S.CpuLoad = 23f; S.CpuMHz = 2053f; S.RamPct = 71f; S.RamUsed = 11.2f; S.RamTotal = 15.7f;
        // Eight demo cores get loads from 8 to 36 and clocks from 1800 to 2500 MHz in equal steps.
        for (int i = 0; i < 8; i++) S.Processors.Add(new ProcessorReading {
            Name = "0," + i, Load = 8 + i * 4, MHz = 1800 + i * 100
        });
        S.GpuLoad = 12f; S.GpuPower = 28f; S.GpuClock = 1245f; S.GpuMemUsed = 412; S.GpuMemTotal = 4096;
        // These give a running average of 27200 / 400 = 68 °C.
        S.PeakCpu = 92; S.PeakGpu = 66; S.SumCpu = 27200; S.NCpu = 400;
        // Every history is filled to capacity with sine and cosine waves, so the graphs start
        // full.
        for (int i = 0; i < Hist.Capacity; i++) {
            double t = Math.Sin(i / 6.0);
            S.HCpuTemp.Add((float)(70 + 8 * t)); S.HGpuTemp.Add((float)(58 + 3 * Math.Cos(i / 5.0)));
            S.HCpuLoad.Add((float)(25 + 18 * Math.Sin(i / 3.0))); S.HCpuMHz.Add((float)(2400 + 600 * t));
            S.HGpuLoad.Add((float)(12 + 8 * Math.Sin(i / 4.0))); S.HGpuPower.Add((float)(26 + 6 * Math.Cos(i / 7.0)));
            S.HRam.Add((float)(70 + 2 * t));
        }
    }

    public void Dispose() {
        // The timer goes first so no new drive poll starts while the other resources are released.
        try { if (driveTimer != null) driveTimer.Dispose(); } catch { }
        try { if (tz != null) tz.Dispose(); } catch { }
        try { if (load != null) load.Dispose(); } catch { }
        try { if (freq != null) freq.Dispose(); } catch { }
        foreach (ProcessorReading processor in S.Processors) {
            try { if (processor.LoadCounter != null) processor.LoadCounter.Dispose(); } catch { }
            try { if (processor.ClockCounter != null) processor.ClockCounter.Dispose(); } catch { }
        }
        // Only a running child is killed; the reference is cleared either way.
        try { if (smi != null && !smi.HasExited) smi.Kill(); } catch { }
        smi = null;
    }
}
}
