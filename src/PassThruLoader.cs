/*
 * Finds pass-through driver entries in the local machine registry, loads the chosen driver
 * library, and routes device, channel and fingerprint operations through its exported functions.
 * LoadDevices fills a list of DeviceEntry records from registry subkeys that match a name filter.
 * SelectDevice then checks the library's Authenticode signatures, records the outcome on
 * AdapterSession, loads the module and binds its exports to delegates; several channel delegates
 * are stored in PassThruSupport's shared instance instead of in this class. Fingerprint requests
 * are dispatched by command code to helpers that marshal request and response structs to unmanaged
 * memory and send them through the driver's I/O control export. The expected order is: load
 * devices, select a device, open it, then use channels or fingerprint commands.
 */
using FENLAVIA.DAD;
using FENLAVIA.DAD.Fingerprint;
using FENLAVIA.DAD.J2534.ENums;
using FENLAVIA.DAD.J2534.Objects;
using ElroLio.AcyncPipes;
using ElroLio.IIMClean;
using Microsoft.Win32;
using SBAuthenticode;
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

/// <summary>
/// Manages the Passthru DLL file, has attributes representative of all files
/// found in the registry
/// </summary>
// ==========================================================================
// CLASS  : PassThruLoader
// ==========================================================================
internal class PassThruLoader
{
    #region Fields

    /// <summary>
    /// Shared instance, created on first read of Instance and reused by every later call, including
    /// the property setters below that go through PassThruLoader.Instance rather than this.
    /// </summary>
    private static PassThruLoader instance;

    // Raised when the device list has been reloaded from the registry.
    internal event DevicesLoadedHandler DevicesLoaded;

    // Raised when the function library has been released by the driver.
    internal event LibraryUnloadedHandler LibraryUnloaded;

    internal const string RegistryBasePath = @"SOFTWARE\PassThruSupport.04.04";
    internal const string NameKey = "Name";
    internal const string VendorKey = "Vendor";
    internal const string FunctionLibraryKey = "FunctionLibrary";
    internal const string ConfigApplicationKey = "ConfigApplication";
    internal const uint DefaultTimeout = 99u;

    /// <summary>
    /// Root hive for all registry reads. ReadDeviceRegistry opens the driver list under it, and
    /// LoadDeviceAttributes removes this key's name from stored full paths so each driver key can
    /// be reopened relative to it.
    /// </summary>
    private RegistryKey registryMainKey = Registry.LocalMachine;

    /// <summary>
    /// Holds DeviceEntry objects for the drivers that passed the name filter. LoadDevices clears it
    /// before each reload and again if reading fails, so it never mixes entries from two loads.
    /// </summary>
    private ArrayList driverDataArrayList = new ArrayList();
    private bool isActive;
    /// <summary>
    /// Set only as the last step of a fully bound LoadFunctionLibrary and cleared by
    /// UnloadLibraryBindings; while it is set, SelectDevice refuses to load another library.
    /// </summary>
    private bool isLibraryLoaded = false;
    /// <summary>
    /// Backing value for ConfigurationName; it starts empty and SelectedConfiguration resets it to
    /// empty before searching for a match.
    /// </summary>
    private string selectedFunctionLibrary = "";
    /// <summary>
    /// Channel ids stored as boxed uint values; ArrayList lookups compare boxed values by Equals,
    /// so removing the uint held in ActiveChannelId finds an entry with the same number.
    /// </summary>
    private ArrayList activeChannels;
    /// <summary>
    /// Module handle returned by LoadLibrary, or zero when no library is loaded;
    /// UnloadLibraryBindings frees it and then resets it to zero.
    /// </summary>
    private IntPtr libraryHandle;
    private Mutex deviceStatusEnteredMutex;
    private bool isConnected;
    /// <summary>
    /// CloseDevice sets this to uint.MaxValue after a successful close, so that value means no
    /// channel is recorded.
    /// </summary>
    private uint activeChannelId;
    private string deviceName;
    private DeviceEntry selectedDevice;
    private bool isReady;
    private bool isLocked;

    /// <summary>
    /// Bound to required exports by LoadFunctionLibrary and reset to null by UnloadLibraryBindings;
    /// OpenDevice and OpenDeviceHandle throw InvalidOperationException while it is null.
    /// </summary>
    internal ConnectByHandleDelegate connectByHandleFn;
    internal OpenDeviceDelegate openDeviceFn;
    internal CloseDeviceDelegate closeDeviceFn;
    internal ConnectDelegate connectFn;
    internal DisconnectDelegate disconnectFn;
    // The channel entry points are the slots PassThruSupport binds when IMClean opens the device,
    // paired by export and signature: readMessagesFn with PassThruReadMsgs, writeMessagesFn with PassThruWriteMsgs.
    internal ReadMessagesDelegate readMessagesFn { get { return PassThruSupport.Instance.PassThruReadMsgs is { } f ? new ReadMessagesDelegate( f ) : null; } set { PassThruSupport.Instance.PassThruReadMsgs = value is null ? null : new PassThruSupport.ReadMsgsDelegate( value ); } }
    /// <summary>
    /// Like readMessagesFn above, each of these properties converts between this class's delegate
    /// type and the matching PassThruSupport type. Every read builds a new wrapper around the
    /// stored delegate, so two reads are not reference-equal even though they call the same
    /// function. Assigning null clears the PassThruSupport slot, and reading an empty slot returns
    /// null.
    /// </summary>
    internal WriteMessagesDelegate writeMessagesFn { get { return PassThruSupport.Instance.PassThruWriteMsgs is { } f ? new WriteMessagesDelegate( f ) : null; } set { PassThruSupport.Instance.PassThruWriteMsgs = value is null ? null : new PassThruSupport.WriteMsgsDelegate( value ); } }
    internal StartPeriodicMsgDelegate startPeriodicMsgFn { get { return PassThruSupport.Instance.PassThruStartPeriodicMsg is { } f ? new StartPeriodicMsgDelegate( f ) : null; } set { PassThruSupport.Instance.PassThruStartPeriodicMsg = value is null ? null : new PassThruSupport.StartPeriodicMsgDelegate( value ); } }
    internal StopPeriodicMsgDelegate stopPeriodicMsgFn { get { return PassThruSupport.Instance.PassThruStopPeriodicMsg is { } f ? new StopPeriodicMsgDelegate( f ) : null; } set { PassThruSupport.Instance.PassThruStopPeriodicMsg = value is null ? null : new PassThruSupport.StopPeriodicMsgDelegate( value ); } }
    internal StartMsgFilterDelegate startMsgFilterFn { get { return PassThruSupport.Instance.PassThruStartMsgFilter is { } f ? new StartMsgFilterDelegate( f ) : null; } set { PassThruSupport.Instance.PassThruStartMsgFilter = value is null ? null : new PassThruSupport.StartMsgFilterDelegate( value ); } }
    /// <summary>
    /// The no-flow-control filter variant is stored in PassThruSupport's
    /// StartMsgFilterNoFlowControl slot, not in the ordinary StartMsgFilter slot used by
    /// startMsgFilterFn.
    /// </summary>
    internal SetFilterDelegate setFilterFn { get { return PassThruSupport.Instance.PassThruStartMsgFilterNoFlowControl is { } f ? new SetFilterDelegate( f ) : null; } set { PassThruSupport.Instance.PassThruStartMsgFilterNoFlowControl = value is null ? null : new PassThruSupport.StartMsgFilterNoFlowControlDelegate( value ); } }
    internal StopMsgFilterDelegate stopMsgFilterFn { get { return PassThruSupport.Instance.PassThruStopMsgFilter is { } f ? new StopMsgFilterDelegate( f ) : null; } set { PassThruSupport.Instance.PassThruStopMsgFilter = value is null ? null : new PassThruSupport.StopMsgFilterDelegate( value ); } }
    /// <summary>
    /// setVoltageFn is bound as a required export. readVersionFn and getLastErrorFn are optional
    /// and remain null when the library does not export them, so callers must check for null, as
    /// ReadLastError does.
    /// </summary>
    internal SetVoltageDelegate setVoltageFn;
    internal ReadVersionDelegate readVersionFn;
    internal GetLastErrorDelegate getLastErrorFn;
    internal IoctlDelegate ioctlFn { get { return PassThruSupport.Instance.PassThruIoctl is { } f ? new IoctlDelegate( f ) : null; } set { PassThruSupport.Instance.PassThruIoctl = value is null ? null : new PassThruSupport.IoctlDelegate( value ); } }
    /// <summary>
    /// Optional exports: each stays null when the library lacks the name. UnloadFunctionLibrary
    /// returns false at once when getNextDeviceFn is null.
    /// </summary>
    internal ScanDevicesDelegate scanDevicesFn;
    internal ClearCacheDelegate clearCacheFn;
    internal GetDeviceDetailsDelegate getDeviceDetailsFn;
    internal GetDeviceInfoDelegate getDeviceInfoFn;
    internal GetNextDeviceDelegate getNextDeviceFn;
    internal GetInterfaceVersionDelegate getInterfaceVersionFn;

    [DllImport( "kernel32.dll", EntryPoint = "LoadLibrary" )]
    internal static extern IntPtr LoadLibrary( string fileName );

    /// <summary>
    /// Returns false when the module cannot be released; UnloadLibraryBindings turns that into an
    /// exception.
    /// </summary>
    [DllImport( "kernel32.dll", EntryPoint = "FreeLibrary" )]
    private static extern bool FreeLibrary( IntPtr module );

