using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

/// <summary>
/// Resolves assembly references from the resources embedded in
/// this assembly.
/// </summary>
internal static class AssemblyResolver
{
    /// <summary>
    /// Lock object guarding the denied assembly list.
    /// </summary>
    private static object syncRoot;

    /// <summary>
    /// Data store containing assembly names that should be denied
    /// due to prior failures.
    /// </summary>
    private static Dictionary<string, bool> deniedAssemblies;

    /// <summary>
    /// Maps assembly names to the resources that contain them.
    /// </summary>
    private static Dictionary<string, string> assemblyResources;

    /// <summary>
    /// Maps assembly names to the resources that contain their symbols.
    /// </summary>
    private static Dictionary<string, string> symbolResources;

    /// <summary>
    /// Keys must match the lowercase, culture-prefixed form built in LoadFromResources or lookups
    /// miss. The symbol map starts empty, so resolved assemblies load without symbols unless an
    /// entry is added.
    /// </summary>
    static AssemblyResolver()
    {
        syncRoot = new object();
        assemblyResources = new Dictionary<string, string>();
        deniedAssemblies = new Dictionary<string, bool>();
        assemblyResources.Add(StringTable.bup(24636), StringTable.bup(25066));
        assemblyResources.Add(StringTable.bup(24981), StringTable.bup(24905));
        symbolResources = new Dictionary<string, string>();
    }

    /// <summary>
    /// This method returns the name field from the culture information
    /// </summary>
    /// <param name="cultureInfo">Used to hold culture information</param>
    private static string GetCultureName(global::System.Globalization.CultureInfo cultureInfo)
    {
        // A null culture maps to the empty string, so a name without culture and one with the
        // invariant culture compare equal.
        global::System.Globalization.CultureInfo culture;
        string name;
        culture = cultureInfo;
        if (culture != null)
        {
            name = culture.Name;
        }
        else
        {
            name = "";
        }
        return name;
    }

