using System.Collections.Generic;

namespace Yelly {
// The latest readings and their histories. -1 means no reading: a sensor that is never read keeps
// it, and Telemetry.Push keeps it out of the histories.
class Snapshot {
    public string CpuName, GpuName;
    public int    CpuTemp = -1, GpuTemp = -1, GpuFan = -1, Battery = -1, BatteryRemainingSeconds = -1;
    public int    PeakCpu = -1, PeakGpu = -1, NCpu;
    public long   SumCpu;
    public float  CpuLoad = -1, CpuMHz = -1, RamPct = -1, RamUsed = -1, RamTotal = -1;
    public float  GpuLoad = -1, GpuPower = -1, GpuClock = -1, GpuMemUsed = -1, GpuMemTotal = -1;
    /// <summary>
    /// True until a power status says otherwise, as Telemetry counts an unknown power line as AC.
    /// </summary>
    public bool   OnAC = true;
    /// <summary>
    /// False until the first drive poll has finished, even when it found none.
    /// </summary>
    public bool   StorageReady;
    public List<ProcessorReading> Processors = new List<ProcessorReading>();
    public List<StorageReading>   Drives = new List<StorageReading>();
    public readonly Hist HCpuTemp = new Hist(), HGpuTemp = new Hist(), HCpuLoad = new Hist(), HCpuMHz = new Hist(),
                         HGpuLoad = new Hist(), HGpuPower = new Hist(), HRam = new Hist();
}

}
