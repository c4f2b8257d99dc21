namespace Yelly {
// Which of the autopilot's rules set the cool mode last; Manual when none did.
enum TriggerReason { Manual, ProcessRule, BatteryRule, TemperatureThreshold }

}
