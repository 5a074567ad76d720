/// <summary>
/// One PidEntry per request byte, made on first lookup and kept, so what a request learns
/// about an id (its data length in DataLength) stays for later requests. A new entry carries only
/// its id in Id; its data length is not known yet, so it is marked NeedsProbe, which makes
/// the multi-id requests probe the id on its own first.
/// </summary>
internal sealed class Tables
{
    internal static readonly Tables CodeTable = new Tables();

    private readonly PidEntry[] entries = new PidEntry[byte.MaxValue + 1];

    internal PidEntry GetEntry(byte id)
    {
        if (entries[id] == null)
            entries[id] = new PidEntry { Id = id, NeedsProbe = true };
        return entries[id];
    }
}
