using System.Collections.Generic;

namespace Yelly {
// The most recent 60 samples of one reading (a minute at one sample a second), oldest dropped first.
class Hist {
    public const int Capacity = 60;
    readonly Queue<float> values = new Queue<float>();

    public void Add(float v) {
        values.Enqueue(v);
        if (values.Count > Capacity) values.Dequeue();
    }

    public float[] ToArray() { return values.ToArray(); }
}

}