    [DllImport( "kernel32.dll", EntryPoint = "GetProcAddress" )]
    internal static extern IntPtr GetProcAddress( IntPtr module, string procName );

    /// <summary>
    /// Win32 GetProcAddress reads a pointer-sized value whose high part is zero as an export
    /// ordinal instead of a name pointer. Declaring the parameter as IntPtr lets
    /// LoadFunctionLibrary pass a number that way to look up the interface-version function.
    /// </summary>
    [DllImport( "kernel32", EntryPoint = "GetProcAddress", SetLastError = true )]
    private static extern IntPtr GetProcAddressByOrdinal( IntPtr module, IntPtr ordinal );

    // Delegate types for passthrough methods
    internal delegate int ConnectByHandleDelegate( IntPtr pDevice,
                                                   [In, Out] ref uint pDeviceID );
    /// <summary>
    /// The name is marshalled as a null-terminated string using the default P/Invoke character set,
    /// and the driver writes the opened device id back through pDeviceID.
    /// </summary>
    internal delegate int OpenDeviceDelegate(
        [In]
        string pName,
        [In, Out] ref uint pDeviceID );
    internal delegate int CloseDeviceDelegate(
        [MarshalAs( UnmanagedType.U4 )]
        uint DeviceID );

    internal delegate int ConnectDelegate(
        [MarshalAs( UnmanagedType.U4 )]
        uint DeviceID,
        [MarshalAs( UnmanagedType.U4 )]
        uint ProtocolID,
        [MarshalAs( UnmanagedType.U4 )]
        uint Flags,
        [MarshalAs( UnmanagedType.U4 )]
        uint Baudrate,
        ref uint pChannelID );
    internal delegate int DisconnectDelegate(
        [MarshalAs( UnmanagedType.U4 )]
        uint ChannelID );
    /// <summary>
    /// In J2534 style, pNumMsgs carries the array capacity in and the number of messages actually
    /// read back out; pMsg must hold at least that many entries.
    /// </summary>
    internal delegate int ReadMessagesDelegate(
        [MarshalAs( UnmanagedType.U4 )]
        uint ChannelID,
        [In, Out]
        PASSTHRU_MSG[] pMsg,
        ref uint pNumMsgs,
        [MarshalAs( UnmanagedType.U4 )]
        uint Timeout );
    internal delegate int WriteMessagesDelegate(
        [MarshalAs( UnmanagedType.U4 )]
        uint ChannelID,
        [In, Out]
        PASSTHRU_MSG[] pMsg,
        ref uint pNumMsgs,
        [MarshalAs( UnmanagedType.U4 )]
        uint Timeout );
    /// <summary>
    /// The flow-control message goes by reference here, so a struct is always supplied;
    /// SetFilterDelegate below takes the same export with a raw pointer in that position.
    /// </summary>
    internal delegate int StartMsgFilterDelegate(
        [MarshalAs( UnmanagedType.U4 )]
        uint ChannelID,
        [MarshalAs( UnmanagedType.U4 )]
        uint FilterType,
        [In, Out]
        ref PASSTHRU_MSG pMaskMsg,
        [In, Out]
        ref PASSTHRU_MSG pPatternMsg,
        [In, Out]
        ref PASSTHRU_MSG pFlowControlMsg,
        ref uint pFilterID );
    /// <summary>
    /// The flow-control argument is an IntPtr so that IntPtr.Zero can be passed for filter types
    /// that take no flow-control message; LoadFunctionLibrary binds this delegate and
    /// StartMsgFilterDelegate to the same export name.
    /// </summary>
    internal delegate int SetFilterDelegate(
        [MarshalAs( UnmanagedType.U4 )]
        uint ChannelID,
        [MarshalAs( UnmanagedType.U4 )]
        uint FilterType,
        [In, Out]
        ref PASSTHRU_MSG pMaskMsg,
        [In, Out]
        ref PASSTHRU_MSG pPatternMsg,
        IntPtr pFlowControlMsg,
        ref uint pFilterID );
    internal delegate int StartPeriodicMsgDelegate(
        [MarshalAs( UnmanagedType.U4 )]
        uint ChannelID,
        [In, Out]
        ref PASSTHRU_MSG pMsg,
        ref uint pMsgID,
        [MarshalAs( UnmanagedType.U4 )]
        uint TimeInterval );
    internal delegate int StopPeriodicMsgDelegate(
        [MarshalAs( UnmanagedType.U4 )]
        uint ChannelID,
        [MarshalAs( UnmanagedType.U4 )]
        uint MsgID );
    internal delegate int StopMsgFilterDelegate(
        [MarshalAs( UnmanagedType.U4 )]
        uint ChannelID,
        [MarshalAs( UnmanagedType.U4 )]
        uint FilterID );
    internal delegate int SetVoltageDelegate(
        [MarshalAs( UnmanagedType.U4 )]
        uint DeviceID,
        [MarshalAs( UnmanagedType.U4 )]
        uint PinNumber,
        [MarshalAs( UnmanagedType.U4 )]
        uint Voltage );
    /// <summary>
    /// Each ref byte argument passes the address of the first element of a caller-owned buffer, the
    /// same pattern ReadLastError uses with its 80-byte array; the buffers must be large enough for
    /// whatever the driver writes.
    /// </summary>
    internal delegate int ReadVersionDelegate(
        [MarshalAs( UnmanagedType.U4 )]
        uint DeviceID,
        ref byte pFirmwareVersion,
        ref byte pDllVersion,
        ref byte pApiVersion );
    internal delegate int GetLastErrorDelegate(
        ref byte pErrorDescription );
    /// <summary>
    /// Input and output are raw pointers; InvokeIoctl passes fingerprint request and response
    /// structs that were marshalled into unmanaged memory.
    /// </summary>
    internal delegate int IoctlDelegate(
        [MarshalAs( UnmanagedType.U4 )]
        uint ChannelID,
        [MarshalAs( UnmanagedType.U4 )]
        uint IoctlID,
        IntPtr pInput,
        IntPtr pOutput );
    internal delegate int ScanDevicesDelegate();
    internal delegate int ClearCacheDelegate();
    internal delegate int GetDeviceDetailsDelegate(
        [MarshalAs( UnmanagedType.U4 )] 
        uint p1,
        ref byte p2,
        ref byte p3,
        ref byte p4,
        ref byte p5,
        ref byte p6 );
    internal delegate int GetDeviceInfoDelegate(
        [MarshalAs( UnmanagedType.U4 )] 
        uint p1,
        ref byte p2,
        ref byte p3,
        ref byte p4,
        ref byte p5,
        ref byte p6 );
    /// <summary>
    /// UnloadFunctionLibrary calls this with both pointer arguments set to zero.
    /// </summary>
    internal delegate int GetNextDeviceDelegate(
        nint p1,
        ref uint p2,
        nint p3 );
    internal delegate int GetInterfaceVersionDelegate(
        [Out]
        IntPtr pVersion );

    private enum LoaderState
    {
        Default = 0
    }
    #endregion

    #region Properties

    /// <summary>
    /// Retrieve all the devices found in the registry
    /// </summary>
    // ---------------------------------------------------------------------
    internal DeviceEntry[] Devices
    {
        // The list is created by the field initializer and the constructor and is not set to null
        // anywhere in this class, so in practice the null branch does not return. Sort reorders
        // the stored list in place using DeviceEntry's own comparison, so the internal order also
        // changes on every read; the caller receives a new typed array.
        get
        {
            if( this.driverDataArrayList == null )
            {
                return null;
            }

            this.driverDataArrayList.Sort();
            return (DeviceEntry[])this.driverDataArrayList.ToArray( typeof( DeviceEntry ) );
        }
    }

    // ---------------------------------------------------------------------
    internal bool IsAvailable
    {
        get
        {
            return this.isLibraryLoaded;
        }
    }

    // ---------------------------------------------------------------------
    internal string ConfigurationName
    {
        get
        {
            return this.selectedFunctionLibrary;
        }
        set
        {
            this.selectedFunctionLibrary = value;
        }
    }
    // ---------------------------------------------------------------------
    internal static PassThruLoader Instance
    {
        // Creates the instance on first access and returns the same object afterwards.
        get
        {
            if( PassThruLoader.instance == null )
            {
                PassThruLoader.instance = new PassThruLoader();
            }
            return PassThruLoader.instance;
        }
    }

    /// <summary>
    /// Retrieve the selected configuration name; setting it only succeeds
    /// when a known device carries that name
    /// </summary>
    internal string SelectedConfiguration
    {
        get
        {
            return PassThruLoader.Instance.ConfigurationName;
        }
        // The name is cleared first, so it stays empty unless some entry's driverCode contains
        // value as a substring. For example, with driverCode values "AB" and "CD", setting "B"
        // stores "B", while setting "E" leaves an empty name. A null value, or an entry with a
        // null driverCode reached before a match, makes Contains throw after the name has already
        // been cleared.
        set
        {
            PassThruLoader.Instance.ConfigurationName = string.Empty;
            DeviceEntry[] devices = PassThruLoader.Instance.Devices;
            for( int i = 0; i < devices.Length; i++ )
            {
                if( devices[i].driverCode.Contains( value ) )
                {
                    PassThruLoader.Instance.ConfigurationName = value;
                    return;
                }
            }
        }
    }

    // ---------------------------------------------------------------------
    internal bool IsConnected
    {
        get
        {
            return this.isConnected;
        }
        set
        {
            this.isConnected = value;
        }
    }

