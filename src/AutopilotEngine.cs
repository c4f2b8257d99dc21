/*
 * Decides on each call whether cool mode should be switched on (true), switched off (false) or
 * left as it is (null). It walks an ordered chain: app rules, then the battery rule, then the
 * temperature rule, and the first rule that fires wins. Every path through Evaluate records a
 * trigger kind and a display text, which ActiveTrigger and ActiveDescription expose until the next
 * call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Yelly {

// Autopilot engine managing safe power mode states
class AutopilotEngine {
    readonly Settings _settings;
    string _matchedExe = null;
    bool _matchedDisable = false;

    public TriggerReason ActiveTrigger { get { return _activeTrigger; } }
    public string ActiveDescription { get { return _activeDescription; } }

    TriggerReason _activeTrigger;
    string _activeDescription = "Manual";

    public AutopilotEngine(Settings settings) {
        _settings = settings;
    }

    // Evaluates trigger rules and returns the target coolMode state
    public bool? Evaluate(Snapshot snap, bool currentCoolMode) {
        // With autopilot off, no rule is consulted and null tells the caller to leave the mode
        // alone.
        if (!_settings.Autopilot) {
            _activeTrigger = TriggerReason.Manual;
            _activeDescription = "Manual";
            return null;
        }

        // 1. App Rules
        if (_settings.Rules.Count > 0) {
            // The process list is taken only when a rule exists, and once per call for all rules.
            HashSet<string> running = GetRunningProcessNames();
            foreach (Rule r in _settings.Rules) {
                if (String.IsNullOrEmpty(r.Exe)) continue;
                // Names are reduced to the form ProcessName uses, with no extension and
                // lowercased: " Game.EXE" becomes "game" for the lookup.
                string name = r.Exe.Trim();
                if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    name = name.Substring(0, name.Length - 4);
                if (running.Contains(name.ToLowerInvariant())) {
                    _matchedExe = r.Exe;
                    _matchedDisable = r.Disable;
                    _activeTrigger = TriggerReason.ProcessRule;
                    _activeDescription = r.Disable
                        ? "App Running: " + r.Exe + " (Boost Requested)"
                        : "App Running: " + r.Exe + " (CoolMode Enforced)";
                    // Rules are checked in list order and the first running match wins; a Disable
                    // rule returns false, asking for cool mode off.
                    return !r.Disable;
                }
            }
        }

        // 2. Battery Rule
        if (_settings.BatteryRule && !snap.OnAC && snap.Battery > 0) {
            _activeTrigger = TriggerReason.BatteryRule;
            _activeDescription = "On Battery (" + snap.Battery + "%)";
            return true;
        }

        // 3. Temperature Rule
        if (_settings.TempRule && snap.CpuTemp > 0) {
            if (snap.CpuTemp >= _settings.TempOn) {
                _activeTrigger = TriggerReason.TemperatureThreshold;
                _activeDescription = "High Temp: " + snap.CpuTemp + "°C (>= " + _settings.TempOn + "°C)";
                return true;
            } else if (currentCoolMode && snap.CpuTemp <= _settings.TempOff) {
                _activeTrigger = TriggerReason.TemperatureThreshold;
                _activeDescription = "Cooled Down: " + snap.CpuTemp + "°C (<= " + _settings.TempOff + "°C)";
                return false;
            }
        }

        _activeTrigger = TriggerReason.Manual;
        _activeDescription = "Manual / Idle";
        return null;
    }

    static HashSet<string> GetRunningProcessNames() {
        HashSet<string> set = new HashSet<string>();
        try {
            foreach (Process p in Process.GetProcesses()) {
                // A process that exits or denies access while being read is skipped; if
                // enumeration itself fails the set stays partial or empty and no app rule matches.
                try { set.Add(p.ProcessName.ToLowerInvariant()); } catch { }
            }
        } catch { }
        return set;
    }
}
}
