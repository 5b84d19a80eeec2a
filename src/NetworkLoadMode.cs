/// <summary>
/// Indicates how to handle loading a new scene over the network.
/// </summary>
public enum NetworkLoadMode {

    /// <summary>
    /// Send the load message and return control immediately.
    /// </summary>
    Async,

    /// <summary>
    /// Send the load message and BLOCK until the level is loaded.
    /// </summary>
    Sync
}
