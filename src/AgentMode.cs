using UnityEngine;

/// <summary>
/// Bit flags: Disabled and Stopped combine; None (also named Run) is no flag, and Still is Stopped.
/// </summary>
[System.Flags]
public enum AgentMode
{
    None     = 0,
    Disabled = 1 << 0,
    Stopped  = 1 << 1,
    Run      = None,
    Still    = Stopped
}
