/// <summary>
/// One ConnectionState per request byte, made on first lookup and kept, so what a request learns
/// about an id (its data length in Timeout) stays for later requests. A new entry carries only
/// its id in Level; its data length is not known yet, so it is marked IsConnected, which makes
/// the multi-id requests probe the id on its own first.
/// </summary>
internal sealed class Tables
{
    internal static readonly Tables CodeTable = new Tables();

    private readonly ConnectionState[] entries = new ConnectionState[byte.MaxValue + 1];

    internal ConnectionState GetEntry(byte id)
    {
        if (entries[id] == null)
            entries[id] = new ConnectionState { Level = id, IsConnected = true };
        return entries[id];
    }
}
