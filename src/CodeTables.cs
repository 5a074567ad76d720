/// <summary>
/// One ChannelState per request byte, made on first lookup and kept, so what a request learns
/// about an id (its data length in Timeout) stays for later requests. A new entry carries only
/// its id in Priority; its data length is not known yet, so it is marked IsActive, which makes
/// the multi-id requests probe the id on its own first.
/// </summary>
internal sealed class CodeTables
{
    internal static readonly CodeTables CodeTable = new CodeTables();

    private readonly ChannelState[] entries = new ChannelState[byte.MaxValue + 1];

    internal ChannelState GetEntry(byte id)
    {
        if (entries[id] == null)
            entries[id] = new ChannelState { Priority = id, IsActive = true };
        return entries[id];
    }
}
