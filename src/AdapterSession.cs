/*
 * Holds the process-wide state of one pass-through adapter session: a lazily created singleton
 * carrying device identity strings, channel and protocol numbers, a 64-byte buffer and a 24-slot
 * PASSTHRU_MSG array. The instance constructor fills the install and version fields from the
 * IMClean.exe App Paths registry key under LocalMachine. If that read fails, it keeps the defaults
 * and logs the error. Timeout and the fallback flag are not stored here but forwarded to
 * J2534Session.Instance, and EffectiveTimeout combines them with static limits loaded from
 * ConstantProvider. Reset puts the message array, buffer and channel fields back to their starting
 * values and releases DiagnosticSession's channel.
 */
using FENLAVIA.DAD.DTObjects;
using FENLAVIA.DAD.J2534.Objects;
using ElroLio.IIMClean;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

internal class AdapterSession
{

    /// <summary>
    /// These read-only values are set once by the static constructor from ConstantProvider;
    /// RetryCount is an int while the others are uint.
    /// </summary>
    public static readonly uint BaseFlags;
    public static readonly uint MinTimeout;
    public static readonly uint FallbackTimeout;
    public static readonly int RetryCount;
    /// <summary>
    /// Backing field for Instance, created on first access.
    /// </summary>
    private static AdapterSession instance;
    private byte[] buffer;

    internal bool isReady;

    internal bool isEnabled;
    private DT_Product product;

    private int statusCode;

    private string adapterName;

    private string[] supportedModes;

    private string serialNumber;

    private string libraryPath;

    private string deviceName;

    private string vendorName;
    private string dllPath;
    private DateTime lastChecked;

    private bool useFallback;

    private string apiVersion;

    private uint timeout;

    internal uint channelId;

    internal uint txFlags;

    internal uint protocolId;

    internal uint connectFlags;

    internal uint deviceId;

    internal bool isInstalled;

    internal bool isSupported;

    internal string installPath;

    internal uint majorVersion;

    internal uint minorVersion;

    internal List<string> warnings;

    private PASSTHRU_MSG[] messages;

    private bool isOpen;
    private bool isLoaded;

    /// <summary>
    /// Builds the object on the first read and returns that same object on every later read.
    /// </summary>
    internal static AdapterSession Instance
    {
        get
        {
            if (AdapterSession.instance != null)
            {
                return AdapterSession.instance;
            }
            AdapterSession.instance = new AdapterSession();
            return AdapterSession.instance;
        }
    }

    internal byte[] Buffer
    {
        get
        {
            return this.buffer;
        }
        set
        {
            this.buffer = value;
        }
    }

    internal DT_Product Product
    {
        get
        {
            return this.product;
        }
        set
        {
            this.product = value;
        }
    }

    internal int StatusCode
    {
        get
        {
            return this.statusCode;
        }
        set
        {
            this.statusCode = value;
        }
    }

    internal string AdapterName
    {
        get
        {
            return this.adapterName;
        }
        set
        {
            this.adapterName = value;
        }
    }

    internal string[] SupportedModes
    {
        get
        {
            return this.supportedModes;
        }
        set
        {
            this.supportedModes = value;
        }
    }

    internal string SerialNumber
    {
        get
        {
            return this.serialNumber;
        }
        set
        {
            this.serialNumber = value;
        }
    }

    internal string LibraryPath
    {
        get
        {
            return this.libraryPath;
        }
        set
        {
            this.libraryPath = value;
        }
    }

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

    internal string VendorName
    {
        get
        {
            return this.vendorName;
        }
        set
        {
            this.vendorName = value;
        }
    }
    internal string DllPath
    {
        get
        {
            return this.dllPath;
        }
        set
        {
            this.dllPath = value;
        }
    }

    internal DateTime LastChecked
    {
        get
        {
            return this.lastChecked;
        }
        set
        {
            this.lastChecked = value;
        }
    }

    /// <summary>
    /// UseFallback and Timeout are J2534Session's extended flag (inverted: the fallback timeout is
    /// its extended timeout) and its Timeout, which IMClean sets.
    /// </summary>
    internal bool UseFallback
    {
        get
        {
            return !J2534Session.Instance.IsExtended;
        }
        set
        {
            J2534Session.Instance.IsExtended = !value;
        }
    }

    internal string ApiVersion
    {
        get
        {
            return this.apiVersion;
        }
        set
        {
            this.apiVersion = value;
        }
    }

    internal uint Timeout
    {
        get
        {
            return J2534Session.Instance.Timeout;
        }
        set
        {
            J2534Session.Instance.Timeout = value;
        }
    }

    /// <summary>
    /// When UseFallback is false (J2534Session is extended), FallbackTimeout wins outright.
    /// Otherwise Timeout is raised to at least MinTimeout: a Timeout of 0 returns MinTimeout, while
    /// one above MinTimeout is returned as is.
    /// </summary>
    internal uint EffectiveTimeout
    {
        get
        {
            if (!this.UseFallback)
            {
                return AdapterSession.FallbackTimeout;
            }
            if (this.Timeout < AdapterSession.MinTimeout)
            {
                return AdapterSession.MinTimeout;
            }
            return this.Timeout;
        }
    }

