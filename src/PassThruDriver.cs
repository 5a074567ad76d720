/*
 * Loads a native pass-thru library at run time and exposes its exports as delegate fields.
 * EstablishAPI unloads any earlier module and loads the named DLL. Then, for each export, it looks
 * up the name in StringTable, resolves it with GetProcAddress and wraps it in the matching
 * delegate type. UnloadLibrary clears those delegates and frees the module. Thin wrappers such as
 * OpenDevice and ConnectChannel call the delegates directly, so they only work once the delegates
 * are bound. A lazily created PassThruSupport is shared through SharedInstance.
 */
using FENLAVIA.DAD.J2534.Objects;
using System;
using System.Runtime.InteropServices;

internal class PassThruDriver
{
    /// <summary>
    /// Backing field for SharedInstance; it stays null until that property is first read.
    /// </summary>
    private static PassThruSupport? instance;

    internal const string RegistryPath = @"SOFTWARE\PassThruSupport.04.04";

    /// <summary>
    /// Each delegate field is null until it is bound, and calling a wrapper whose delegate is null
    /// throws NullReferenceException.
    /// </summary>
    internal OpenDelegate OpenProc;
    internal OpenByNameDelegate OpenByNameProc;
    internal CloseDelegate CloseProc;
    internal ConnectDelegate ConnectProc;
    internal DisconnectDelegate DisconnectProc;
    internal ReadDelegate ReadProc;
    internal WriteDelegate WriteProc;
    internal StartPeriodicMsgDelegate StartPeriodicMsgProc;
    internal StopPeriodicMsgDelegate StopPeriodicMsgProc;
    internal StartFilterDelegate StartFilterProc;
    internal StartFunctionalDelegate StartFunctionalProc;
    internal StopFilterDelegate StopFilterProc;
    internal SetProgrammingVoltageDelegate SetProgrammingVoltageProc;
    internal GetDllVersionDelegate GetDllVersionProc;
    internal GetLastErrorDelegate GetLastErrorProc;
    internal IoctlDelegate IoctlProc;
    internal ResetDelegate ResetProc;
    internal ShutdownDelegate ShutdownProc;
    internal ReadVersionDelegate ReadVersionProc;
    internal GetVersionInfoDelegate GetVersionInfoProc;
    internal GetDeviceInfoDelegate GetDeviceInfoProc;

    /// <summary>
    /// Handle of the loaded module. IntPtr.Zero means nothing is loaded, which UnloadLibrary checks
    /// before calling FreeLibrary.
    /// </summary>
    private IntPtr hModule;

    internal const uint MaxChannels = 99;

    /// <summary>
    /// Win32 loader calls that EstablishAPI and UnloadLibrary use to load the module, resolve
    /// exports by name and release it.
    /// </summary>
    [DllImport("kernel32.dll")]
    internal static extern IntPtr LoadLibrary(string dllToLoad);

    [DllImport("kernel32.dll")]
    private static extern bool FreeLibrary(IntPtr hModule);

    [DllImport("kernel32.dll")]
    internal static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

    /// <summary>
    /// Returns a PassThruSupport, not a PassThruDriver. It is built on first access, and the same
    /// object is returned afterwards.
    /// </summary>
    internal static PassThruSupport SharedInstance
    {
        get
        {
            instance ??= new PassThruSupport();

            return instance;
        }
    }

    private uint errorCode;
    private string? libraryPath;

    private uint ErrorCode
    {
        get => errorCode;
        set => errorCode = value;
    }

    internal string? LibraryPath
    {
        get => libraryPath;
        set => libraryPath = value;
    }


    /// <summary>
    /// Starts at the HKEY_LOCAL_MACHINE root key.
    /// </summary>
    private Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.LocalMachine;

    internal PassThruDriver()
    {
    }

    /// <summary>
    /// The name argument is not passed on; OpenDevice always receives IntPtr.Zero as the name
    /// pointer.
    /// </summary>
    internal int OpenDefault(string name, ref uint pDeviceID)
    {
        return OpenDevice(IntPtr.Zero, ref pDeviceID);
    }

    /// <summary>
    /// Returns the native status code unchanged. pDeviceID is passed by reference so the library
    /// can write the device id back.
    /// </summary>
    internal int OpenDevice(IntPtr pName, ref uint pDeviceID)
    {
        return OpenProc(pName, ref pDeviceID);
    }

    internal int CloseDevice(uint DeviceID)
    {
        return CloseProc(DeviceID);
    }