    /// <summary>
    /// This method locates the requested assembly among the loaded ones
    /// </summary>
    /// <param name="requestedName">Used to hold assembly name</param>
    private static Assembly FindLoadedAssembly(AssemblyName requestedName)
    {
        Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();

        for (int index = ConstantProvider.buv(1); index < assemblies.Length; index += ConstantProvider.buv(3))
        {
            Assembly assembly = assemblies[index];
            AssemblyName loadedName = assembly.GetName();
            // Matches on simple name and culture only, ignoring case, version and public key
            // token, so a loaded assembly of any version satisfies the request.
            if (string.Equals(loadedName.Name, requestedName.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(AssemblyResolver.GetCultureName(loadedName.CultureInfo), AssemblyResolver.GetCultureName(requestedName.CultureInfo), StringComparison.OrdinalIgnoreCase))
            {
                return assembly;
            }
        }
        return null;
    }

    /// <summary>
    /// This method copies the contents of one stream to another
    /// </summary>
    /// <param name="source">Source stream</param>
    /// <param name="target">Target stream</param>
    private static void CopyStream(Stream source, Stream target)
    {
        byte[] buffer = new byte[ConstantProvider.buv(337)];
        int size;
        // Read returns zero only at end of stream, which ends the copy.
        while ((size = source.Read(buffer, ConstantProvider.buv(1), buffer.Length)) > 0)
        {
            target.Write(buffer, ConstantProvider.buv(1), size);
        }
    }

    /// <summary>
    /// This method locates the requested resource object from 
    /// our binary file
    /// </summary>
    /// <param name="resourceName">Used to hold the resource name</param>
    private static Stream OpenResource(string resourceName)
    {
        Assembly assembly;
        assembly = Assembly.GetExecutingAssembly();

        // Compressed resources are inflated into memory because DeflateStream cannot seek or
        // report Length, which ReadAll needs. A missing compressed resource makes the
        // DeflateStream constructor throw instead of returning null.
        if (resourceName.EndsWith(StringTable.bup(24821)))
        {
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            using (DeflateStream inflater = new DeflateStream(stream, CompressionMode.Decompress))
            {
                MemoryStream memory = new MemoryStream();
                CopyStream(inflater, memory);
                // CopyStream leaves the position at the end, so it is reset before the stream is
                // handed back; the caller disposes it.
                memory.Position = ConstantProvider.buv(1);
                return memory;
            }
        }
        // A missing uncompressed resource yields null, which callers treat as not found.
        return assembly.GetManifestResourceStream(resourceName);
    }

    /// <summary>
    /// This method loads the requested resource object from 
    /// our binary file
    /// </summary>
    /// <param name="map">Maps assembly names to resource names</param>
    private static Stream OpenMappedResource(Dictionary<string, string> map, string key)
    {
        string resourceName;
        if (map.TryGetValue(key, out resourceName))
        {
            return AssemblyResolver.OpenResource(resourceName);
        }
        return null;
    }

    /// <summary>
    /// This method reads the assembly contents of the requested assembly
    /// resource object 
    /// </summary>
    /// <param name="source">Used to hold source stream</param>
    private static byte[] ReadAll(Stream source)
    {
        byte[] assemblyData;
        // The buffer is sized from Length, so the stream must be seekable.
        assemblyData = new byte[source.Length];
        source.Read(assemblyData, ConstantProvider.buv(1), assemblyData.Length);

        return assemblyData;
    }

    /// <summary>
    /// This method resolves the requested assembly from 
    /// our resources
    /// </summary>
    /// <param name="assemblyMap">Used to hold the lookup source</param>
    /// <param name="symbolMap">Used to hold the symbol source</param>
    /// <param name="requestedName">Used to hold the assembly name</param>
    private static Assembly LoadFromResources(Dictionary<string, string> assemblyMap, Dictionary<string, string> symbolMap, AssemblyName requestedName)
    {
        byte[] assemblyData, symbolData;

        string resourceKey = requestedName.Name.ToLowerInvariant();

        if (requestedName.CultureInfo != null && !string.IsNullOrEmpty(requestedName.CultureInfo.Name))
        {
            // Satellite assemblies are keyed by culture name, a separator and the lowercase simple
            // name, which keeps them apart from the neutral assembly.
            resourceKey = requestedName.CultureInfo.Name + StringTable.bup(24677) + resourceKey;
        }

        using (Stream assemblyStream = AssemblyResolver.OpenMappedResource(assemblyMap, resourceKey))
        {
            if (assemblyStream == null)
            {
                // With no mapped resource, returning null lets ResolveAssembly record the name as
                // denied.
                return null;
            }
            assemblyData = AssemblyResolver.ReadAll(assemblyStream);
        }

        using (Stream symbolStream = AssemblyResolver.OpenMappedResource(symbolMap, resourceKey))
        {
            if (symbolStream != null)
            {
                symbolData = AssemblyResolver.ReadAll(symbolStream);
                return Assembly.Load(assemblyData, symbolData);
            }
        }
        return Assembly.Load(assemblyData);
    }

    /// <summary>
    /// This method is used as a callback during the event sequence
    /// for a failure to resolve an assembly reference
    /// </summary>
    /// <param name="sender">Used to hold invocation source</param>
    /// <param name="args">Used to hold resolution event</param>
    public static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
    {
        object lockObject;
        bool lockTaken;
        AssemblyName requestedName;
        Assembly assembly;

        lockObject = AssemblyResolver.syncRoot;
        lockTaken = ConstantProvider.buv(1) != 0;
        try
        {
            // Monitor.Enter requires the flag to be false on entry and sets it once the lock is
            // held, so the finally block releases only a lock that was taken.
            Monitor.Enter(lockObject, ref lockTaken);
            // Names that failed before return at once without reading resources again. The lock
            // covers only dictionary access; lookup and loading run outside it.
            if (AssemblyResolver.deniedAssemblies.ContainsKey(args.Name))
            {
                return null;
            }
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(lockObject);
            }
        }

        requestedName = new AssemblyName(args.Name);
        // Resources are read only when no matching assembly is already loaded in the domain.
        assembly = AssemblyResolver.FindLoadedAssembly(requestedName);
        if (assembly != null)
        {
            return assembly;
        }

        assembly = AssemblyResolver.LoadFromResources(AssemblyResolver.assemblyResources, AssemblyResolver.symbolResources, requestedName);
        if (assembly == null)
        {
            lockObject = AssemblyResolver.syncRoot;
            lockTaken = ConstantProvider.buv(1) != 0;
            try
            {
                Monitor.Enter(lockObject, ref lockTaken);
                // The denial is keyed by the full requested name string, so a request whose text
                // differs in version or culture is tried again.
                AssemblyResolver.deniedAssemblies[args.Name] = ConstantProvider.buv(3) != 0;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }
            }
            // When the requested name carries the flag bits tested here, a plain load by name is
            // still attempted. The name stays denied, so later requests for it return null before
            // reaching this point.
            if (((int)requestedName.Flags & ConstantProvider.buv(75)) != 0)
            {
                assembly = Assembly.Load(requestedName);
            }
        }
        return assembly;
    }
}

