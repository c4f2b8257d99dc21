namespace Yelly {
// One app rule of settings.xml: while Exe runs, cool mode goes on, or off when Disable is set.
public class Rule {
    /// <summary>
    /// The executable's name as the user wrote it, with or without ".exe".
    /// </summary>
    public string Exe;
    public bool   Disable;
}

}
