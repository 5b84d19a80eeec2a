/// <summary>
/// Options to define how Photon Cache is used. Used in PhotonNetwork.Instantiate.
/// </summary>
public enum EventCaching : byte
{
    /// <summary>Default value, ensures the buffer is cleared.</summary>
    DoNotCache = 0,

    /// <summary>No longer supported.</summary>
    [System.Obsolete]
    MergeCache = 1,

    /// <summary>No longer supported.</summary>
    [System.Obsolete]
    ReplaceCache = 2,

    /// <summary>No longer supported.</summary>
    [System.Obsolete]
    RemoveCache = 3,

    /// <summary>For rpcs or instantiates, this adds the item to the buffered events of the room. This buffered event will be sent to any client that joins afterwards (also known as "late joiners"). Items in the room's cache are sent to joining clients before anything else. There are some downsides though: the items sent are sent in one block and contents are combined. The sender will include its previously sent messages, too. </summary>
    AddToRoomCache = 4,

    /// <summary>For events, this adds the item to all clients, incuding the sender, in the room cache (see: AddToRoomCache). As a result, this event will be sent to any client that joins afterwards (also known as "late joiners"). For RPCs, this combines AddToRoomCache with MasterClientOnly as receiver-group: RPCs are sent only to the Master Client well after the sender (even if it's the MC itself) and cached for late joiners to get as well.</summary>
    AddToRoomCacheGlobal = 5,

    /// <summary>Removes events of the same "type" and RaiseEventOptions.Receivers from the room's cache.</summary>
    RemoveFromRoomCache = 6,

    /// <summary>Removes all events/rpcs for a  player. Will only affect events with receivers: All or Other.</summary>
    RemoveFromRoomCacheForActorsLeft = 7,

    /// <summary>Operation feature: add slice marker (called index) to the sent list of messages and RCPs</summary>
    SliceIncreaseIndex = 10,

    /// <summary>Operation feature: add a marker (called index) to the messages and RCPs list to start resend at </summary>
    SliceSetIndex = 11,

    /// <summary>Operation feature: throw away all buffered messages up to and including this index</summary>
    SlicePurgeIndex = 12,

    /// <summary>Operation feature: throw away all buffered messages up to and including the given index, then reset the marker </summary>
    SlicePurgeUpToIndex = 13
}
