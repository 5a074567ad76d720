/// <summary>
/// Base of MethodCallInfo. Nothing reads the name it is given.
/// </summary>
internal class MethodCallInfoBase
{
    internal MethodCallInfoBase(string name)
    {
    }
}

/// <summary>
/// Bits of MethodCallInfo.flags; each is read and set through the property named after it (ci_Response through IsResponse).
/// </summary>
[System.Flags]
internal enum MethodCallFlags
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
internal class MethodCallEntry
{
}

/// <summary>
/// Element type of MethodCallInfo.descriptors; no member of it is used.
/// </summary>
internal class MethodCallDescriptor
{
}

/// <summary>
/// Type of MethodCallInfo.owner; no member of it is used.
/// </summary>
internal class MethodCallOwner
{
}
