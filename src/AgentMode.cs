using UnityEngine;

/// <summary>
/// Bit flags: Disabled and Stopped combine, and zero has no named member.
/// </summary>
[System.Flags]
public enum AgentMode
{
    Disabled = 1 << 0,
    Stopped  = 1 << 1
}
