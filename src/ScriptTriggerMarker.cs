/// <summary>
/// Fires eventName on scripted, replicated by default, or only on the owner when replicated is off.
/// </summary>
public class ScriptTriggerMarker : ItemMarker
{
    public Scriptable scripted;
    public string eventName;
    public bool replicated = true;

    public void Trigger()
    {
        if (replicated)
            scripted.ScriptEvent(eventName);
        else
            scripted.ScriptEventOnOwner(eventName);
    }
}
