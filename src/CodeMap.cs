/// <summary>
/// Base of MethodCallInfo. Nothing reads the name it is given.
/// </summary>
internal class CodeMap
{
    internal CodeMap(string name)
    {
    }
}

/// <summary>
/// Bits of MethodCallInfo.flags; each value is the one its UsesFlag property is named after.
/// </summary>
[System.Flags]
internal enum fh
{
    ci_Cancelled = 16,
    ci_Response = 32,
    ci_Completed = 64,
    ci_Async = 128,
    ci_Pending = 256,
    ka_Forward = 512
}

/// <summary>
/// Element type of MethodCallInfo.entries; no member of it is used.
/// </summary>
internal class gb
{
}

/// <summary>
/// Element type of MethodCallInfo.descriptors; no member of it is used.
/// </summary>
internal class gd
{
}

/// <summary>
/// Type of MethodCallInfo.owner; no member of it is used.
/// </summary>
internal class fo
{
}