/// <summary>
/// Per-call state. Each boolean property sets or clears one bit of flags and leaves the other bits
/// unchanged.
/// </summary>
internal sealed class MethodCallInfo : MethodCallInfoBase
{
    public MethodCallFlags flags;

    public MethodCallEntry[] entries;

    public MethodCallDescriptor[] descriptors;

    public int limit;

    public long offset;

    public object state;

    public object context;

    public string sourceName;

    public bool isComplete;

    public bool isCached;

    public string targetName;

    internal MethodCallOwner owner;

    internal MethodBase method;

    public bool IsResponse
    {
        get
        {
            return (this.flags & MethodCallFlags.ci_Response) == MethodCallFlags.ci_Response;
        }
        set
        {
            if (value)
            {
                this.flags |= MethodCallFlags.ci_Response;
                return;
            }
            this.flags &= ~MethodCallFlags.ci_Response;
        }
    }

    public bool IsCompleted
    {
        get
        {
            return (this.flags & MethodCallFlags.ci_Completed) == MethodCallFlags.ci_Completed;
        }
        set
        {
            if (value)
            {
                this.flags |= MethodCallFlags.ci_Completed;
                return;
            }
            this.flags &= ~MethodCallFlags.ci_Completed;
        }
    }

    public bool IsCancelled
    {
        get
        {
            return (this.flags & MethodCallFlags.ci_Cancelled) == MethodCallFlags.ci_Cancelled;
        }
        set
        {
            if (value)
            {
                this.flags |= MethodCallFlags.ci_Cancelled;
                return;
            }
            this.flags &= ~MethodCallFlags.ci_Cancelled;
        }
    }

    public bool IsPending
    {
        get
        {
            return (this.flags & MethodCallFlags.ci_Pending) == MethodCallFlags.ci_Pending;
        }
        set
        {
            if (value)
            {
                this.flags |= MethodCallFlags.ci_Pending;
                return;
            }
            this.flags &= ~MethodCallFlags.ci_Pending;
        }
    }

    public bool IsForward
    {
        get
        {
            return (this.flags & MethodCallFlags.ka_Forward) == MethodCallFlags.ka_Forward;
        }
        set
        {
            if (value)
            {
                this.flags |= MethodCallFlags.ka_Forward;
                return;
            }
            this.flags &= ~MethodCallFlags.ka_Forward;
        }
    }

    public bool IsAsync
    {
        get
        {
            return (this.flags & MethodCallFlags.ci_Async) == MethodCallFlags.ci_Async;
        }
        set
        {
            if (value)
            {
                this.flags |= MethodCallFlags.ci_Async;
                return;
            }
            this.flags &= ~MethodCallFlags.ci_Async;
        }
    }

    public MethodCallInfo(string name) : base(name)
    {
        // Every new instance starts with a limit of 8.
        this.limit = 8;
    }
}
