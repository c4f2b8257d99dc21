/*
 * Reads settings.xml from the program's own folder, then runs the main window, passing the demo
 * flag to both the Telemetry and the form.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Yelly {
static class Program {
    /// <summary>
    /// "--demo" shows fixed values and reads no sensor.
    /// </summary>
    [STAThread]
    static void Main(string[] args) {
        bool demo = Array.IndexOf(args, "--demo") >= 0;
        Settings settings = Settings.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.xml"));
        Application.EnableVisualStyles();
        Application.Run(new MainForm(new Telemetry(demo), new AutopilotEngine(settings), demo));
    }
}
}
