using System;

/// <summary>
/// Copied by value; receivers cast data back to the type the sender stored.
/// </summary>
public struct NetworkEvent 
{
    public byte what;        // A byte value assigned to Constants.Events to describe the type of event
    public Object data;      // An object pointer used to messily convey any extra data
    public int sender;       // Either the provided playerID (done in code) or the Photon sender's ID.
    }
