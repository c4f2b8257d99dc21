using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Yelly {
// The autopilot's rules, read from settings.xml beside the program. TempOn and TempOff are in °C.
public class Settings {
    public bool       Autopilot;
    public List<Rule> Rules = new List<Rule>();
    public bool       BatteryRule;
    public bool       TempRule;
    public int        TempOn;
    public int        TempOff;

    /// <summary>
    /// A missing file gives the field defaults, with every rule off.
    /// </summary>
    public static Settings Load(string path) {
        if (!File.Exists(path)) return new Settings();
        using (FileStream stream = File.OpenRead(path))
            return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream);
    }
}

}