    // ---------------------------------------------------------------------
    internal bool IsActive
    {
        get
        {
            return this.isActive;
        }
    }

    // ---------------------------------------------------------------------
    internal bool IsEnabled
    {
        // Reports the same flag as IsActive.
        get
        {
            return this.isActive;
        }
    }

    // ---------------------------------------------------------------------
    private uint ActiveChannelId
    {
        get
        {
            return this.activeChannelId;
        }
        set
        {
            this.activeChannelId = value;
        }
    }

    // ---------------------------------------------------------------------
    internal string DeviceName
    {
        get
        {
            return this.deviceName;
        }
        set
        {
            this.deviceName = value;
        }
    }

    // ---------------------------------------------------------------------
    internal DeviceEntry SelectedDevice
    {
        get
        {
            return this.selectedDevice;
        }
        set
        {
            this.selectedDevice = value;
        }
    }

    // ---------------------------------------------------------------------
    internal bool IsReady
    {
        get
        {
            return this.isReady;
        }
        set
        {
            this.isReady = value;
        }
    }

    // ---------------------------------------------------------------------
    internal bool IsLocked
    {
        get
        {
            return this.isLocked;
        }
        set
        {
            this.isLocked = value;
        }
    }
    #endregion

    #region CTOR

    /// <summary>
    /// The default constructor for the passthru class. Prepare
    /// internal data in the class for storing the object 
    /// returned by OS for operations on the device driver.
    /// </summary>
    // ---------------------------------------------------------------------
    internal PassThruLoader()
    {
        // Both lists and the unowned mutex are created here, so Devices and CloseDevice can use
        // the lists without null checks.
        this.driverDataArrayList = new ArrayList();
        
        this.activeChannels = new ArrayList();
        this.deviceStatusEnteredMutex = new Mutex();
    }
    #endregion

    #region Call-Backs

    /// <summary>
    /// Notify listeners that the device list has been reloaded
    /// </summary>
    /// <param name="e">Event arguments</param>
    // ---------------------------------------------------------------------
    internal virtual void OnDevicesLoaded( EventArgs e )
    {
        // Handlers run synchronously on the caller's thread and receive null as their event
        // argument, whatever e holds.
        if( this.DevicesLoaded != null )
            this.DevicesLoaded( this, null );
    }

    /// <summary>
    /// Notify listeners that the function library has been released
    /// </summary>
    /// <param name="e">Event arguments</param>
    // ---------------------------------------------------------------------
    internal virtual void OnLibraryUnloaded( EventArgs e )
    {
        // Raised only by UnloadFunctionLibrary, after the driver call returns without throwing;
        // handlers receive null arguments.
        if( this.LibraryUnloaded != null )
            this.LibraryUnloaded( this, null );
    }
    #endregion

    // ---------------------------------------------------------------------
    internal void SetActive( bool active )
    {
        // isActive, IsReady and IsLocked always end up with the same value after this call; the
        // chained assignment writes isActive first and then passes the same value to IsReady.
        this.IsReady = this.isActive = active;
        this.IsLocked = active;
    }

    /// <summary>
    /// Retrieve the last error from the selected J2534 driver
    /// </summary>
    /// <returns>
    /// A string that describes a J2534 driver error if it was available or an
    /// empty string if it was not available
    /// </returns>
    // ---------------------------------------------------------------------
    internal string ReadLastError()
    {
        // The driver writes an ASCII, NUL-terminated text into this 80-byte buffer through the
        // address of its first element. TrimEnd removes the trailing NUL padding: a buffer holding
        // three letters followed by 77 zero bytes becomes a three-character string. If the export
        // is missing or its status is not STATUS_NOERROR, the result is an empty string.
        byte[] errorDescription = new byte[80];
        if( PassThruLoader.Instance.getLastErrorFn != null && PassThruLoader.Instance.getLastErrorFn(
                ref errorDescription[0] ) == (int)J2534_Status.STATUS_NOERROR )
            return Encoding.ASCII.GetString( errorDescription ).TrimEnd( '\0' );
        return string.Empty;
    }

    /// <summary>
    /// Ask the driver to release the function library
    /// </summary>
    // ---------------------------------------------------------------------
    internal bool UnloadFunctionLibrary()
    {
        // Returns false without raising LibraryUnloaded when the export is missing or the call
        // throws. The driver's return status is ignored, so any status counts as success. The
        // module handle is not released here; that is done by UnloadLibraryBindings.
        if( this.getNextDeviceFn == null )
            return false;
        try
        {
            uint deviceId = 0;
            this.getNextDeviceFn( IntPtr.Zero, ref deviceId, IntPtr.Zero );
        }
        catch( Exception ) { return false; }
        this.OnLibraryUnloaded( null );
        return true;
    }

    #region entry-points

    /// <summary>
    /// Open a device by name, or by the configured handle when no name is given
    /// </summary>
    // ---------------------------------------------------------------------
    internal int OpenDevice( string name, ref uint deviceId )
    {
        // The handle-based entry point must be bound even when a name is given, because this check
        // runs before the branch.
        if( this.connectByHandleFn == null )
        {
            throw new InvalidOperationException( StringTable.bup( 22762 ) );
        }
        if( string.IsNullOrEmpty( name ) )
        {
            // A nonzero majorVersion from the adapter session becomes the starting device id;
            // otherwise the caller's deviceId is passed on unchanged.
            if( AdapterSession.Instance.majorVersion != 0u )
            {
                deviceId = AdapterSession.Instance.majorVersion;
            }
            // On a zero status the driver is asked to release its function library right away, and
            // that status is returned.
            int result = this.OpenDeviceHandle( IntPtr.Zero, ref deviceId );
            if( result == 0 )
            {
                this.UnloadFunctionLibrary();
            }
            return result;
        }
        // Success marks the loader as connected; other statuses leave IsConnected as it was,
        // possibly still true from an earlier open.
        int retVal = this.openDeviceFn( name, ref deviceId );
        if( retVal == 0 )
        {
            this.IsConnected = true;
        }
        else if( retVal == ConstantProvider.buv( 22 ) )
        {
            // A status matching this constant returns immediately and skips the unload request
            // below.
            if( !string.IsNullOrEmpty( name ) )
                return retVal;
        }
        // Runs after a successful open, and also after a failed one when IsConnected was already
        // true from an earlier open.
        if( this.IsConnected )
        {
            this.UnloadFunctionLibrary();
        }
        return retVal;
    }

    // ---------------------------------------------------------------------
    internal int OpenDeviceHandle( IntPtr device, ref uint deviceId )
    {
        if( this.connectByHandleFn == null )
        {
            throw new InvalidOperationException( StringTable.bup( 22698 ) );
        }
        // On a nonzero status IsConnected keeps its previous value rather than being cleared.
        int retVal = this.connectByHandleFn( device, ref deviceId );
        if( retVal == 0 )
        {
            this.IsConnected = true;
        }
        return retVal;
    }

    /// <summary>
    /// Close the selected device
    /// </summary>
    /// <param name="deviceId">J2534 device identifier</param>
    /// <returns>J2534_Status as an integer</returns>
    // ---------------------------------------------------------------------
    internal int CloseDevice( uint deviceId )
    {
        if( this.closeDeviceFn == null )
        {
            throw new InvalidOperationException( StringTable.bup( 22936 ) );
        }
        // Bookkeeping is reset only on a zero status: the recorded channel is dropped from
        // activeChannels, ActiveChannelId becomes the uint.MaxValue marker, and IsConnected is
        // cleared.
        int retVal = this.closeDeviceFn( deviceId );
        if( retVal == 0 )
        {
            if( this.activeChannels.IndexOf( this.ActiveChannelId ) >= 0 )
            {
                this.activeChannels.Remove( this.ActiveChannelId );
            }
            this.ActiveChannelId = uint.MaxValue;
            this.IsConnected = false;
        }
        // The active flag is cleared whatever the close status was, so a failed close still lets a
        // later ConnectChannel proceed.
        if( this.isActive )
        {
            this.isActive = false;
        }
        return retVal;
    }

    // ---------------------------------------------------------------------
    internal int ConnectChannel( uint deviceId, uint protocolId, uint flags, uint baudrate, ref uint channelId )
    {
        // Channels are connected and listed by PassThruSupport, which holds the opened device.
        return PassThruSupport.Instance.ConnectChannel( deviceId, protocolId, flags, baudrate, ref channelId );
        this.deviceStatusEnteredMutex.WaitOne();
        int retVal = ConstantProvider.buv( 129 );
        if( this.connectFn == null )
        {
            this.deviceStatusEnteredMutex.ReleaseMutex();
            throw new InvalidOperationException( StringTable.bup( 22962 ) );
        }
        if( this.isActive )
        {
            this.deviceStatusEnteredMutex.ReleaseMutex();
            return ConstantProvider.buv( 130 );
        }
        try
        {
            retVal = this.connectFn( deviceId, protocolId, flags, baudrate, ref channelId );
            if( retVal != ConstantProvider.buv( 5 ) )
            {
                this.ActiveChannelId = channelId;
                this.isActive = true;
                this.activeChannels.Add( this.ActiveChannelId );
            }
        }
        catch( Exception )
        {
            try
            {
                if( retVal == 0 )
                {
                    this.deviceStatusEnteredMutex.ReleaseMutex();
                    this.DisconnectChannel( channelId );
                }
            }
            catch( Exception ) { }
            this.isActive = false;
            throw;
        }
        finally
        {
            this.deviceStatusEnteredMutex.ReleaseMutex();
        }
        return retVal;
    }

