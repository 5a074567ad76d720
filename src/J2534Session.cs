/*
 * Holds the settings and transfer state of a J2534 pass-through session in one lazily created
 * instance. Several members are ref returns or forwarding properties over AdapterSession.Instance,
 * so the channel id, flags, buffer, Enabled flag and serial number are shared with it rather than
 * stored here. The constructor sets defaults from ConstantProvider and then overwrites them from
 * registry values under HKEY_LOCAL_MACHINE; if any read fails, it keeps what was already set,
 * empties Version and logs the error. LoadResponse rebuilds the message pool, calls
 * ConnectionController to release the channel and resets the shared state.
 */
using System;

internal class J2534Session
{

    /// <summary>
    /// Set once in the static constructor and never changed; EffectiveTimeout picks among these and
    /// the per-instance Timeout.
    /// </summary>
    public static readonly uint ConnectTimeout;
    public static readonly uint MinimumTimeout;
    public static readonly uint ExtendedTimeout;
    public static readonly int RetryCount;

    private static J2534Session instance;

    /// <summary>
    /// The runtime runs this before the first use of any static member, so the timeout limits are
    /// set before any instance computes EffectiveTimeout.
    /// </summary>
    static J2534Session()
    {
        ConnectTimeout = (uint)ConstantProvider.Next(71);
        ExtendedTimeout = (uint)ConstantProvider.Next(72);
        RetryCount = ConstantProvider.Next(49);
        MinimumTimeout = (uint)ConstantProvider.Next(31);
    }

    /// <summary>
    /// The first access runs the constructor, and with it the registry reads; later accesses return
    /// that same object.
    /// </summary>
    internal static J2534Session Instance
    {
        get
        {
            if (instance == null)
            {
                instance = new J2534Session();
            }

            return instance;
        }        
    }

    private byte[] buffer;
    /// <summary>
    /// The private buffer field is not used here; reading or assigning Buffer acts on
    /// AdapterSession's array, so an assignment replaces the array AdapterSession holds.
    /// </summary>
    internal byte[] Buffer
    {
        get { return AdapterSession.Instance.Buffer; }
        set { AdapterSession.Instance.Buffer = value; }
    }
              
    /// <summary>
    /// Assigning through this ref writes AdapterSession.Instance.isReady directly; it does not
    /// touch this class's own IsReady.
    /// </summary>
    internal ref bool Enabled => ref AdapterSession.Instance.isReady;
    internal bool Locked;             

    private ElroLio.IIMClean.DT_Product product;
    internal ElroLio.IIMClean.DT_Product Product 
    { 
        get { return this.product; }
        set { this.product = value; } 
    }
    private int mode;
    internal int Mode 
    { 
        get { return this.mode; }
        set { this.mode = value; }
    }
    private string text;
    internal string Text 
    { 
        get { return this.text; }
        set { this.text = value; }
    }               
    private string[] tags;
    internal string[] Tags 
    { 
        get { return this.tags; }
        set { this.tags = value; } 
    }
    private string title;
    /// <summary>
    /// Forwards to AdapterSession; it is separate from the Serial property below, which is stored
    /// here.
    /// </summary>
    internal string SerialNumber 
    { 
        get { return AdapterSession.Instance.SerialNumber; }
        set { AdapterSession.Instance.SerialNumber = value; }
    }
                
    private string key;
    internal string Key 
    { 
        get { return this.key; }
        set { this.key = value; } 
    }
    private string owner;
    internal string Owner 
    { 
        get { return this.owner; }
        set { this.owner = value; }
    }               
    private string region;
    internal string Region 
    { 
        get { return this.region; }
        set { this.region = value; } 
    }
    private string serial;
    internal string Serial 
    { 
        get { return this.serial; }
        set { this.serial = value; }
    }

    private DateTime timestamp;
    internal DateTime Timestamp 
    { 
        get { return this.timestamp; }
        set { this.timestamp = value; } 
    }          
    private bool isExtended;
    internal bool IsExtended 
    { 
        get { return this.isExtended; }
        set { this.isExtended = value; }
    }
               
    private string version;
    internal string Version 
    { 
        get { return this.version; }
        set { this.version = value; } 
    }         
    private uint timeout;
    internal uint Timeout 
    { 
        get { return this.timeout; }
        set { this.timeout = value; }
    }
    /// <summary>
    /// Extended mode always wins; otherwise Timeout is raised to the minimum. For example, with a
    /// minimum of 500, a Timeout of 200 gives 500 and a Timeout of 800 gives 800.
    /// </summary>
    internal uint EffectiveTimeout
    {
        get
        {
            return this.IsExtended ? J2534Session.ExtendedTimeout : this.Timeout < J2534Session.MinimumTimeout ? J2534Session.MinimumTimeout : this.Timeout;
        }
    }

    // The buffer, the handles, Enabled and the serial in SerialNumber are stored in AdapterSession, where
    // the channels, the shared PassThruChannelBase and DiagnosticLog read them.
    internal ref uint ChannelId => ref AdapterSession.Instance.channelId;
    internal ref uint TxFlags => ref AdapterSession.Instance.txFlags;
    internal ref uint ProtocolId => ref AdapterSession.Instance.protocolId;
    internal ref uint ConnectFlags => ref AdapterSession.Instance.connectFlags;
    internal ref uint DeviceId => ref AdapterSession.Instance.deviceId;
    internal bool UseProtocolSelection; 
    internal bool HasAdmin;  
    internal string ServiceAddress; 
    internal uint Revision; 
    internal uint Build; 
    internal System.Collections.Generic.List<string> Entries;    

