/// <summary>
/// One PidInfo per request byte, made on first lookup and kept, so what a request learns
/// about an id (its DataLength) stays for later requests. A new entry carries only its Id; its
/// data length is not known yet, so it is marked IsActive, which makes
/// the multi-id requests probe the id on its own first.
/// </summary>
internal sealed class CodeTables
{
    internal static readonly CodeTables CodeTable = new CodeTables();

    private readonly PidInfo[] entries = new PidInfo[byte.MaxValue + 1];

    internal PidInfo GetEntry(byte id)
    {
        if (entries[id] == null)
            entries[id] = new PidInfo { Id = id, IsActive = true };
        return entries[id];
    }
}