    // ---------------------------------------------------------------------
    internal int DisconnectChannel( uint channelId )
    {
        // Passes the id to PassThruSupport and returns its status unchanged, matching
        // ConnectChannel, which opens channels through the same owner.
        return PassThruSupport.Instance.DisconnectChannel( channelId );
        this.deviceStatusEnteredMutex.WaitOne();
        if( !this.activeChannels.Contains( channelId ) )
        {
            this.deviceStatusEnteredMutex.ReleaseMutex();
            return 0;
        }
        if( this.disconnectFn == null )
        {
            this.deviceStatusEnteredMutex.ReleaseMutex();
            throw new InvalidOperationException( StringTable.bup( 23119 ) );
        }
        int retVal;
        try
        {
            retVal = this.disconnectFn( channelId );
            this.isActive = false;
            this.activeChannels.Remove( channelId );
        }
        finally
        {
            this.deviceStatusEnteredMutex.ReleaseMutex();
        }
        return retVal;
    }
    #endregion

    #region Driver Interactions

    /// <summary>
    /// Clear the device list and (re)load the registry info
    /// </summary>
    // ---------------------------------------------------------------------
    internal void RefreshDevices()
    {
        // A null filter lets LoadDevices choose between the adapter's product name and the product
        // alias list.
        this.LoadDevices( null );
    }

    // ---------------------------------------------------------------------
    internal void LoadDevices( string[] deviceNames )
    {
        // Clearing first means a reload replaces the previous entries instead of adding to them.
        this.driverDataArrayList.Clear();
        try
        {
            if( deviceNames == null )
            {
                // When no names are given but the session has a product set, the registry scan is
                // limited to that product's name; with the default product, the null filter
                // reaches ReadDeviceRegistry, which then matches against ProductRegistry.Aliases.
                if( AdapterSession.Instance.Product != default( DT_Product ) )
                {
                    ProductRegistry.ProductInfo product = ProductRegistry.FindProductById( (int)AdapterSession.Instance.Product );
                    deviceNames = new string[] { product.Name };
                }
            }
            this.ReadDeviceRegistry( deviceNames );
        }
        catch( Exception )
        {
            // Any exception while reading, including a failed product lookup, discards partial
            // results, so listeners see an empty list rather than a partial one.
            this.driverDataArrayList.Clear();
        }
        // Raised after success and after failure alike, so handlers must check Devices rather than
        // assume that entries were found.
        this.OnDevicesLoaded( null );
    }

    /// <summary>
    /// Returns -1 when opening the driver list throws (the error is logged), 0 when the list key
    /// does not exist, and otherwise the number of entries now in the list. Because LoadDevices
    /// cleared the list just before, that number equals the entries added by this call.
    /// </summary>
    private int ReadDeviceRegistry( string[] drivers )
    {
        RegistryKey key = null;
        RegistryKey driverInfos = null;

        try
        {
            key = registryMainKey;
            driverInfos = key.OpenSubKey( StringTable.bup( 23085 ), false );
        }
        catch( Exception ex )
        {
            DiagnosticLog.Instance.SendPipeNotice( StringTable.bup( 23395 ), StringTable.bup( 23312 ), ex, MessageType.Debug );
            return -1;
        }
        ArrayList matchingNames = new ArrayList();

        if( driverInfos == null )
        {
            return 0; // no drivers installed
        }

        // First pass keeps only subkey names found in the filter, compared with
        // StringEqualityComparer; a null filter uses ProductRegistry.Aliases instead. For example,
        // with subkeys A, B and C and a filter of {C, A}, matchingNames holds A and C in registry
        // order.
        string[] driverNames = driverInfos.GetSubKeyNames();
        for( int i = 0; i < driverNames.Length; i++ )
        {
            string driverName = driverNames[i];

            if( drivers == null )
            {
                if( ProductRegistry.Aliases.Contains<string>( driverName, new StringEqualityComparer() ) )
                        matchingNames.Add( driverName );
            }
            else
            {
                if( drivers.Contains<string>( driverName, new StringEqualityComparer() ) )
                        matchingNames.Add( driverName );
            }
        }
        driverNames = (string[])matchingNames.ToArray( typeof( string ) );
        for( int i = 0; i < driverNames.Length; i++ )
        {
            string driverName = driverNames[i];
            DeviceEntry device = new DeviceEntry();

            // RegistryKey.ToString gives the key's full name, starting with the hive name. The
            // child name is appended after a separator so that LoadDeviceAttributes can later
            // remove the hive prefix and reopen the key relative to registryMainKey.
            device.driverRegPath = string.Concat( driverInfos.ToString(),
                    StringTable.bup( 21733 ), driverName );

            // Attributes are filled in before the entry is added, so an entry whose key cannot be
            // read is still listed, with only driverRegPath set.
            this.LoadDeviceAttributes( ref device );
            this.driverDataArrayList.Add( device );
        }

        driverInfos.Close();
        key.Close();

        return this.driverDataArrayList.Count;
    }

    /// <summary>
    /// Appends without sorting; ordering happens only when Devices is read.
    /// </summary>
    private void AddDevice( DeviceEntry device )
    {
        driverDataArrayList.Add( device );
    }

    /// <summary>
    /// Add descriptive information about a driver from its registry key
    /// </summary>
    /// <param name="device">J2534 driver data</param>
    // ---------------------------------------------------------------------
    private void LoadDeviceAttributes( ref DeviceEntry device )
    {
        // With no registry path there is nothing to read, and the entry is left unchanged.
        if( device.driverRegPath == null )
        {
            return;
        }
        string keyPath = device.driverRegPath;
        RegistryKey driver;
        try
        {
            string rootName = this.registryMainKey == null ? null : this.registryMainKey.ToString();
            // Removes the hive name plus a separator from the full path, giving a path relative to
            // registryMainKey; the single-argument OpenSubKey opens the key read-only.
            keyPath = keyPath.Replace( string.Concat( rootName, StringTable.bup( 21562 ) ), string.Empty );
            driver = this.registryMainKey.OpenSubKey( keyPath );
        }
        catch( Exception ex )
        {
            DiagnosticLog.Instance.SendPipeNotice( StringTable.bup( 21560 ), StringTable.bup( 21782 ), ex, MessageType.Debug );
            return;
        }
        // A key that no longer exists returns null rather than throwing, and the entry is left
        // without attributes.
        if( driver == null )
        {
            return;
        }

        try
        {
            // Each value name is compared with four fixed names to fill driverCode, vendorName,
            // driverPath and exceptionDescription; other values are ignored. A value that is not a
            // string makes the cast throw, and the outer catch logs it and skips the version step.
            foreach( string keyName in driver.GetValueNames() )
            {
                if( keyName == StringTable.bup( 22267 ) )
                    device.driverCode = (string)driver.GetValue( keyName );
                else if( keyName == StringTable.bup( 22270 ) )
                    device.vendorName = (string)driver.GetValue( keyName );
                else if( keyName == StringTable.bup( 22263 ) )
                    device.driverPath = (string)driver.GetValue( keyName );
                else if( keyName == StringTable.bup( 22151 ) )
                    device.exceptionDescription = ( (string)driver.GetValue( keyName ) == null ) ? string.Empty : (string)driver.GetValue( keyName );
            }

            // File.Exists returns false for a null or empty path, so an entry without a library
            // path goes to the else branch and is marked not loaded.
            if( File.Exists( device.driverPath ) )
            {
                try
                {
                    // FileVersion and ProductVersion are read in separate attempts, so a missing
                    // field falls back to the shared placeholder text on its own without affecting
                    // the other.
                    FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo( device.driverPath );
                    if( versionInfo != null && versionInfo.FileVersion != null )
                        device.driverVersion = versionInfo.FileVersion;
                    else
                        device.driverVersion = StringTable.bup( 22525 );
                }
                catch( NullReferenceException ) { device.driverVersion = StringTable.bup( 22525 ); }
                try
                {
                    FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo( device.driverPath );
                    if( versionInfo != null && versionInfo.ProductVersion != null )
                        device.productVersion = versionInfo.ProductVersion;
                    else
                        device.productVersion = StringTable.bup( 22525 );
                }
                catch( NullReferenceException ) { device.productVersion = StringTable.bup( 22525 ); }
                device.isLoaded = true;
            }
            else
            {
                device.isLoaded = false;
                device.driverVersion = device.productVersion = StringTable.bup( 22525 );
            }
        }
        catch( Exception ex )
        {
            DiagnosticLog.Instance.SendPipeNotice( StringTable.bup( 22517 ), StringTable.bup( 22425 ), ex, MessageType.Debug );
        }
        finally
        {
            // Closes the driver key whether attribute reading succeeded or was logged as a
            // failure.
            driver.Close();
        }
    }

    #endregion

    // ---------------------------------------------------------------------
    internal uint SelectDevice( DeviceEntry driverReg )
    {
        // While a library is bound, a nonzero status is returned and nothing changes; the caller
        // must call UnloadLibraryBindings before switching drivers.
        if( this.isLibraryLoaded )
            return (uint)ConstantProvider.buv( 130 );

        if( driverReg == null )
            throw new ArgumentException( StringTable.bup( 20950 ) );

        // LoadFunctionLibrary either returns 0 or throws, so SelectedDevice is set whenever it
        // does not throw. Because LoadFunctionLibrary first clears bindings, which resets
        // SelectedDevice to null, a throwing load leaves no device selected. The method itself
        // returns 0 on every path that does not throw after the loaded check.
        if( this.LoadFunctionLibrary( driverReg ) == 0u )
            this.SelectedDevice = driverReg;
        return 0;
    }

