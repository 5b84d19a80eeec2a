using UnityEngine;
using System.Collections.Generic;

using System.Reflection.Emit;

#region Grid
//Grid holds agents according to their protocol : signal ids
// Grid will be the data structure containing all our Signals agents (which inherit from Signals interface)
public static class SignalGrid {
    // This equal list of <T> type where type (T) inherits from Signals interface  
    static class TypedList<T> where T : Signals {
        /// <summary>
        /// Each closed generic TypedList&lt;T&gt; has its own static list, so every agent type gets
        /// a separate registry.
        /// </summary>
        public static List<T>     list = new List<T>(16);
    }
    // Makes sure the list for the given type exists
    public static void WarmUp<T>() where T : Signals {
        if (TypedList<T>.list == null) {
            TypedList<T>.list = new List<T>(16);
        }
    }
    // Get the list of all agents of the given type
    public static List<T> List<T>() where T : Signals {
        return TypedList<T>.list;
    }
    // Adds a new agent
    public static void Add<T>(T x) where T:Signals {TypedList<T>.list.Add(x);}
    // removes
    public static void Remove<T>(T x) where T:Signals {TypedList<T>.list.Remove(x);}
    // Routes the signal to the first agent whose netID matches the low 16 bits of data
    public static void Route<T>(int data) where T:Signals {
        // The low 16 bits of data pick the agent's netID and the rest is the payload; e.g. (5 <<
        // 16) | 42 sends 5 to agent 42. The payload uses an arithmetic shift, so negative data
        // gives a negative payload.
        List<T> z = TypedList<T>.list;
        for (int i = 0, j = z.Count; i < j; ++i) {
            T t = z[i];
            if(t.netID == (data & 0xFFFF)) {z[i].OnSignal(data >> 16);break;} //route to one agent, implied 1-1
        }       
    }
    /// <summary>
    /// Same decoding as Route, but it keeps scanning and signals every agent with that netID.
    /// </summary>
    public static void RouteToAll<T>(int data) where T:Signals {
        List<T> z = TypedList<T>.list;
        for (int i = 0, j = z.Count; i < j; ++i) {
            T t = z[i];
            if(t.netID == (data & 0xFFFF)) {z[i].OnSignal(data >> 16);} //route to every matching agent
        }
    }
}
#endregion