    /// <summary>
    /// pChannelID is passed by reference for the library to write the new channel id into;
    /// DisconnectChannel takes that id.
    /// </summary>
    internal int ConnectChannel(uint DeviceID, uint ProtocolID, uint Flags, uint BaudRate, ref uint pChannelID)
    {
        return ConnectProc(DeviceID, ProtocolID, Flags, BaudRate, ref pChannelID);
    }

    internal int DisconnectChannel(uint ChannelID)
    {
        return DisconnectProc(ChannelID);
    }

    /// <summary>
    /// A zero pointer means the export was not found. The two outcomes map to
    /// ConstantProvider.Next(3) != 0 and ConstantProvider.Next(1) != 0 respectively, and
    /// EstablishAPI binds the delegate only when the result is true.
    /// </summary>
    private bool CheckPtrFuncAvailable(IntPtr ptr)
    {
        return (ptr != IntPtr.Zero) ? ConstantProvider.Next(3) != 0 : ConstantProvider.Next(1) != 0;
    }

    /// <summary>
    /// Returns ConstantProvider.Next(1) cast to uint when every step succeeds; any failure surfaces
    /// as an exception instead of a return code.
    /// </summary>
    private uint EstablishAPI(string dllToLoad)
    {
        // Unloading first clears all fourteen bound delegates and frees the previous module, so no
        // delegate from an older library survives a reload.
        UnloadLibrary();

        // Null or empty names are rejected before LoadLibrary, throwing ArgumentException with a
        // StringTable message.
        if (dllToLoad == null || dllToLoad == string.Empty)
            throw new ArgumentException(StringTable.Lookup(21422));

        hModule = LoadLibrary(dllToLoad);

        // A zero handle means the load failed. InvalidProgramException is thrown and hModule stays
        // zero, so a later UnloadLibrary skips FreeLibrary.
        if (hModule == IntPtr.Zero)
            throw new InvalidProgramException(StringTable.Lookup(21704));

        // Each block below follows the same steps: fetch the export name from StringTable, resolve
        // it, and bind only when CheckPtrFuncAvailable allows. A skipped export leaves its
        // delegate null from the UnloadLibrary call above.
        IntPtr ptr = GetProcAddress(hModule, StringTable.Lookup(21516));

        if (CheckPtrFuncAvailable(ptr))
        {
            // A default result here raises InvalidProgramException with the shared message from
            // key 21505.
            OpenProc = (OpenDelegate)Marshal.GetDelegateForFunctionPointer(ptr, typeof(OpenDelegate));

            if (OpenProc == default)
                throw new InvalidProgramException(StringTable.Lookup(21505));
        }

        Marshal.GetLastWin32Error();

        ptr = GetProcAddress(hModule, StringTable.Lookup(21516));

        if (CheckPtrFuncAvailable(ptr))
        {
            OpenByNameProc = (OpenByNameDelegate)Marshal.GetDelegateForFunctionPointer(ptr, typeof(OpenByNameDelegate));

            if (OpenByNameProc == default)
                throw new InvalidProgramException(StringTable.Lookup(21505));
        }

        ptr = GetProcAddress(hModule, StringTable.Lookup(22002));

        if (CheckPtrFuncAvailable(ptr))
        {
            CloseProc = (CloseDelegate)Marshal.GetDelegateForFunctionPointer(ptr, typeof(CloseDelegate));

            if (CloseProc == default)
                throw new InvalidProgramException(StringTable.Lookup(21505));
        }

        ptr = GetProcAddress(hModule, StringTable.Lookup(21854));

        if (CheckPtrFuncAvailable(ptr))
        {
            ConnectProc = (ConnectDelegate)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ConnectDelegate));