    private bool IsValidPointer( IntPtr pointer )
    {
        if( pointer == IntPtr.Zero )
            return false;
        return true;
    }

    /// <summary>
    /// Check the signature of the driver library, load it and bind its
    /// entry points
    /// </summary>
    // ---------------------------------------------------------------------
    private uint LoadFunctionLibrary( DeviceEntry device )
    {
        // The flag is reset first so that it only reflects checks made on this library.
        AdapterSession.Instance.IsLoaded = false;
        string libraryPath = device.driverPath;
        // Earlier bindings are released before the path is checked, so even a rejected path leaves
        // no library bound and SelectedDevice null.
        this.UnloadLibraryBindings();
        if( libraryPath == null || libraryPath == string.Empty )
            throw new ArgumentException( StringTable.bup( 20905 ) );
        if( !File.Exists( libraryPath ) )
            throw new ArgumentException( StringTable.bup( 20828 ) );

        SBUtils.__Global.SetLicenseKey( StringTable.bup( 20848 ) );
        TElAuthenticodeManager manager = new TElAuthenticodeManager();
        // Every signature is examined, and the session flag is set when any signature has no
        // signing certificate, a common name outside the four accepted names, a validity value
        // other than 1, or a timestamp that is missing, has no certificate, or has a validity
        // other than 1. A file that cannot be opened for signature reading also sets it. For
        // example, with two signatures where only the second lacks a certificate, the flag ends up
        // true. The outcome only sets AdapterSession.Instance.IsLoaded; execution continues to
        // LoadLibrary in every case.
        if( manager.Open( libraryPath ) )
        {
            for( int i = 0; i < manager.SignatureCount; i++ )
            {
                TElAuthenticodeSignature signature = manager.get_Signatures( i );
                if( signature.SigningCertificate == null )
                {
                    AdapterSession.Instance.IsLoaded = true;
                    continue;
                }
                TElAuthenticodeTimestamp timestamp = signature.Timestamp;
                string commonName = signature.SigningCertificate.SubjectName.CommonName;
                if( commonName != StringTable.bup( 21238 ) && commonName != StringTable.bup( 21122 )
                    && commonName != StringTable.bup( 21004 ) && commonName != StringTable.bup( 21358 ) )
                {
                    AdapterSession.Instance.IsLoaded = true;
                    continue;
                }
                if( (int)signature.Validity != 1 )
                    AdapterSession.Instance.IsLoaded = true;
                else if( (int)signature.Validity == ConstantProvider.buv( 9 ) )
                    AdapterSession.Instance.IsLoaded = true;
                else if( timestamp == null || timestamp.SigningCertificate == null )
                    AdapterSession.Instance.IsLoaded = true;
                else if( (int)timestamp.Validity != 1 )
                    AdapterSession.Instance.IsLoaded = true;
            }
        }
        else
        {
            AdapterSession.Instance.IsLoaded = true;
        }

        // A zero handle throws with bindings already cleared and isLibraryLoaded still false, so
        // the loader stays in the unloaded state.
        this.libraryHandle = LoadLibrary( libraryPath );
        if( this.libraryHandle == IntPtr.Zero )
            throw new InvalidProgramException( StringTable.bup( 21365 ) );

        // Required exports throw through GetFunction when missing. The module handle then stays
        // loaded while isLibraryLoaded is false, and the next load attempt frees it through
        // UnloadLibraryBindings.
        this.connectByHandleFn = this.GetFunction<ConnectByHandleDelegate>( StringTable.bup( 27653 ), true );
        this.openDeviceFn = this.GetFunction<OpenDeviceDelegate>( StringTable.bup( 27653 ), true );
        this.closeDeviceFn = this.GetFunction<CloseDeviceDelegate>( StringTable.bup( 28099 ), true );
        this.connectFn = this.GetFunction<ConnectDelegate>( StringTable.bup( 28125 ), true );
        this.disconnectFn = this.GetFunction<DisconnectDelegate>( StringTable.bup( 28144 ), true );
        this.readMessagesFn = this.GetFunction<ReadMessagesDelegate>( StringTable.bup( 28037 ), true );
        this.writeMessagesFn = this.GetFunction<WriteMessagesDelegate>( StringTable.bup( 28074 ), true );
        this.startPeriodicMsgFn = this.GetFunction<StartPeriodicMsgDelegate>( StringTable.bup( 28083 ), true );
        this.stopPeriodicMsgFn = this.GetFunction<StopPeriodicMsgDelegate>( StringTable.bup( 28014 ), true );
        this.startMsgFilterFn = this.GetFunction<StartMsgFilterDelegate>( StringTable.bup( 27929 ), true );
        // Same export as startMsgFilterFn, bound through the signature that takes a raw
        // flow-control pointer.
        this.setFilterFn = this.GetFunction<SetFilterDelegate>( StringTable.bup( 27929 ), true );
        this.stopMsgFilterFn = this.GetFunction<StopMsgFilterDelegate>( StringTable.bup( 28395 ), true );
        this.setVoltageFn = this.GetFunction<SetVoltageDelegate>( StringTable.bup( 28510 ), true );
        this.ioctlFn = this.GetFunction<IoctlDelegate>( StringTable.bup( 28449 ), true );
        // Optional exports become null delegates when missing and do not stop the load.
        this.readVersionFn = this.GetFunction<ReadVersionDelegate>( StringTable.bup( 26838 ), false );
        this.getLastErrorFn = this.GetFunction<GetLastErrorDelegate>( StringTable.bup( 26874 ), false );
        this.scanDevicesFn = this.GetFunction<ScanDevicesDelegate>( StringTable.bup( 26765 ), false );
        this.clearCacheFn = this.GetFunction<ClearCacheDelegate>( StringTable.bup( 26789 ), false );
        this.getDeviceDetailsFn = this.GetFunction<GetDeviceDetailsDelegate>( StringTable.bup( 26645 ), false );
        this.getDeviceInfoFn = this.GetFunction<GetDeviceInfoDelegate>( StringTable.bup( 27115 ), false );
        this.getNextDeviceFn = this.GetFunction<GetNextDeviceDelegate>( StringTable.bup( 27014 ), false );
        // A library that exports the device-iteration function must also provide an I/O control
        // entry point; otherwise loading stops with the same error used for missing exports.
        if( this.getNextDeviceFn != null && this.ioctlFn == null )
            throw new InvalidProgramException( StringTable.bup( 27664 ) );

        // The interface-version function is looked up by ordinal. IsOpen is set to true first and
        // turned back to false when the pointer is zero or no delegate could be made, so afterward
        // it reports whether this function is available.
        IntPtr pInterfaceVersion = GetProcAddressByOrdinal( this.libraryHandle, new IntPtr( ConstantProvider.buv( 131 ) ) );
        AdapterSession.Instance.IsOpen = true;
        if( this.IsValidPointer( pInterfaceVersion ) )
        {
            this.getInterfaceVersionFn = (GetInterfaceVersionDelegate)Marshal
                .GetDelegateForFunctionPointer( pInterfaceVersion,
                    typeof( GetInterfaceVersionDelegate ) );
            if( this.getInterfaceVersionFn == null )
                AdapterSession.Instance.IsOpen = false;
        }
        else
        {
            AdapterSession.Instance.IsOpen = false;
        }
        // Set only after every binding has succeeded, so SelectDevice's loaded check never sees a
        // partly bound library.
        this.isLibraryLoaded = true;
        return 0;
    }

    /// <summary>
    /// Marshal an exported function of the loaded library to a delegate
    /// </summary>
    /// <returns>The delegate, or null if an optional export was not found</returns>
    // ---------------------------------------------------------------------
    private T GetFunction<T>( string exportName, bool required ) where T : class
    {
        // Export names are looked up as ANSI strings, the default for this import. A missing
        // export throws when required and returns null when optional, so callers can tell an
        // absent optional function apart by the null delegate.
        IntPtr pFunction = GetProcAddress( this.libraryHandle, exportName );
        if( !this.IsValidPointer( pFunction ) )
            return required ? throw new InvalidProgramException( StringTable.bup( 27664 ) ) : null;
        T function = Marshal.GetDelegateForFunctionPointer( pFunction, typeof( T ) ) as T;
        if( required && function == null )
            throw new InvalidProgramException( StringTable.bup( 27664 ) );
        return function;
    }

    /// <summary>
    /// Perform cleanup on loaded J2534 driver entry-points and free the library
    /// </summary>
    // ---------------------------------------------------------------------
    internal void UnloadLibraryBindings()
    {
        // Delegates are cleared before the module is freed so that no binding, including the slots
        // held by PassThruSupport, still points into released code.
        this.connectByHandleFn = null;
        this.openDeviceFn = null;
        this.closeDeviceFn = null;
        this.connectFn = null;
        this.disconnectFn = null;
        this.readMessagesFn = null;
        this.writeMessagesFn = null;
        this.startPeriodicMsgFn = null;
        this.stopPeriodicMsgFn = null;
        this.startMsgFilterFn = null;
        this.setFilterFn = null;
        this.stopMsgFilterFn = null;
        this.setVoltageFn = null;
        this.readVersionFn = null;
        this.getLastErrorFn = null;
        this.ioctlFn = null;
        this.scanDevicesFn = null;
        this.clearCacheFn = null;
        this.getDeviceDetailsFn = null;
        this.getDeviceInfoFn = null;
        this.getNextDeviceFn = null;
        this.SelectedDevice = null;
        this.isLibraryLoaded = false;
        if( this.libraryHandle != IntPtr.Zero )
        {
            // If the release fails, the exception is thrown before the handle is reset, so the
            // handle is kept and a later call to this method tries to free it again, while all
            // bindings are already null.
            if( !FreeLibrary( this.libraryHandle ) )
                throw new UnauthorizedAccessException( StringTable.bup( 25249 ) );
        }
        this.libraryHandle = IntPtr.Zero;
    }

