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
    /// <param name="ci">Used to hold culture information</param>
    private static string GetCultureName(global::System.Globalization.CultureInfo ci)
    {
        // A null culture maps to the empty string, so a name without culture and one with the
        // invariant culture compare equal.
        global::System.Globalization.CultureInfo psClassInfo;
        string psName;
        psClassInfo = ci;
        if (psClassInfo != null)
        {
            psName = psClassInfo.Name;
        }
        else
        {
            psName = "";
        }
        return psName;
    }

    /// <summary>
    /// This method locates the requested assembly among the loaded ones
    /// </summary>
    /// <param name="an">Used to hold assembly name</param>
    private static global::System.Reflection.Assembly FindLoadedAssembly(global::System.Reflection.AssemblyName an)
    {
        global::System.Reflection.Assembly[] psAssemblies = global::System.AppDomain.CurrentDomain.GetAssemblies();

        for (int index = ConstantProvider.buv(1); index < psAssemblies.Length; index += ConstantProvider.buv(3))
        {
            global::System.Reflection.Assembly psAssembly2 = psAssemblies[index];
            AssemblyName an2 = psAssembly2.GetName();
            // Matches on simple name and culture only, ignoring case, version and public key
            // token, so a loaded assembly of any version satisfies the request.
            if (global::System.String.Equals(an2.Name, an.Name, global::System.StringComparison.OrdinalIgnoreCase) && global::System.String.Equals(AssemblyResolver.GetCultureName(an2.CultureInfo), AssemblyResolver.GetCultureName(an.CultureInfo), global::System.StringComparison.OrdinalIgnoreCase))
            {
                return psAssembly2;
            }
        }
        return null;
    }

    /// <summary>
    /// This method copies the contents of one stream to another
    /// </summary>
    /// <param name="s">Source stream</param>
    /// <param name="t">Target stream</param>
    private static void CopyStream(Stream s, Stream t)
    {
        byte[] psBuffer = new byte[ConstantProvider.buv(337)];
        int psSize;
        // Read returns zero only at end of stream, which ends the copy.
        while ((psSize = s.Read(psBuffer, ConstantProvider.buv(1), psBuffer.Length)) > 0)
        {
            t.Write(psBuffer, ConstantProvider.buv(1), psSize);
        }
    }

    /// <summary>
    /// This method locates the requested resource object from 
    /// our binary file
    /// </summary>
    /// <param name="rn">Used to hold the resource name</param>
    private static Stream OpenResource(string rn)
    {
        global::System.Reflection.Assembly psAssembly;
        Stream psStream;
        psAssembly = System.Reflection.Assembly.GetExecutingAssembly();

        // Compressed resources are inflated into memory because DeflateStream cannot seek or
        // report Length, which ReadAll needs. A missing compressed resource makes the
        // DeflateStream constructor throw instead of returning null.
        if (rn.EndsWith(StringTable.bup(24821)))
        {
            using (Stream stream = psAssembly.GetManifestResourceStream(rn))
            using (DeflateStream dz = new DeflateStream(stream, CompressionMode.Decompress))
            {
                MemoryStream psMemory = new MemoryStream();
                CopyStream(dz, psMemory);
                // CopyStream leaves the position at the end, so it is reset before the stream is
                // handed back; the caller disposes it.
                psMemory.Position = ConstantProvider.buv(1);
                psStream = psMemory;
                return psStream;
            }
        }
        // A missing uncompressed resource yields null, which callers treat as not found.
        return psAssembly.GetManifestResourceStream(rn);
    }

    /// <summary>
    /// This method loads the requested resource object from 
    /// our binary file
    /// </summary>
    /// <param name="rn">Used to hold the resource name</param>
    private static Stream OpenMappedResource(Dictionary<string, string> rn, string on)
    {
        string psResource;
        if (rn.TryGetValue(on, out psResource))
        {
            return AssemblyResolver.OpenResource(psResource);
        }
        return null;
    }

    /// <summary>
    /// This method reads the assembly contents of the requested assembly
    /// resource object 
    /// </summary>
    /// <param name="s">Used to hold source stream</param>
    private static byte[] ReadAll(Stream s)
    {
        byte[] psAssemblyData;
        // The buffer is sized from Length, so the stream must be seekable.
        psAssemblyData = new byte[s.Length];
        s.Read(psAssemblyData, ConstantProvider.buv(1), psAssemblyData.Length);

        return psAssemblyData;
    }

    /// <summary>
    /// This method resolves the requested assembly from 
    /// our resources
    /// </summary>
    /// <param name="ls">Used to hold the lookup source</param>
    /// <param name="ps">Used to hold the symbol source</param>
    /// <param name="aname">Used to hold the assembly name</param>
    private static global::System.Reflection.Assembly LoadFromResources(Dictionary<string, string> ls, Dictionary<string, string> ps, global::System.Reflection.AssemblyName aname)
    {
        byte[] psAssemblyData, psDefaultAssemblyData;

        string pRes = aname.Name.ToLowerInvariant();

        if (aname.CultureInfo != null && !string.IsNullOrEmpty(aname.CultureInfo.Name))
        {
            // Satellite assemblies are keyed by culture name, a separator and the lowercase simple
            // name, which keeps them apart from the neutral assembly.
            pRes = aname.CultureInfo.Name + StringTable.bup(24677) + pRes;
        }

        using (Stream mApp2 = AssemblyResolver.OpenMappedResource(ls, pRes))
        {
            if (mApp2 == null)
            {
                // With no mapped resource, returning null lets ResolveAssembly record the name as
                // denied.
                return null;
            }
            psAssemblyData = AssemblyResolver.ReadAll(mApp2);
        }

        using (Stream mApp3 = AssemblyResolver.OpenMappedResource(ps, pRes))
        {
            if (mApp3 != null)
            {
                psDefaultAssemblyData = AssemblyResolver.ReadAll(mApp3);
                return global::System.Reflection.Assembly.Load(psAssemblyData, psDefaultAssemblyData);
            }
        }
        return global::System.Reflection.Assembly.Load(psAssemblyData);
    }

    /// <summary>
    /// This method is used as a callback during the event sequence
    /// for a failure to resolve an assembly reference
    /// </summary>
    /// <param name="s">Used to hold invocation source</param>
    /// <param name="ev">Used to hold resolution event</param>
    public static global::System.Reflection.Assembly ResolveAssembly(object s, global::System.ResolveEventArgs ev)
    {
        object psSenderObject;
        bool psFirstDenial;
        global::System.Reflection.AssemblyName psAssemblyName;
        global::System.Reflection.Assembly psAssembly;

        psSenderObject = AssemblyResolver.syncRoot;
        psFirstDenial = ConstantProvider.buv(1) != 0;
        try
        {
            // Monitor.Enter requires the flag to be false on entry and sets it once the lock is
            // held, so the finally block releases only a lock that was taken.
            Monitor.Enter(psSenderObject, ref psFirstDenial);
            // Names that failed before return at once without reading resources again. The lock
            // covers only dictionary access; lookup and loading run outside it.
            if (AssemblyResolver.deniedAssemblies.ContainsKey(ev.Name))
            {
                return null;
            }
        }
        finally
        {
            if (psFirstDenial)
            {
                Monitor.Exit(psSenderObject);
            }
        }

        psAssemblyName = new AssemblyName(ev.Name);
        // Resources are read only when no matching assembly is already loaded in the domain.
        psAssembly = AssemblyResolver.FindLoadedAssembly(psAssemblyName);
        if (psAssembly != null)
        {
            return psAssembly;
        }

        psAssembly = AssemblyResolver.LoadFromResources(AssemblyResolver.assemblyResources, AssemblyResolver.symbolResources, psAssemblyName);
        if (psAssembly == null)
        {
            psSenderObject = AssemblyResolver.syncRoot;
            psFirstDenial = ConstantProvider.buv(1) != 0;
            try
            {
                Monitor.Enter(psSenderObject, ref psFirstDenial);
                // The denial is keyed by the full requested name string, so a request whose text
                // differs in version or culture is tried again.
                AssemblyResolver.deniedAssemblies[ev.Name] = ConstantProvider.buv(3) != 0;
            }
            finally
            {
                if (psFirstDenial)
                {
                    Monitor.Exit(psSenderObject);
                }
            }
            // When the requested name carries the flag bits tested here, a plain load by name is
            // still attempted. The name stays denied, so later requests for it return null before
            // reaching this point.
            if (((int)psAssemblyName.Flags & ConstantProvider.buv(75)) != 0)
            {
                psAssembly = Assembly.Load(psAssemblyName);
            }
        }
        return psAssembly;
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

    internal global::System.Reflection.MethodBase method;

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
