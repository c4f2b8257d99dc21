using System.Diagnostics;

namespace Yelly {
// One logical processor's row; either counter is null when it could not be opened.
class ProcessorReading {
    public string             Name;
    public PerformanceCounter LoadCounter;
    public PerformanceCounter ClockCounter;
    public float              Load = -1;
    public float              MHz = -1;
}

}