    #region Fingerprint

    /// <summary>
    /// Run a fingerprint command through the driver's I/O control
    /// </summary>
    // ---------------------------------------------------------------------
    public FingerPrintResultContainer ExecuteFingerprintCommand( ref IFingerPrintCommandContainer request )
    {
        // The request must be the concrete container type, and a device must be open; either
        // failure throws a DADException with a session-level result code before anything is sent.
        FingerPrintResultContainer result = new FingerPrintResultContainer();
        FingerPrintCommandContainer command = request as FingerPrintCommandContainer;
        if( command == null )
            throw CreateException( ConstantProvider.buv( 20 ), 25154 );
        if( !this.IsConnected )
            throw CreateException( ConstantProvider.buv( 21 ), 25212 );

        ProtocolConstants.CommandCode commandCode = (ProtocolConstants.CommandCode)command.commReq;
        int code = (int)commandCode;
        // Several groups are defined relative to these two bases. For example, a code equal to
        // baseCode + 4 lies in the baseCode + 3 to baseCode + 5 range and is sent as a generic
        // command, while baseCode + 6 reads an id.
        int baseCode = ConstantProvider.buv( 27 );
        int templateCode = ConstantProvider.buv( 76 );
        FingerprintResult fpResult;
        // The original request is attached to the result before dispatch, so even a failed command
        // returns it.
        result.origReq = request;

        if( code == ConstantProvider.buv( 3 ) || code == ConstantProvider.buv( 68 )
            || code == ConstantProvider.buv( 19 ) || code == ConstantProvider.buv( 69 ) )
        {
            fpResult = this.SendCommandWithId( commandCode, command.reqArg1 );
            SetResult( result, fpResult );
            return result;
        }
        // These codes send an argument and read back an id; on success any data is cleared and the
        // id is returned in retVal1.
        if( code == baseCode + 1 || code == baseCode + 2 || code == templateCode || code == ConstantProvider.buv( 135 ) )
        {
            uint id = 0;
            fpResult = this.SendCommandReadId( commandCode, command.reqArg1, out id );
            if( SetResult( result, fpResult ) )
            {
                result.resData = null;
                result.retVal1 = id;
            }
            return result;
        }
        // Commands that carry nothing but the code; only the status is reported.
        if( code == ConstantProvider.buv( 6 ) || ( code >= baseCode + 3 && code <= baseCode + 5 ) || code == ConstantProvider.buv( 66 ) )
        {
            fpResult = this.SendGenericCommand( commandCode );
            SetResult( result, fpResult );
            return result;
        }
        // Commands without an argument that return an id from the device.
        if( code == baseCode || code == baseCode + 6 || code == templateCode + 1 )
        {
            uint id = 0;
            fpResult = this.ReadCommandId( commandCode, out id );
            if( SetResult( result, fpResult ) )
                result.retVal1 = id;
            return result;
        }
        if( code == templateCode + 2 )
        {
            uint id = 0;
            fpResult = this.VerifyTemplate( commandCode, command.reqArg1, command.reqData, out id );
            if( SetResult( result, fpResult ) )
                result.retVal1 = id;
            return result;
        }
        if( code == templateCode + 3 )
        {
            uint id = 0;
            fpResult = this.IdentifyTemplate( commandCode, command.reqData, out id );
            if( SetResult( result, fpResult ) )
                result.retVal1 = id;
            return result;
        }
        // Data is copied again into a new array the caller owns, so the result does not share the
        // helper's buffer.
        if( code == ConstantProvider.buv( 132 ) )
        {
            byte[] data = null;
            fpResult = this.GetData( commandCode, out data );
            if( SetResult( result, fpResult ) )
            {
                result.resData = new byte[data.Length];
                Array.Copy( data, result.resData, data.Length );
            }
            return result;
        }
        if( code == ConstantProvider.buv( 134 ) )
        {
            byte[] data = null;
            fpResult = this.GetDataById( commandCode, command.reqArg1, out data );
            if( SetResult( result, fpResult ) )
            {
                result.resData = new byte[data.Length];
                Array.Copy( data, result.resData, data.Length );
            }
            return result;
        }
        if( code == ConstantProvider.buv( 133 ) )
        {
            fpResult = this.SetTemplate( commandCode, command.reqData, command.reqArg1 );
            if( SetResult( result, fpResult ) )
                result.resData = null;
            return result;
        }
        // Casting the difference to unsigned accepts only the constant and the value one above it.
        // A code one below the constant wraps to uint.MaxValue and fails the test.
        if( (uint)( code - ConstantProvider.buv( 136 ) ) <= 1u )
        {
            fpResult = this.SetButton( commandCode, command.reqArg1, command.reqArg2 );
            if( SetResult( result, fpResult ) )
                result.resData = null;
            return result;
        }
        // Any code not matched by the groups above ends here; each helper also checks the code
        // again and throws if it does not belong to that helper.
        throw new ArgumentException( StringTable.bup( 25091 ) );
    }

    /// <summary>
    /// Fill in the result of a command
    /// </summary>
    /// <returns>true if the command succeeded</returns>
    private static bool SetResult( FingerPrintResultContainer result, FingerprintResult fpResult )
    {
        // A nonzero device status is stored and any data is cleared, returning false so that
        // callers skip filling retVal1 or resData. Zero stores the default status and returns
        // true. commRes is reset in both cases because these failures come from the device, not
        // from communication.
        result.commRes = default( DT_Com_Result );
        if( fpResult != default( FingerprintResult ) )
        {
            result.fpRes = fpResult;
            result.resData = null;
            return false;
        }
        result.fpRes = default( FingerprintResult );
        return true;
    }

    /// <summary>
    /// The numeric code is cast straight to DT_Com_Result, and the message id is looked up in
    /// StringTable to give the extra text.
    /// </summary>
    private static DADException CreateException( int comResult, int messageId )
    {
        return new DADException() { ComResult = (DT_Com_Result)comResult, ExtraResultInfo = StringTable.bup( messageId ) };
    }

    /// <summary>
    /// The device id of the diagnostic session goes in the ChannelID position, together with a
    /// fixed I/O control id. The driver's int status is reinterpreted through uint as a
    /// FingerprintResult. ioctlFn must be bound, which requires a loaded library.
    /// </summary>
    private FingerprintResult InvokeIoctl( IntPtr pMessage, IntPtr pResponse )
    {
        return (FingerprintResult)(uint)this.ioctlFn( DiagnosticSession.Instance.DeviceId,
            (uint)ConstantProvider.buv( 137 ), pMessage, pResponse );
    }

    /// <summary>
    /// Throw when a failing status lies outside the device's own result range
    /// </summary>
    private static void CheckIoctlStatus( FingerprintResult status, int busyMessageId, int failureMessageId )
    {
        // Statuses within the inclusive range set by the two constants are returned to the caller
        // unchanged. Statuses outside it throw: two particular values produce the busy message
        // with one result code, and anything else produces the failure message with another. For
        // example, a status one above the upper limit that matches neither value throws using
        // failureMessageId.
        if( (uint)status < (uint)ConstantProvider.buv( 138 ) || (uint)status > (uint)ConstantProvider.buv( 139 ) )
        {
            if( (int)status == ConstantProvider.buv( 30 ) || (int)status == ConstantProvider.buv( 22 ) )
                throw CreateException( ConstantProvider.buv( 21 ), busyMessageId );
            throw CreateException( ConstantProvider.buv( 48 ), failureMessageId );
        }
    }

    // ---------------------------------------------------------------------
    private FingerprintResult SendGenericCommand( ProtocolConstants.CommandCode commandCode )
    {
        int code = (int)commandCode;
        // Accepts the single code and the range of codes from the second constant up to that
        // constant plus the third; the unsigned difference makes codes below the start wrap to
        // large values and be rejected.
        if( code != ConstantProvider.buv( 6 ) && (uint)( code - ConstantProvider.buv( 62 ) ) > (uint)ConstantProvider.buv( 6 )
            && code != ConstantProvider.buv( 66 ) )
            throw CreateException( ConstantProvider.buv( 20 ), 25135 );

        // The helpers below share the same pattern: fill a default struct, copy it and a response
        // struct into unmanaged memory, and treat a zero pointer as a failure to allocate. After
        // the I/O control call, a nonzero status frees both blocks before CheckIoctlStatus decides
        // whether to throw. A zero status reads the response back from unmanaged memory, and any
        // error in that read is reported as a DADException.
        MsgGeneric message = default( MsgGeneric );
        RspGeneric response = default( RspGeneric );
        message.CommandId = (uint)commandCode;
        IntPtr pMessage = GenericMarshal.MarshalFrom<MsgGeneric>( message );
        if( pMessage.Equals( IntPtr.Zero ) )
            throw CreateException( ConstantProvider.buv( 20 ), 25552 );
        IntPtr pResponse = GenericMarshal.MarshalFrom<RspGeneric>( response );
        if( pResponse.Equals( IntPtr.Zero ) )
            throw CreateException( ConstantProvider.buv( 20 ), 25552 );

        // The status is checked before the response is read, because after a failure the response
        // block may not hold a valid reply.
        FingerprintResult status = this.InvokeIoctl( pMessage, pResponse );
        if( status != default( FingerprintResult ) )
        {
            Marshal.FreeHGlobal( pMessage );
            Marshal.FreeHGlobal( pResponse );
            CheckIoctlStatus( status, 25574, 25528 );
            return status;
        }
        try
        {
            // The result of the read is discarded; a generic response carries nothing the caller
            // needs beyond the status.
            GenericMarshal.MarshalTo<RspGeneric>( pResponse );
        }
        catch( Exception )
        {
            throw CreateException( ConstantProvider.buv( 20 ), 25552 );
        }
        Marshal.FreeHGlobal( pMessage );
        return status;
    }