    internal PASSTHRU_MSG[] Messages
    {
        get
        {
            return this.messages;
        }
        set
        {
            this.messages = value;
        }
    }

    public bool IsOpen
    {
        get
        {
            return this.isOpen;
        }
        internal set
        {
            this.isOpen = value;
        }
    }

    public bool IsLoaded
    {
        get
        {
            return this.isLoaded;
        }
        internal set
        {
            this.isLoaded = value;
        }
    }

    internal AdapterSession()
    {
        this.timeout = 60000U;
        // These defaults remain for any field whose registry assignment below is not reached
        // before an exception.
        this.isInstalled = true;
        this.lastChecked = DateTime.Now;
        this.product = DT_Product.cdz;
        this.installPath = string.Empty;
        this.majorVersion = 0;
        this.minorVersion = 100;
        this.isSupported = false;
        this.warnings = new List<string>();
        // 0x40 gives a 64-byte buffer; Reset allocates the same size again.
        this.Buffer = new byte[0x40];
        Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine;
        try
        {
            // If the subkey is absent, OpenSubKey returns null and the next GetValue throws, so
            // control jumps to the catch with every default kept.
            registryKey = registryKey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\IMClean.exe");
            string text = (string)registryKey.GetValue(null);
            this.installPath = (string)registryKey.GetValue("Release_Notes", string.Empty);
            // DWORD registry values come back boxed as int, hence the cast through int. A value
            // stored as another type throws InvalidCastException and ends the read here.
            this.minorVersion = (uint)((int)registryKey.GetValue("Ping_Interval_Milliseconds", 100));
            this.isSupported = ((uint)((int)registryKey.GetValue("Disable_Alerts", 0)) > 0U);
            // GetVersionInfo throws if the path in the key's default value names no file. In that
            // case installPath, minorVersion and isSupported are already set, while majorVersion
            // and isInstalled keep their defaults.
            this.ApiVersion = FileVersionInfo.GetVersionInfo(text).FileVersion;
            text = Path.Combine(text, "Drivers\\");
            this.majorVersion = (uint)((int)registryKey.GetValue("Delay_Period_Milliseconds", 0));
            this.isInstalled = ((uint)((int)registryKey.GetValue("Animal_Dilbert", 1)) > 0U);
            registryKey.Close();
            registryKey.Dispose();
        }
        catch (Exception ex)
        {
            this.ApiVersion = string.Empty;
            // The null-conditional call covers the case where OpenSubKey returned null.
            registryKey?.Close();
            DiagnosticLog.Instance.LogErrorMessage("IMClean Driver: constructor w", "Error fetching database state!", ex);
        }
        // Allocated outside the try, so the array exists whether or not the registry read
        // succeeded.
        this.messages = new PASSTHRU_MSG[0x18];
        for (int i = 0; i < this.messages.Length; i += 3)
        {
            this.messages[i] = new PASSTHRU_MSG(0x48);
        }
    }

    /// <summary>
    /// Returns the session to the constructor's message layout and clears the buffer and channel,
    /// protocol, flag and ready fields. DiagnosticSession's channel is released along the way.
    /// </summary>
    internal DT_IGenericResponse<bool> Reset()
    {
        this.messages = new PASSTHRU_MSG[0x18];
        for (int i = 0; i < this.messages.Length; i += 3)
        {
            this.messages[i] = new PASSTHRU_MSG(0x48);
        }
        // Release happens before the local channel fields are cleared below.
        DiagnosticSession.Instance.ReleaseChannel();

        this.Buffer = new byte[0x40];
        this.connectFlags = 0U;
        // Writes the flag on the singleton through Instance, which is this same object when Reset
        // is called on AdapterSession.Instance.
        Instance.isReady = false;
        // channelId is set to uint.MaxValue here, not 0.
        this.channelId = uint.MaxValue;
        this.protocolId = 0U;
        this.txFlags = 0U;
        // Both the result code and the boolean data come from ConstantProvider rather than from
        // any outcome of the steps above.
        return new GenericResponse<bool>
        {
            CommResult = (DT_Com_Result)ConstantProvider.buv(1),
            Data = ConstantProvider.buv(3) != 0
        };
    }

    /// <summary>
    /// Runs once, before the first use of the type, so the readonly limits are set before Instance
    /// builds an object or EffectiveTimeout reads them.
    /// </summary>
    static AdapterSession()
    {
        AdapterSession.BaseFlags = (uint)ConstantProvider.buv(73);
        AdapterSession.MinTimeout = (uint)ConstantProvider.buv(31);
        AdapterSession.FallbackTimeout = (uint)ConstantProvider.buv(74);
        AdapterSession.RetryCount = ConstantProvider.buv(49);
    }
}
