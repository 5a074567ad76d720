/*
 * Holds a data class with two interface-backed properties, a static helper for strided array
 * fills, array copies and byte range checks, and an assembly resolver that loads assemblies stored
 * as manifest resources of the executing assembly. ArrayHelper's copy methods all funnel into
 * CopyBlock, which wraps Array.Copy. EmbeddedAssemblyResolver.ResolveAssembly matches the
 * ResolveEventHandler signature. It first checks a cache of names that failed before, then
 * searches the assemblies already loaded, and then reads the embedded resources. It shares static
 * maps that the static constructor fills.
 */
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Stores a communication result and an array of ECU data records in private fields, exposed as
/// read-write properties.
/// </summary>
class EcuResultSource : ElroLio.IIMClean.DT_IMpr
{
    private ElroLio.IIMClean.DT_Com_Result _CommResult;
    private ElroLio.IIMClean.DT_IECUData[] _Data;

    public ElroLio.IIMClean.DT_Com_Result CommResult { get => _CommResult; set => _CommResult = value; }
    public ElroLio.IIMClean.DT_IECUData[] Data { get => _Data; set => _Data = value; }
}
static class ArrayHelper
{
    /// <summary>
    /// Writes value at indices starting at one provider value and advancing by another. The loop
    /// stops at whichever comes first, count or target.Length, so a count larger than the array
    /// cannot index past its end.
    /// </summary>
    internal static void FillStrided<T>(ref T[] target, T value, int count)
    {
        for (int i = ConstantProvider.Next(1); i < target.Length; i += ConstantProvider.Next(3))
        {
            if (i >= count) break;
            target[i] = value;
        }
    }
    /// <summary>
    /// Steps i exactly as FillStrided does but writes to offset + i. The bounds test still checks i
    /// against count and target.Length.
    /// </summary>
    internal static void FillStridedAt<T>(ref T[] target, int offset, T value, int count)
    {
        for (int i = ConstantProvider.Next(1); i < target.Length; i += ConstantProvider.Next(3))
        {
            if (i >= count) break;
            target[offset + i] = value;
        }
    }
    /// <summary>
    /// Copies length elements from the start of source into target beginning at offset.
    /// </summary>
    internal static void CopySegmentAt<T>(ref T[] target, int offset, T[] source, int length)
    {
        CopyBlock(ref target, offset, source, ConstantProvider.Next(1), length);
    }
    /// <summary>
    /// Copies length elements from source beginning at sourceIndex into target at the
    /// provider-given start index.
    /// </summary>
    internal static void CopySegmentFrom<T>(ref T[] target, T[] source, int sourceIndex, int length)
    {
        CopyBlock(ref target, ConstantProvider.Next(1), source, sourceIndex, length);
    }
    internal static void CopyArray<T>(ref T[] target, T[] source, int length)
    {
        CopyBlock(ref target, ConstantProvider.Next(1), source, ConstantProvider.Next(1), length);
    }
    /// <summary>
    /// Every copy helper ends here. Array.Copy throws on null arrays or on ranges that run past
    /// either array, and nothing here catches that.
    /// </summary>
    internal static void CopyBlock<T>(ref T[] target, int offset, T[] source, int sourceIndex, int length)
    {
        Array.Copy(source, sourceIndex, target, offset, length);
    }
    /// <summary>
    /// Returns the byte unchanged when it lies within an inclusive range whose bounds come from the
    /// provider, and otherwise returns a fallback provider value. The two methods below differ from
    /// this one only in their range bounds.
    /// </summary>
    internal static int NormalizeHighByteWide(byte value)
    {
        if (value >= ConstantProvider.Next(161) && value <= ConstantProvider.Next(185))
        {
            return value;
        }
        return ConstantProvider.Next(1);
    }
    internal static int NormalizeHighByteLoose(byte value)
    {
        if (value >= ConstantProvider.Next(64) && value <= ConstantProvider.Next(185))
        {
            return value;
        }
        return ConstantProvider.Next(1);
    }
    internal static int NormalizeHighByteNarrow(byte value)
    {
        if (value >= ConstantProvider.Next(161) && value <= ConstantProvider.Next(167))
        {
            return value;
        }
        return ConstantProvider.Next(1);
    }
}
static class EmbeddedAssemblyResolver
{
    /// <summary>
    /// syncRoot guards nullCache, which records every requested name that could not be found, so
    /// later requests for it return null at once.
    /// </summary>
    private static object syncRoot;
    private static Dictionary<string, bool> nullCache;
    /// <summary>
    /// assemblyNames maps a lowercased, optionally culture-prefixed short name to a resource name.
    /// symbolNames uses the same keys for symbol resources.
    /// </summary>
    private static Dictionary<string, string> assemblyNames;
    private static Dictionary<string, string> symbolNames;
    private static int num;

    private static string CultureToString(System.Globalization.CultureInfo culture)
    {
        // Maps a null culture to an empty string, so a null culture and one with an empty name
        // compare as equal.
        return culture == null ? "" : culture.Name;
    }