    private FENLAVIA.DAD.J2534.Objects.PASSTHRU_MSG[] messages;
    internal FENLAVIA.DAD.J2534.Objects.PASSTHRU_MSG[] Messages 
    { 
        get { return this.messages; }
        set { this.messages = value; } 
    }


    private bool isReady;
    public bool IsReady 
    { 
        get { return this.isReady; } 
        internal set { this.isReady = value; }
    }

    private bool isValid;
    public bool IsValid 
    { 
        get { return this.isValid; } 
        internal set { this.isValid = value; }
    }        

    internal J2534Session()
    {
        // Defaults are assigned before the try block, so any value the registry read does not
        // reach keeps its default.
        this.Timeout = (uint)ConstantProvider.Next(69);

        this.HasAdmin = ConstantProvider.Next(1) != 0;
        this.Build = (uint)ConstantProvider.Next(1);
        this.Revision = (uint)ConstantProvider.Next(1);
        this.UseProtocolSelection = ConstantProvider.Next(1) != 0;
        this.Product = (ElroLio.IIMClean.DT_Product)ConstantProvider.Next(49);
        this.ServiceAddress = string.Empty;

        // Local time of construction.
        this.Timestamp = DateTime.Now;

        this.Entries = new System.Collections.Generic.List<string>();
        // Goes through the Buffer property, so this array is stored in AdapterSession.
        this.Buffer = new byte[ConstantProvider.Next(6)];
        Microsoft.Win32.RegistryKey registryKey = null;
        try
        {
            // 32-bit apps need to be informed that they're looking for 64-bit reg keys...
            registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Drew Technologies\J25334.MT20.GUI.Drew.IMClean", ConstantProvider.Next(1) != 0);
            // If the subkey does not exist, OpenSubKey returns null and this call throws, which
            // sends control to the catch block with every default still in place.
            string appDir = (string)registryKey.GetValue("AppDirectory");

            // A missing value leaves ServiceAddress as an empty string rather than null.
            this.ServiceAddress = (string)registryKey.GetValue("IMClean_PortName") ?? string.Empty;

            // GetValue returns object, so the (int) unbox only succeeds for a DWORD value; any
            // other registry type throws InvalidCastException and ends the reads here. The
            // comparison is unsigned.
            this.UseProtocolSelection = (uint)(int)registryKey.GetValue("Use_Diagnostic_Protocol_Selection", ConstantProvider.Next(1)) > (uint)ConstantProvider.Next(1);

            this.Version = System.Diagnostics.FileVersionInfo.GetVersionInfo(appDir).FileVersion;

            appDir = System.IO.Path.Combine(appDir, "Log Files");

            // Each read falls back to its ConstantProvider default when the named value is absent.
            this.Revision = (uint)(int)registryKey.GetValue("IMClean_PortName_DUT_RX_Ack_ms", ConstantProvider.Next(1));
            this.HasAdmin = (uint)(int)registryKey.GetValue("IMClean_PortName_DUT_Debug_Log", ConstantProvider.Next(1)) > (uint)ConstantProvider.Next(1);
            this.Build = (uint)(int)registryKey.GetValue("IMClean_PortName_TOOL_Tx_Ack_ms", ConstantProvider.Next(1));
            registryKey.Close();
        }
        catch (Exception ex)
        {
            // Properties read before the exception keep their registry values; only Version is
            // reset here.
            this.Version = string.Empty;
            registryKey?.Close();
            DiagnosticLogger.Instance.SendErrorWithException("IMClean_PortName_Log_File_Path", "Initialize_Driver()", ex);
        }

        // Slots are filled from the starting index in steps of the loop increment; slots the loop
        // skips stay null.
        this.messages = new FENLAVIA.DAD.J2534.Objects.PASSTHRU_MSG[ConstantProvider.Next(24)];
        for (int i = ConstantProvider.Next(1); i < this.messages.Length; i += ConstantProvider.Next(3))
        {
            this.messages[i] = new FENLAVIA.DAD.J2534.Objects.PASSTHRU_MSG(ConstantProvider.Next(70));
        }
    }

    /// <summary>
    /// Resets transfer state before a new exchange. It rebuilds the message pool, releases the
    /// current channel, and clears the protocol id, flags and buffer.
    /// </summary>
    internal ElroLio.IIMClean.DT_IGenericResponse<bool> LoadResponse()
    {
        // Replaces the whole pool, so messages from the previous exchange are dropped rather than
        // reused.
        this.messages = new FENLAVIA.DAD.J2534.Objects.PASSTHRU_MSG[ConstantProvider.Next(24)];
        for (int i = ConstantProvider.Next(1); i < this.messages.Length; i += ConstantProvider.Next(3))
        {
            this.messages[i] = new FENLAVIA.DAD.J2534.Objects.PASSTHRU_MSG(ConstantProvider.Next(70));
        }

        // This call comes before ChannelId is overwritten below.
        ConnectionController.Instance.ReleaseChannel();

        this.ProtocolId = (uint)ConstantProvider.Next(1);
        this.TxFlags = (uint)ConstantProvider.Next(1);
        // uint.MaxValue marks the channel as not open.
        this.ChannelId = uint.MaxValue;
        this.Buffer = new byte[ConstantProvider.Next(6)];
        this.ConnectFlags = (uint)ConstantProvider.Next(1);
        // Enabled is a ref to AdapterSession's flag, so going through Instance or this writes the
        // same field.
        J2534Session.Instance.Enabled = ConstantProvider.Next(1) != 0;

        // Both fields come from ConstantProvider, so the response is the same on every call.
        return new GenericResponse<bool>()
        {
            CommResult = (ElroLio.IIMClean.DT_Com_Result)ConstantProvider.Next(1),
            Data = ConstantProvider.Next(3) != 0
        };
    }
}