    // ---------------------------------------------------------------------
    private FingerprintResult SendCommandWithId( ProtocolConstants.CommandCode commandCode, uint id )
    {
        // Only four command codes carry a single id argument through this helper.
        int code = (int)commandCode;
        if( code != ConstantProvider.buv( 3 ) && code != ConstantProvider.buv( 68 )
            && code != ConstantProvider.buv( 19 ) && code != ConstantProvider.buv( 69 ) )
            throw CreateException( ConstantProvider.buv( 20 ), 25447 );

        FingerprintResult status = default( FingerprintResult );
        MsgGenericId message = default( MsgGenericId );
        RspGeneric response = default( RspGeneric );
        message.CommandId = (uint)commandCode;
        message.Id = id;
        IntPtr pMessage = GenericMarshal.MarshalFrom<MsgGenericId>( message );
        if( pMessage.Equals( IntPtr.Zero ) )
            throw CreateException( ConstantProvider.buv( 20 ), 25384 );
        IntPtr pResponse = GenericMarshal.MarshalFrom<RspGeneric>( response );
        if( pResponse.Equals( IntPtr.Zero ) )
            throw CreateException( ConstantProvider.buv( 20 ), 25384 );

        // Unlike the other helpers, an exception from the driver call frees both blocks and is
        // turned into the busy DADException instead of being passed on.
        try
        {
            status = this.InvokeIoctl( pMessage, pResponse );
        }
        catch( Exception )
        {
            Marshal.FreeHGlobal( pMessage );
            Marshal.FreeHGlobal( pResponse );
            throw CreateException( ConstantProvider.buv( 21 ), 25406 );
        }
        if( status != default( FingerprintResult ) )
        {
            // Freeing is wrapped so that a failure here is reported as the same busy exception as
            // a failed call.
            try
            {
                Marshal.FreeHGlobal( pMessage );
                Marshal.FreeHGlobal( pResponse );
            }
            catch( Exception )
            {
                throw CreateException( ConstantProvider.buv( 21 ), 25406 );
            }
            CheckIoctlStatus( status, 25406, 31984 );
            return status;
        }
        try
        {
            GenericMarshal.MarshalTo<RspGeneric>( pResponse );
        }
        catch( Exception )
        {
            throw CreateException( ConstantProvider.buv( 20 ), 25384 );
        }
        Marshal.FreeHGlobal( pMessage );
        return status;
    }

    // ---------------------------------------------------------------------
    private FingerprintResult ReadCommandId( ProtocolConstants.CommandCode commandCode, out uint id )
    {
        // The id starts at uint.MaxValue, so a caller reading it after a nonzero status sees that
        // value instead of a stale id.
        id = uint.MaxValue;
        int code = (int)commandCode;
        // The accepted codes here must match the group that ExecuteFingerprintCommand sends to
        // this helper, or a dispatched request is rejected.
        if( code != ConstantProvider.buv( 27 ) && code != ConstantProvider.buv( 67 ) && code != ConstantProvider.buv( 70 ) )
            throw CreateException( ConstantProvider.buv( 20 ), 31935 );

        MsgGeneric message = default( MsgGeneric );
        RspGenericId response = default( RspGenericId );
        message.CommandId = (uint)commandCode;
        IntPtr pMessage = GenericMarshal.MarshalFrom<MsgGeneric>( message );
        if( pMessage.Equals( IntPtr.Zero ) )
            throw CreateException( ConstantProvider.buv( 20 ), 31840 );
        IntPtr pResponse = GenericMarshal.MarshalFrom<RspGenericId>( response );
        if( pResponse.Equals( IntPtr.Zero ) )
            throw CreateException( ConstantProvider.buv( 20 ), 31840 );

        FingerprintResult status = this.InvokeIoctl( pMessage, pResponse );
        if( status != default( FingerprintResult ) )
        {
            Marshal.FreeHGlobal( pMessage );
            Marshal.FreeHGlobal( pResponse );
            CheckIoctlStatus( status, 31862, 32200 );
            return status;
        }
        try
        {
            // The response struct is replaced by the copy read from unmanaged memory, and its Id
            // becomes the out value.
            response = GenericMarshal.MarshalTo<RspGenericId>( pResponse );
        }
        catch( Exception )
        {
            throw CreateException( ConstantProvider.buv( 20 ), 31840 );
        }
        Marshal.FreeHGlobal( pMessage );
        id = response.Id;
        return status;
    }

    // ---------------------------------------------------------------------
    private FingerprintResult SendCommandReadId( ProtocolConstants.CommandCode commandCode, uint argument, out uint id )
    {
        // The argument goes to the device in the Id field, and the id returned in the response
        // becomes the out value; uint.MaxValue stays in place when the device reports an error.
        id = uint.MaxValue;
        int code = (int)commandCode;
        // Accepts the constant and the value one above it through the unsigned-difference test,
        // plus two single codes.
        if( (uint)( code - ConstantProvider.buv( 60 ) ) > 1u && code != ConstantProvider.buv( 76 )
            && code != ConstantProvider.buv( 135 ) )
            throw CreateException( ConstantProvider.buv( 20 ), 32247 );

        MsgGenericId message = default( MsgGenericId );
        RspGenericId response = default( RspGenericId );
        message.CommandId = (uint)commandCode;
        message.Id = argument;
        IntPtr pMessage = GenericMarshal.MarshalFrom<MsgGenericId>( message );
        if( pMessage.Equals( IntPtr.Zero ) )
            throw CreateException( ConstantProvider.buv( 20 ), 32184 );
        IntPtr pResponse = GenericMarshal.MarshalFrom<RspGenericId>( response );
        if( pResponse.Equals( IntPtr.Zero ) )
            throw CreateException( ConstantProvider.buv( 20 ), 32184 );

        FingerprintResult status = this.InvokeIoctl( pMessage, pResponse );
        if( status != default( FingerprintResult ) )
        {
            Marshal.FreeHGlobal( pMessage );
            Marshal.FreeHGlobal( pResponse );
            CheckIoctlStatus( status, 32078, 32000 );
            return status;
        }
        try
        {
            response = GenericMarshal.MarshalTo<RspGenericId>( pResponse );
        }
        catch( Exception )
        {
            throw CreateException( ConstantProvider.buv( 20 ), 32184 );
        }
        Marshal.FreeHGlobal( pMessage );
        id = response.Id;
        return status;
    }

    // ---------------------------------------------------------------------
    private FingerprintResult VerifyTemplate( ProtocolConstants.CommandCode commandCode, uint templateId, byte[] data, out uint matchId )
    {
        // The template to check against goes in Id, and the sample data must be exactly the fixed
        // template length; a shorter or longer array throws before any memory is allocated.
        matchId = uint.MaxValue;
        if( (int)commandCode != ConstantProvider.buv( 140 ) )
            throw CreateException( ConstantProvider.buv( 20 ), 32463 );
        if( data == null || data.Length != ConstantProvider.buv( 141 ) )
            throw CreateException( ConstantProvider.buv( 20 ), 32496 );

        MsgVerifyTemplate message = default( MsgVerifyTemplate );
        RspGenericId response = default( RspGenericId );
        message.CommandId = (uint)commandCode;
        message.Id = templateId;
        // Exactly the fixed template length is copied into the message's Data field, which must be
        // able to hold that many bytes.
        Array.Copy( data, message.Data, ConstantProvider.buv( 141 ) );
        IntPtr pMessage = GenericMarshal.MarshalFrom<MsgVerifyTemplate>( message );
        if( pMessage.Equals( IntPtr.Zero ) )
            throw CreateException( ConstantProvider.buv( 20 ), 32447 );
        IntPtr pResponse = GenericMarshal.MarshalFrom<RspGenericId>( response );
        if( pResponse.Equals( IntPtr.Zero ) )
            throw CreateException( ConstantProvider.buv( 20 ), 32447 );

        FingerprintResult status = this.InvokeIoctl( pMessage, pResponse );
        if( status != default( FingerprintResult ) )
        {
            Marshal.FreeHGlobal( pMessage );
            Marshal.FreeHGlobal( pResponse );
            CheckIoctlStatus( status, 32333, 32263 );
            return status;
        }
        try
        {
            response = GenericMarshal.MarshalTo<RspGenericId>( pResponse );
        }
        catch( Exception )
        {
            throw CreateException( ConstantProvider.buv( 20 ), 32447 );
        }
        Marshal.FreeHGlobal( pMessage );
        matchId = response.Id;
        return status;
    }