            if (ConnectProc == default)
                throw new InvalidProgramException(StringTable.Lookup(21505));
        }

        ptr = GetProcAddress(hModule, StringTable.Lookup(21810));

        if (CheckPtrFuncAvailable(ptr))
        {
            DisconnectProc = (DisconnectDelegate)Marshal.GetDelegateForFunctionPointer(ptr, typeof(DisconnectDelegate));

            if (DisconnectProc == default)
                throw new InvalidProgramException(StringTable.Lookup(21505));
        }

        ptr = GetProcAddress(hModule, StringTable.Lookup(21761));

        if (CheckPtrFuncAvailable(ptr))
        {
            // ReadProc and WriteProc share one signature: an array of PASSTHRU_MSG marshalled in
            // and out, with the message count passed by reference.
            ReadProc = (ReadDelegate)Marshal.GetDelegateForFunctionPointer(ptr, typeof(ReadDelegate));

            if (ReadProc == default)
                throw new InvalidProgramException(StringTable.Lookup(21505));
        }

        ptr = GetProcAddress(hModule, StringTable.Lookup(22254));

        if (CheckPtrFuncAvailable(ptr))
        {
            WriteProc = (WriteDelegate)Marshal.GetDelegateForFunctionPointer(ptr, typeof(WriteDelegate));

            if (WriteProc == default)
                throw new InvalidProgramException(StringTable.Lookup(21505));
        }

        ptr = GetProcAddress(hModule, StringTable.Lookup(22268));

        if (CheckPtrFuncAvailable(ptr))
        {
            StartPeriodicMsgProc = (StartPeriodicMsgDelegate)Marshal.GetDelegateForFunctionPointer(ptr, typeof(StartPeriodicMsgDelegate));

            if (StartPeriodicMsgProc == default)
                throw new InvalidProgramException(StringTable.Lookup(21505));
        }

        ptr = GetProcAddress(hModule, StringTable.Lookup(22032));

        if (CheckPtrFuncAvailable(ptr))
        {
            StopPeriodicMsgProc = (StopPeriodicMsgDelegate)Marshal.GetDelegateForFunctionPointer(ptr, typeof(StopPeriodicMsgDelegate));

            if (StopPeriodicMsgProc == default)
                throw new InvalidProgramException(StringTable.Lookup(21505));
        }

        ptr = GetProcAddress(hModule, StringTable.Lookup(22272));

        if (CheckPtrFuncAvailable(ptr))
        {
            StartFilterProc = (StartFilterDelegate)Marshal.GetDelegateForFunctionPointer(ptr, typeof(StartFilterDelegate));

            if (StartFilterProc == default)
                throw new InvalidProgramException(StringTable.Lookup(21505));
        }

        ptr = GetProcAddress(hModule, StringTable.Lookup(22272));

        if (CheckPtrFuncAvailable(ptr))
        {
            StartFunctionalProc = (StartFunctionalDelegate)Marshal.GetDelegateForFunctionPointer(ptr, typeof(StartFunctionalDelegate));

            if (StartFunctionalProc == default)
                throw new InvalidProgramException(StringTable.Lookup(21505));
        }

        ptr = GetProcAddress(hModule, StringTable.Lookup(22539));

        if (CheckPtrFuncAvailable(ptr))
        {
            StopFilterProc = (StopFilterDelegate)Marshal.GetDelegateForFunctionPointer(ptr, typeof(StopFilterDelegate));

            if (StopFilterProc == default)
                throw new InvalidProgramException(StringTable.Lookup(21505));
        }

        ptr = GetProcAddress(hModule, StringTable.Lookup(22549));

        if (CheckPtrFuncAvailable(ptr))
        {
            SetProgrammingVoltageProc = (SetProgrammingVoltageDelegate)Marshal.GetDelegateForFunctionPointer(ptr, typeof(SetProgrammingVoltageDelegate));

            if (SetProgrammingVoltageProc == default)
                throw new InvalidProgramException(StringTable.Lookup(21505));
        }

        // Ioctl is the last export bound. The remaining delegate fields, such as GetLastErrorProc
        // and ResetProc, are not touched by this method.
        ptr = GetProcAddress(hModule, StringTable.Lookup(23031));

        if (CheckPtrFuncAvailable(ptr))
        {
            IoctlProc = (IoctlDelegate)Marshal.GetDelegateForFunctionPointer(ptr, typeof(IoctlDelegate));

            if (IoctlProc == default)
                throw new InvalidProgramException(StringTable.Lookup(21505));
        }

        return (uint)ConstantProvider.Next(1);
    }

    /// <summary>
    /// Clears the fourteen delegates bound by EstablishAPI before freeing the module, so none of
    /// them can call into unloaded code.
    /// </summary>
    internal void UnloadLibrary()
    {
        OpenProc = default;
        OpenByNameProc = default;
        CloseProc = default;
        ConnectProc = default;
        DisconnectProc = default;
        ReadProc = default;
        WriteProc = default;
        StartPeriodicMsgProc = default;
        StopPeriodicMsgProc = default;
        StartFilterProc = default;
        StartFunctionalProc = default;
        StopFilterProc = default;
        SetProgrammingVoltageProc = default;
        IoctlProc = default;

        // When FreeLibrary fails, the method throws UnauthorizedAccessException before hModule is
        // reset, so the handle is kept and a later call tries again.
        if (hModule != IntPtr.Zero)
        {
            if (!FreeLibrary(hModule))
                throw new UnauthorizedAccessException(StringTable.Lookup(23769));
        }

        // Reached only when no module was loaded or FreeLibrary succeeded.
        hModule = IntPtr.Zero;
    }

    /// <summary>
    /// Delegate signatures for the native exports. Every one returns an int status, and ref
    /// parameters carry values such as device, channel, filter and message ids back from the
    /// library.
    /// </summary>
    internal delegate int OpenDelegate(IntPtr pName, ref uint pDeviceID);
    internal delegate int OpenByNameDelegate([In] string name, ref uint pDeviceID);
    internal delegate int CloseDelegate([MarshalAs(UnmanagedType.U4)] uint deviceID);
    internal delegate int ConnectDelegate([MarshalAs(UnmanagedType.U4)] uint deviceID, [MarshalAs(UnmanagedType.U4)] uint protocolID, [MarshalAs(UnmanagedType.U4)] uint flags, [MarshalAs(UnmanagedType.U4)] uint baudRate, ref uint pChannelID);
    internal delegate int DisconnectDelegate([MarshalAs(UnmanagedType.U4)] uint channelID);
    internal delegate int ReadDelegate([MarshalAs(UnmanagedType.U4)] uint channelID, [In][Out] PASSTHRU_MSG[] pMsg, ref uint pulNumMsgs, [MarshalAs(UnmanagedType.U4)] uint timeout);
    internal delegate int WriteDelegate([MarshalAs(UnmanagedType.U4)] uint channelID, [In][Out] PASSTHRU_MSG[] pMsg, ref uint pulNumMsgs, [MarshalAs(UnmanagedType.U4)] uint timeout);
    /// <summary>
    /// The mask, pattern and flow-control messages go by reference. StartFunctionalDelegate has the
    /// same shape but takes flowControl as a raw IntPtr, so a caller can pass IntPtr.Zero.
    /// </summary>
    internal delegate int StartFilterDelegate([MarshalAs(UnmanagedType.U4)] uint channelID, [MarshalAs(UnmanagedType.U4)] uint filterType, [In][Out] ref PASSTHRU_MSG maskMsg, [In][Out] ref PASSTHRU_MSG patternMsg, [In][Out] ref PASSTHRU_MSG flowControlMsg, ref uint pulFilterID);
    internal delegate int StartFunctionalDelegate([MarshalAs(UnmanagedType.U4)] uint channelID, [MarshalAs(UnmanagedType.U4)] uint filterType, [In][Out] ref PASSTHRU_MSG maskMsg, [In][Out] ref PASSTHRU_MSG patternMsg, IntPtr flowControl, ref uint pulFilterID);
    internal delegate int StartPeriodicMsgDelegate([MarshalAs(UnmanagedType.U4)] uint channelID, [In][Out] ref PASSTHRU_MSG pMsg, ref uint pulMsgID, [MarshalAs(UnmanagedType.U4)] uint timeInterval);
    internal delegate int StopPeriodicMsgDelegate([MarshalAs(UnmanagedType.U4)] uint channelID, [MarshalAs(UnmanagedType.U4)] uint msgID);
    internal delegate int StopFilterDelegate([MarshalAs(UnmanagedType.U4)] uint channelID, [MarshalAs(UnmanagedType.U4)] uint filterID);
    internal delegate int SetProgrammingVoltageDelegate([MarshalAs(UnmanagedType.U4)] uint deviceID, [MarshalAs(UnmanagedType.U4)] uint pinNumber, [MarshalAs(UnmanagedType.U4)] uint voltage);
    /// <summary>
    /// ref byte passes the address of one byte, so the library writes into the memory that begins
    /// at that byte.
    /// </summary>
    internal delegate int GetDllVersionDelegate([MarshalAs(UnmanagedType.U4)] uint deviceID, ref byte firmwareVersion, ref byte dllVersion, ref byte apiVersion);
    internal delegate int GetLastErrorDelegate(ref byte errorDescription);
    /// <summary>
    /// input and output are raw pointers, so the caller owns marshalling and freeing the memory
    /// behind them.
    /// </summary>
    internal delegate int IoctlDelegate([MarshalAs(UnmanagedType.U4)] uint handleID, [MarshalAs(UnmanagedType.U4)] uint ioctlID, IntPtr input, IntPtr output);
    internal delegate int ResetDelegate();
    internal delegate int ShutdownDelegate();
    internal delegate int ReadVersionDelegate([MarshalAs(UnmanagedType.U4)] uint deviceID, ref byte firmwareVersion, ref byte dllVersion, ref byte apiVersion, ref byte deviceName, ref byte vendorName);
    internal delegate int GetVersionInfoDelegate([MarshalAs(UnmanagedType.U4)] uint deviceID, ref byte firmwareVersion, ref byte dllVersion, ref byte apiVersion, ref byte deviceName, ref byte vendorName);
    internal delegate int GetDeviceInfoDelegate(IntPtr input, ref uint pulCount, IntPtr output);
}