    private static System.Reflection.Assembly FindLoadedAssembly(System.Reflection.AssemblyName requestedAssemblyName)
    {
        // Matches only on simple name and culture name, so any loaded version or public key of
        // that name satisfies the request.
        var domain = AppDomain.CurrentDomain;
        var assemblies = domain.GetAssemblies();
        foreach (var assembly in assemblies)
        {
            var assemblyName = assembly.GetName();
            if (
                string.Equals(assemblyName.Name, requestedAssemblyName.Name, (StringComparison)ConstantProvider.Next(7)) &&
                string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(requestedAssemblyName.CultureInfo), (StringComparison)ConstantProvider.Next(7)))
            {
                return assembly;
            }
        }
        return null;
    }

    private static void CopyTo(Stream source, Stream destination)
    {
        var buffer = new byte[ConstantProvider.Next(335)];
        int bytesRead;
        // Copies until Read returns 0, which marks the end of the source stream.
        while ((bytesRead = source.Read(buffer, 0, buffer.Length)) != 0)
        {
            destination.Write(buffer, 0, bytesRead);
        }
    }

    private static Stream LoadStream(string resourceName)
    {
        var currentAssembly = System.Reflection.Assembly.GetExecutingAssembly();
        // Resources whose names end with a particular suffix are deflate-decompressed into memory.
        // The resource and deflate streams are disposed, but the MemoryStream is rewound to 0 and
        // returned, so the caller reads it from the start.
        if (resourceName.EndsWith(StringTable.Lookup(25117)))
        {
            using (var resourceStream = currentAssembly.GetManifestResourceStream(resourceName))
            using (var deflateStream = new System.IO.Compression.DeflateStream(resourceStream, System.IO.Compression.CompressionMode.Decompress))
            {
                var memStream = new MemoryStream();
                CopyTo(deflateStream, memStream);

                memStream.Position = 0;
                return memStream;
            }
        }

        return currentAssembly.GetManifestResourceStream(resourceName);
    }

    private static Stream LoadStream(Dictionary<string, string> resourceNames, string key)
    {
        string resourceName;
        // Returns null when the key has no mapped resource name.
        if (resourceNames.TryGetValue(key, out resourceName))
        {
            return LoadStream(resourceName);
        }
        return null;
    }

    private static byte[] ReadStream(Stream stream)
    {
        // Sizes the buffer from stream.Length, so the stream must support Length.
        var buffer = new byte[stream.Length];
        stream.Read(buffer, 0, buffer.Length);
        return buffer;
    }

    private static System.Reflection.Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblies, Dictionary<string, string> symbols, System.Reflection.AssemblyName requestedAssemblyName)
    {
        // Builds the lookup key. A neutral-culture request for "Foo.Bar" uses the key "foo.bar". A
        // request with a named culture puts that culture name and a separator in front.
        var assemblyShortName = requestedAssemblyName.Name.ToLowerInvariant();
        if (requestedAssemblyName.CultureInfo != null)
        {
            if (!string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyShortName = requestedAssemblyName.CultureInfo.Name + StringTable.Lookup(25105) + assemblyShortName;
            }
        }

        byte[] assemblyBytes;
        using (var assemblyResource = LoadStream(assemblies, assemblyShortName))
        {
            // With no assembly resource the method returns null, which makes the caller record a
            // failure.
            if (assemblyResource == null) return null;

            assemblyBytes = ReadStream(assemblyResource);
        }

        // Symbols are optional. Because symbolNames is only ever created empty, this lookup finds
        // nothing and the assembly loads from bytes alone.
        using (var symbolsResource = LoadStream(symbols, assemblyShortName))
        {
            if (symbolsResource != null)
            {
                var symbolsBytes = ReadStream(symbolsResource);
                return System.Reflection.Assembly.Load(assemblyBytes, symbolsBytes);
            }
        }

        return System.Reflection.Assembly.Load(assemblyBytes);
    }


    public static System.Reflection.Assembly ResolveAssembly(object sender, ResolveEventArgs arg)
    {
        var lockObject = syncRoot;
        bool lockWasTaken = false;
        try
        {
            // Using Monitor.Enter with a ref flag means the lock is released in finally only if it
            // was actually taken.
            System.Threading.Monitor.Enter(lockObject, ref lockWasTaken);
            if (nullCache.ContainsKey(arg.Name))
            {
                return null;
            }
        }
        finally
        {
            if (lockWasTaken) System.Threading.Monitor.Exit(lockObject);
        }

        var requestedAssemblyName = new System.Reflection.AssemblyName(arg.Name);
        var assembly = FindLoadedAssembly(requestedAssemblyName);
        if (assembly != null)
        {
            return assembly;
        }

        assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
        if (assembly == null)
        {
            var failureLockObject = syncRoot;
            bool failureLockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(failureLockObject, ref failureLockTaken);
                // The name is cached before the retargetable fallback. If Assembly.Load raises the
                // resolve event again for the same name, that nested call returns null at once
                // instead of recursing.
                nullCache[arg.Name] = true;
            }
            finally
            {
                if (failureLockTaken) System.Threading.Monitor.Exit(failureLockObject);
            }

            // Only names flagged Retargetable fall back to the normal loader. All other failures
            // return null.
            if ((requestedAssemblyName.Flags & System.Reflection.AssemblyNameFlags.Retargetable) != 0)
            {
                assembly = System.Reflection.Assembly.Load(requestedAssemblyName);
            }
        }

        return assembly;
    }

    /// <summary>
    /// Runs once before first use. It creates the lock and caches and registers two assembly
    /// resource mappings.
    /// </summary>
    static EmbeddedAssemblyResolver()
    {
        syncRoot = new object();
        nullCache = new Dictionary<string, bool>();
        assemblyNames = new Dictionary<string, string>();
        assemblyNames.Add(StringTable.Lookup(25410), StringTable.Lookup(25398));
        assemblyNames.Add(StringTable.Lookup(25707), StringTable.Lookup(25654));
        symbolNames = new Dictionary<string, string>();
    }
}