    // ---------------------------------------------------------------------
    private FingerprintResult IdentifyTemplate( ProtocolConstants.CommandCode commandCode, byte[] data, out uint matchId )
    {
        // Works like VerifyTemplate but sends no template id, so the device searches by the data
        // alone and returns the matching id.
        matchId = uint.MaxValue;
        if( (int)commandCode != ConstantProvider.buv( 142 ) )
            throw CreateException( ConstantProvider.buv( 20 ), 32718 );
        if( data == null || data.Length != ConstantProvider.buv( 141 ) )
            throw CreateException( ConstantProvider.buv( 20 ), 32759 );

        MsgIdentifyTemplate message = default( MsgIdentifyTemplate );
        RspGenericId response = default( RspGenericId );
        message.CommandId = (uint)commandCode;
        Array.Copy( data, message.Data, ConstantProvider.buv( 141 ) );
        IntPtr pMessage = GenericMarshal.MarshalFrom<MsgIdentifyTemplate>( message );
        if( pMessage.Equals( IntPtr.Zero ) )
            throw CreateException( ConstantProvider.buv( 20 ), 32702 );
        IntPtr pResponse = GenericMarshal.MarshalFrom<RspGenericId>( response );
        if( pResponse.Equals( IntPtr.Zero ) )
            throw CreateException( ConstantProvider.buv( 20 ), 32702 );

        FingerprintResult status = this.InvokeIoctl( pMessage, pResponse );
        if( status != default( FingerprintResult ) )
        {
            Marshal.FreeHGlobal( pMessage );
            Marshal.FreeHGlobal( pResponse );
            CheckIoctlStatus( status, 32588, 32518 );
            return status;
        }
        try
        {
            response = GenericMarshal.MarshalTo<RspGenericId>( pResponse );
        }
        catch( Exception )
        {
            throw CreateException( ConstantProvider.buv( 20 ), 32702 );
        }
        Marshal.FreeHGlobal( pMessage );
        matchId = response.Id;
        return status;
    }

    // ---------------------------------------------------------------------
    private FingerprintResult GetData( ProtocolConstants.CommandCode commandCode, out byte[] data )
    {
        // data stays null unless the call succeeds, which is why the dispatcher touches it only
        // when SetResult returns true.
        data = null;
        if( (int)commandCode != ConstantProvider.buv( 132 ) )
            throw CreateException( ConstantProvider.buv( 20 ), 30925 );

        MsgGeneric message = default( MsgGeneric );
        RspGenericGetData response = default( RspGenericGetData );
        message.CommandId = (uint)commandCode;
        IntPtr pMessage = GenericMarshal.MarshalFrom<MsgGeneric>( message );
        if( pMessage.Equals( IntPtr.Zero ) )
            throw CreateException( ConstantProvider.buv( 20 ), 30966 );
        IntPtr pResponse = GenericMarshal.MarshalFrom<RspGenericGetData>( response );
        if( pResponse.Equals( IntPtr.Zero ) )
            throw CreateException( ConstantProvider.buv( 20 ), 30966 );

        FingerprintResult status = this.InvokeIoctl( pMessage, pResponse );
        if( status != default( FingerprintResult ) )
        {
            Marshal.FreeHGlobal( pMessage );
            Marshal.FreeHGlobal( pResponse );
            CheckIoctlStatus( status, 30852, 30814 );
            return status;
        }
        try
        {
            response = GenericMarshal.MarshalTo<RspGenericGetData>( pResponse );
        }
        catch( Exception )
        {
            throw CreateException( ConstantProvider.buv( 20 ), 30966 );
        }
        Marshal.FreeHGlobal( pMessage );
        // Copies the response bytes into a new array, so the caller does not share the struct's
        // buffer.
        data = new byte[response.Data.Length];
        Array.Copy( response.Data, data, response.Data.Length );
        return status;
    }

    // ---------------------------------------------------------------------
    private FingerprintResult GetDataById( ProtocolConstants.CommandCode commandCode, uint id, out byte[] data )
    {
        // Like GetData, but the id sent in the request selects the record to return.
        data = null;
        if( (int)commandCode != ConstantProvider.buv( 134 ) )
            throw CreateException( ConstantProvider.buv( 20 ), 30725 );

        MsgGenericId message = default( MsgGenericId );
        RspGenericGetData response = default( RspGenericGetData );
        message.CommandId = (uint)commandCode;
        message.Id = id;
        IntPtr pMessage = GenericMarshal.MarshalFrom<MsgGenericId>( message );
        if( pMessage.Equals( IntPtr.Zero ) )
            throw CreateException( ConstantProvider.buv( 20 ), 31182 );
        IntPtr pResponse = GenericMarshal.MarshalFrom<RspGenericGetData>( response );
        if( pResponse.Equals( IntPtr.Zero ) )
            throw CreateException( ConstantProvider.buv( 20 ), 31182 );

        FingerprintResult status = this.InvokeIoctl( pMessage, pResponse );
        if( status != default( FingerprintResult ) )
        {
            Marshal.FreeHGlobal( pMessage );
            Marshal.FreeHGlobal( pResponse );
            CheckIoctlStatus( status, 31196, 31126 );
            return status;
        }
        try
        {
            response = GenericMarshal.MarshalTo<RspGenericGetData>( pResponse );
        }
        catch( Exception )
        {
            throw CreateException( ConstantProvider.buv( 20 ), 31182 );
        }
        Marshal.FreeHGlobal( pMessage );
        data = new byte[response.Data.Length];
        Array.Copy( response.Data, data, response.Data.Length );
        return status;
    }

    // ---------------------------------------------------------------------
    private FingerprintResult SetButton( ProtocolConstants.CommandCode commandCode, uint buttonNumber, uint value )
    {
        if( (uint)( (int)commandCode - ConstantProvider.buv( 136 ) ) > 1u )
            throw CreateException( ConstantProvider.buv( 20 ), 31069 );
        // Only button number 0 gets past this check; for example, button 1 throws before any
        // memory is allocated.
        if( buttonNumber > 0u )
            throw CreateException( ConstantProvider.buv( 20 ), 30982 );

        MsgSetButton message = default( MsgSetButton );
        RspGeneric response = default( RspGeneric );
        message.CommandId = (uint)commandCode;
        // Button number and value are sent as given; value is not checked here.
        message.ButtonNumber = buttonNumber;
        message.Value = value;
        IntPtr pMessage = GenericMarshal.MarshalFrom<MsgSetButton>( message );
        if( pMessage.Equals( IntPtr.Zero ) )
            throw CreateException( ConstantProvider.buv( 20 ), 31437 );
        IntPtr pResponse = GenericMarshal.MarshalFrom<RspGeneric>( response );
        if( pResponse.Equals( IntPtr.Zero ) )
            throw CreateException( ConstantProvider.buv( 20 ), 31437 );

        FingerprintResult status = this.InvokeIoctl( pMessage, pResponse );
        if( status != default( FingerprintResult ) )
        {
            Marshal.FreeHGlobal( pMessage );
            Marshal.FreeHGlobal( pResponse );
            CheckIoctlStatus( status, 31443, 31381 );
            return status;
        }
        try
        {
            GenericMarshal.MarshalTo<RspGeneric>( pResponse );
        }
        catch( Exception )
        {
            throw CreateException( ConstantProvider.buv( 20 ), 31437 );
        }
        Marshal.FreeHGlobal( pMessage );
        return status;
    }

    // ---------------------------------------------------------------------
    private FingerprintResult SetTemplate( ProtocolConstants.CommandCode commandCode, byte[] data, uint templateId )
    {
        if( (int)commandCode != ConstantProvider.buv( 133 ) )
            throw CreateException( ConstantProvider.buv( 20 ), 31324 );
        // The template id has an inclusive upper limit: an id equal to the constant is accepted
        // and one more is rejected. The data must be exactly the fixed template length.
        if( data == null || data.Length != ConstantProvider.buv( 141 ) || templateId > (uint)ConstantProvider.buv( 119 ) )
            throw CreateException( ConstantProvider.buv( 20 ), 31237 );

        MsgSetTemplate message = default( MsgSetTemplate );
        RspGeneric response = default( RspGeneric );
        message.CommandId = (uint)commandCode;
        message.Id = templateId;
        Array.Copy( data, message.Data, ConstantProvider.buv( 141 ) );
        IntPtr pMessage = GenericMarshal.MarshalFrom<MsgSetTemplate>( message );
        if( pMessage.Equals( IntPtr.Zero ) )
            throw CreateException( ConstantProvider.buv( 20 ), 31692 );
        IntPtr pResponse = GenericMarshal.MarshalFrom<RspGeneric>( response );
        if( pResponse.Equals( IntPtr.Zero ) )
            throw CreateException( ConstantProvider.buv( 20 ), 31692 );

        FingerprintResult status = this.InvokeIoctl( pMessage, pResponse );
        if( status != default( FingerprintResult ) )
        {
            Marshal.FreeHGlobal( pMessage );
            Marshal.FreeHGlobal( pResponse );
            CheckIoctlStatus( status, 31698, 31636 );
            return status;
        }
        try
        {
            // The read result is not used; a zero status alone means the template was stored.
            GenericMarshal.MarshalTo<RspGeneric>( pResponse );
        }
        catch( Exception )
        {
            throw CreateException( ConstantProvider.buv( 20 ), 31692 );
        }
        Marshal.FreeHGlobal( pMessage );
        return status;
    }
    #endregion
}
