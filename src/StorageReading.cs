using System;

namespace Yelly {
// One "Storage Details" row, merged from two WMI classes: MSFT_PhysicalDisk (model,
// capacity, SSD/HDD) and MSFT_StorageReliabilityCounter (temperature, wear). Temperature and
// wear are -1 when the drive - a USB enclosure, say - wouldn't report them. All of it is
// re-read every 15 s.
class StorageReading {
    public string Name;
    public string Type;
    public long   SizeBytes;
    /// <summary>
    /// Stays -1 unless a reliability row for this drive supplied a value; -1 means not reported.
    /// </summary>
    public int    Temperature = -1;
    public int    TemperatureMax = -1;
    public int    Wear = -1;
    public int    PowerOnHours = -1;
}

}
