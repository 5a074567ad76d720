/*
 * Finds pass-thru driver entries in the registry, loads one driver library, binds its exports to
 * delegate fields, and wraps device, channel and fingerprint-command calls around those delegates.
 * ScanDevices fills a list of DeviceEntry objects from registry subkeys. SelectDevice then calls
 * LoadDriver, which records an Authenticode check in J2534Session.Instance.IsValid, loads the
 * library and resolves the exports. OpenDevice, ConnectChannel and ExecuteCommand can only run
 * after that, because every delegate field is null before a load and after UnloadLibrary.
 * ExecuteCommand picks a typed sender by packet code, and each sender moves one request struct and
 * one response struct through unmanaged memory via PassThruIoctl.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using ElroLio.AcyncPipes;

using FENLAVIA.DAD;
using FENLAVIA.DAD.Fingerprint;
using FENLAVIA.DAD.J2534.Objects;

using ElroLio.IIMClean;
using SBAuthenticode;
using StatusCode = AppEnvironment.StatusCode;

using Microsoft.Win32;

/// <summary>
/// One shared instance, reached through Instance, holds at most one loaded library at a time;
/// _hLibrary and the delegate fields are filled by LoadDriver and cleared by UnloadLibrary.
/// </summary>
internal class PassThruSupport
{
	/// <summary>
	/// LoadDriver compares the integer value of both signature.Validity and timestamp.Validity
	/// against this; any other value counts as not valid for that signature.
	/// </summary>
	private const int ValidSignature = 1;

	/// <summary>
	/// Created on the first read of Instance and kept for the life of the process.
	/// </summary>
	private static PassThruSupport _theSingletonInstance;

	/// <summary>
	/// Backing delegate lists for the two events; the add and remove accessors swap them with a
	/// compare-and-exchange instead of a lock.
	/// </summary>
	private StatusEventHandler mOnStatusChanged;
	private ErrorEventHandler mOnErrorOccurred;

	internal const string RegistryRoot = "SOFTWARE\\PassThruSupport.04.04";
	/// <summary>
	/// DeviceEntry objects built by AddSubKeys. ScanDevices empties the list at the start of every
	/// scan and again if the scan throws, so a failed scan leaves it empty rather than half filled.
	/// </summary>
	private ArrayList _alAllDriversFound;
	/// <summary>
	/// Set when PassThruConnect returns 0 and cleared by DisconnectChannel, CloseDevice, a throwing
	/// connect or SetReady(false). While it is true, ConnectChannel refuses to open a second
	/// channel.
	/// </summary>
	private bool _bActive;

	/// <summary>
	/// Bound by LoadDriver. The ones loaded as required make LoadDriver throw if the export is
	/// missing. The optional ones may stay null, so callers such as ReadLastError and TryDisconnect
	/// check them before calling.
	/// </summary>
	internal OpenDelegate PassThruOpen;
	internal OpenNamedDelegate PassThruOpenNamed;
	internal CloseDelegate PassThruClose;
	internal ConnectDelegate PassThruConnect;
	internal DisconnectDelegate PassThruDisconnect;
	internal ReadMsgsDelegate PassThruReadMsgs;
	internal WriteMsgsDelegate PassThruWriteMsgs;
	internal StartPeriodicMsgDelegate PassThruStartPeriodicMsg;
	internal StopPeriodicMsgDelegate PassThruStopPeriodicMsg;
	internal StartMsgFilterDelegate PassThruStartMsgFilter;
	internal StartMsgFilterNoFlowControlDelegate PassThruStartMsgFilterNoFlowControl;
	internal StopMsgFilterDelegate PassThruStopMsgFilter;
	internal SetProgrammingVoltageDelegate PassThruSetProgrammingVoltage;
	internal ReadVersionDelegate PassThruReadVersion;
	internal GetLastErrorDelegate PassThruGetLastError;
	internal IoctlDelegate PassThruIoctl;
	internal ScanDevicesDelegate PassThruScanDevices;
	internal DeviceStatusDelegate PassThruDeviceStatus;
	internal GetVersionDelegate PassThruGetVersion;
	internal GetDeviceInfoDelegate PassThruGetDeviceInfo;
	internal GetNextDeviceDelegate PassThruGetNextDevice;
	internal GetFunctionTableDelegate PassThruGetFunctionTable;

	/// <summary>
	/// Boxed uint channel ids. ArrayList matches them through Equals, so lookups must also pass a
	/// uint, which is why DisconnectChannel's uint argument finds entries added by ConnectChannel.
	/// </summary>
	private ArrayList _openChannels;
	private bool _bDriverLoaded;
	/// <summary>
	/// Module handle returned by LoadLibrary, IntPtr.Zero when no library is loaded; UnloadLibrary
	/// frees it.
	/// </summary>
	private IntPtr _hLibrary;
	/// <summary>
	/// Serializes ConnectChannel and DisconnectChannel. A Mutex can be re-entered by the thread
	/// that owns it, so the DisconnectChannel call inside ConnectChannel's catch block does not
	/// deadlock. Each WaitOne there is paired with its own ReleaseMutex.
	/// </summary>
	private Mutex _channelMutex;

	internal const string NameValue = "Name";
	internal const string VendorValue = "Vendor";
	internal const string FunctionLibraryValue = "FunctionLibrary";
	internal const string ConfigApplicationValue = "ConfigApplication";
	internal const uint DefaultTimeout = 99u;

	private bool _bDeviceOpen;
	/// <summary>
	/// Holds the channel id from the last ConnectChannel, not a device id. CloseDevice resets it to
	/// uint.MaxValue.
	/// </summary>
	private uint _openDeviceId;
	private string _deviceName;
	private DeviceEntry _currentDevice;
	private bool _bSupported;
	private bool _bVerified;

	/// <summary>
	/// Base key for both the subkey scan and ReadEntry, which strips this key's name back off
	/// stored paths before reopening them.
	/// </summary>
	private RegistryKey _localMachine = Registry.LocalMachine;
	private string _strPreferDriverPath = String.Empty;

	[DllImport("kernel32.dll", EntryPoint = "LoadLibrary")]
	internal static extern IntPtr LoadLibrary(string fileName);

	[DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
	private static extern bool FreeLibrary(IntPtr module);

	[DllImport("kernel32.dll", EntryPoint = "GetProcAddress")]
	internal static extern IntPtr GetProcAddress(IntPtr module, string procName);

	/// <summary>
	/// Win32 GetProcAddress also accepts an export ordinal in place of a name pointer when the
	/// value fits in the low word. LoadDriver uses this overload to look up the function-table
	/// export by number.
	/// </summary>
	[DllImport("kernel32", EntryPoint = "GetProcAddress", SetLastError = true)]
	private static extern IntPtr GetProcAddressByOrdinal(IntPtr module, IntPtr ordinal);

	internal event StatusEventHandler StatusChanged
	{
		// Lock-free add: read the current list, build the combined list, and publish it only if
		// the field still holds what was read. If another thread changed it in between, the loop
		// retries with the newer value, so no subscription is lost.
		add
		{
			StatusEventHandler current = mOnStatusChanged;
			StatusEventHandler comparand;
			do
			{
				comparand = current;
				StatusEventHandler updated = (StatusEventHandler) Delegate.Combine(comparand, value);
				current = Interlocked.CompareExchange(ref mOnStatusChanged, updated, comparand);
			} while (current != comparand);
		}
		// Same retry loop as add, with Delegate.Remove. Removing a handler that was never added
		// leaves the list unchanged.
		remove
		{
			StatusEventHandler current = mOnStatusChanged;
			StatusEventHandler comparand;
			do
			{
				comparand = current;
				StatusEventHandler updated = (StatusEventHandler) Delegate.Remove(comparand, value);
				current = Interlocked.CompareExchange(ref mOnStatusChanged, updated, comparand);
			} while (current != comparand);
		}
	}

	internal event ErrorEventHandler ErrorOccurred
	{
		add
		{
			ErrorEventHandler current = mOnErrorOccurred;
			ErrorEventHandler comparand;
			do
			{
				comparand = current;
				ErrorEventHandler updated = (ErrorEventHandler) Delegate.Combine(comparand, value);
				current = Interlocked.CompareExchange(ref mOnErrorOccurred, updated, comparand);
			} while (current != comparand);
		}
		remove
		{
			ErrorEventHandler current = mOnErrorOccurred;
			ErrorEventHandler comparand;
			do
			{
				comparand = current;
				ErrorEventHandler updated = (ErrorEventHandler) Delegate.Remove(comparand, value);
				current = Interlocked.CompareExchange(ref mOnErrorOccurred, updated, comparand);
			} while (current != comparand);
		}
	}

	/// <summary>
	/// Sorts the stored list in place on each read, using DeviceEntry's own comparison, then
	/// returns a new array copy. Changing the returned array does not affect the list.
	/// </summary>
	internal DeviceEntry[] Devices
	{
		get
		{
			if (_alAllDriversFound == null) return null;

			_alAllDriversFound.Sort();
			return (DeviceEntry[]) _alAllDriversFound.ToArray(typeof(DeviceEntry));
		}
	}

	/// <summary>
	/// True from a successful LoadDriver until the next UnloadLibrary.
	/// </summary>
	internal bool IsInitialized => _bDriverLoaded;

	internal string LastPath
	{
		get { return _strPreferDriverPath; }
		set { _strPreferDriverPath = value; }
	}

	internal static PassThruSupport Instance
	{
		get
		{
			if (_theSingletonInstance == null)
				_theSingletonInstance = new PassThruSupport();

			return _theSingletonInstance;
		}
	}

	/// <summary>
	/// Reads and writes go through the shared instance, not through this object's own fields.
	/// </summary>
	internal string ActivePath
	{
		get { return Instance.LastPath; }
		set
		{
			// Clearing first means the value is stored only on a match. Otherwise LastPath stays
			// empty. For example, "Pro" is kept if some device Name is "Pro Link", because the
			// test is a substring match.
			Instance.LastPath = String.Empty;

			DeviceEntry[] all = Instance.Devices;

			for (int i = 0; i < all.Length; i++)
			{
				// A null value makes string.Contains throw ArgumentNullException, and LastPath has
				// already been cleared by then.
				if (all[i].Name.Contains(value))
				{
					Instance.LastPath = value;
					return;
				}
			}
		}
	}

	internal bool IsDeviceOpen
	{
		get { return _bDeviceOpen; }
		set { _bDeviceOpen = value; }
	}

	/// <summary>
	/// Both properties read the same flag, so a connected channel and an active session cannot be
	/// told apart here.
	/// </summary>
	internal bool IsChannelConnected => _bActive;
	internal bool IsActive => _bActive;

	private uint OpenDeviceId
	{
		get { return _openDeviceId; }
		set { _openDeviceId = value; }
	}

	internal string DeviceName
	{
		get { return _deviceName; }
		set { _deviceName = value; }
	}

	internal DeviceEntry CurrentDevice
	{
		get { return _currentDevice; }
		set { _currentDevice = value; }
	}

	internal bool IsSupported
	{
		get { return _bSupported; }
		set { _bSupported = value; }
	}

	internal bool IsVerified
	{
		get { return _bVerified; }
		set { _bVerified = value; }
	}

	/// <summary>
	/// Only creates the collections and an unnamed mutex. No driver is loaded until SelectDevice
	/// succeeds.
	/// </summary>
	internal PassThruSupport()
	{
		_alAllDriversFound = new ArrayList();
		_openChannels = new ArrayList();
		_channelMutex = new Mutex();
	}

	/// <summary>
	/// The e argument is not passed on; handlers always receive this instance and null EventArgs.
	/// </summary>
	internal virtual void OnStatusChanged(EventArgs e)
	{
		if (mOnStatusChanged != null)
			mOnStatusChanged(this, null);
	}

	internal virtual void OnErrorOccurred(EventArgs e)
	{
		if (mOnErrorOccurred != null)
			mOnErrorOccurred(this, null);
	}

	/// <summary>
	/// Sets the active, supported and verified flags together to one value; it does not touch the
	/// driver or any channel.
	/// </summary>
	internal void SetReady(bool ready)
	{
		_bActive = ready;
		IsSupported = ready;
		IsVerified = ready;
	}

	/// <summary>
	/// The buffer size comes from ConstantProvider. Passing ref buffer[0] hands the native side a
	/// pointer to the array's first byte, and it writes the text from there.
	/// </summary>
	internal string ReadLastError()
	{
		byte[] buffer = new byte[ConstantProvider.Next(77)];
		// Returns an empty string when the optional export was not bound or when the call reports
		// a non-zero status. On success, the ASCII text is cut at its trailing NUL padding.
		if (Instance.PassThruGetLastError != null && Instance.PassThruGetLastError(ref buffer[0]) == 0)
			return Encoding.ASCII.GetString(buffer).TrimEnd('\0');

		return string.Empty;
	}

	/// <summary>
	/// Calls the optional GetNextDevice export with null pointers and a zero count, and ignores its
	/// return code. The result is false if the export is missing or the call throws; otherwise
	/// ErrorOccurred is raised and the result is true.
	/// </summary>
	internal bool TryDisconnect()
	{
		if (PassThruGetNextDevice == null)
			return false;

		try
		{
			uint count = 0;
			PassThruGetNextDevice(IntPtr.Zero, ref count, IntPtr.Zero);
		}
		catch (Exception)
		{
			return false;
		}

		OnErrorOccurred(null);
		return true;
	}

	/// <summary>
	/// With an empty name, opens by handle and can seed the id from the session. With a name, opens
	/// through the named export. In both cases TryDisconnect runs after a successful open.
	/// </summary>
	internal int OpenDevice(string name, ref uint deviceId)
	{
		if (PassThruOpen == null)
			throw new InvalidOperationException(StringTable.Lookup(20912));

		// Example: name is null and J2534Session.Instance.Revision is 5, so deviceId becomes 5
		// before PassThruOpen(IntPtr.Zero, ref deviceId) runs. A Revision of 0 leaves the caller's
		// deviceId unchanged.
		if (string.IsNullOrEmpty(name))
		{
			if (J2534Session.Instance.Revision != 0u)
				deviceId = J2534Session.Instance.Revision;

			int result = OpenDeviceHandle(IntPtr.Zero, ref deviceId);
			if (result == 0)
				TryDisconnect();

			return result;
		}

		// PassThruOpenNamed is not null-checked. LoadDriver binds it as required from the same
		// export as PassThruOpen, and UnloadLibrary clears both, so the two are null or set
		// together.
		int ret = PassThruOpenNamed(name, ref deviceId);
		if (ret == 0)
			IsDeviceOpen = true;
		else if (ret == ConstantProvider.Next(22))
			return ret;

		// The flag can still be true from an earlier open, so a failed named open (other than the
		// early-return code) can still run TryDisconnect.
		if (IsDeviceOpen)
			TryDisconnect();

		return ret;
	}

	/// <summary>
	/// Sets IsDeviceOpen only when the driver returns 0; a non-zero result leaves the flag as it
	/// was.
	/// </summary>
	internal int OpenDeviceHandle(IntPtr handle, ref uint deviceId)
	{
		if (PassThruOpen == null)
			throw new InvalidOperationException(StringTable.Lookup(21007));

		int ret = PassThruOpen(handle, ref deviceId);
		if (ret == 0)
			IsDeviceOpen = true;

		return ret;
	}

	/// <summary>
	/// On success, removes OpenDeviceId (the last connected channel) from _openChannels, not the
	/// deviceId argument. It then marks the device closed.
	/// </summary>
	internal int CloseDevice(uint deviceId)
	{
		if (PassThruClose == null)
			throw new InvalidOperationException(StringTable.Lookup(21481));

		int ret = PassThruClose(deviceId);
		if (ret == 0)
		{
			if (_openChannels.IndexOf(OpenDeviceId) >= 0)
				_openChannels.Remove(OpenDeviceId);

			OpenDeviceId = uint.MaxValue;
			IsDeviceOpen = false;
		}

		// Cleared whatever PassThruClose returned, so a failed close still allows a new
		// ConnectChannel.
		if (_bActive)
			_bActive = false;

		return ret;
	}

	/// <summary>
	/// The whole method runs under _channelMutex. The early-exit paths release it by hand because
	/// they sit outside the try/finally.
	/// </summary>
	internal int ConnectChannel(uint deviceId, uint protocolId, uint flags, uint baudRate, ref uint channelId)
	{
		_channelMutex.WaitOne();
		// Preset so the catch block can tell whether PassThruConnect returned before the
		// exception. If the native call itself throws, ret keeps this preset value and no
		// disconnect is attempted.
		int ret = ConstantProvider.Next(127);

		if (PassThruConnect == null)
		{
			_channelMutex.ReleaseMutex();
			throw new InvalidOperationException(StringTable.Lookup(21405));
		}

		if (_bActive)
		{
			_channelMutex.ReleaseMutex();
			return ConstantProvider.Next(128);
		}

		try
		{
			ret = PassThruConnect(deviceId, protocolId, flags, baudRate, ref channelId);
			_bActive = ret == 0;
			// Stored even when the connect fails. The id is also added to _openChannels for every
			// return code except the one from ConstantProvider.Next(5), failures included.
			OpenDeviceId = channelId;
			if (ret != ConstantProvider.Next(5))
				_openChannels.Add(OpenDeviceId);
		}
		catch (Exception)
		{
			try
			{
				// ret is 0 here only if the exception came after a successful connect, for example
				// from the list add. The channel is then torn down again, and any error from that
				// is swallowed so the original exception is rethrown.
				if (ret == 0)
				{
					DisconnectChannel(channelId);
				}
			}
			catch (Exception)
			{
			}

			_bActive = false;
			throw;
		}
		finally
		{
			_channelMutex.ReleaseMutex();
		}

		return ret;
	}

	/// <summary>
	/// An id missing from _openChannels returns 0 without calling the driver, so disconnecting
	/// twice is harmless.
	/// </summary>
	internal int DisconnectChannel(uint channelId)
	{
		_channelMutex.WaitOne();

		if (!_openChannels.Contains(channelId))
		{
			_channelMutex.ReleaseMutex();
			return 0;
		}

		if (PassThruDisconnect == null)
		{
			_channelMutex.ReleaseMutex();
			throw new InvalidOperationException(StringTable.Lookup(23076));
		}

		int ret;
		try
		{
			// The id is removed and _bActive cleared whatever status the driver returns. If the
			// call throws, the list is left unchanged and finally still releases the mutex.
			ret = PassThruDisconnect(channelId);
			_openChannels.Remove(channelId);
			_bActive = false;
		}
		finally
		{
			_channelMutex.ReleaseMutex();
		}

		return ret;
	}

	internal void RefreshDevices()
	{
		ScanDevices(null);
	}

	/// <summary>
	/// A null names array means no caller filter. If the session has a non-zero Product, that
	/// product's Label becomes the single filter; otherwise AddSubKeys falls back to
	/// ProductRegistry.Aliases.
	/// </summary>
	internal void ScanDevices(string[] names)
	{
		_alAllDriversFound.Clear();
		try
		{
			if (names == null && J2534Session.Instance.Product != 0)
			{
				ProductRegistry.ProductInfo product = ProductRegistry.FindProductById((int) J2534Session.Instance.Product);
				names = new string[] { product.Label };
			}

			AddSubKeys(names);
		}
		catch (Exception)
		{
			// Any failure, including a product lookup that throws, leaves an empty list instead of
			// a partial one.
			_alAllDriversFound.Clear();
		}

		// Raised after both success and failure, so listeners re-read Devices either way.
		OnStatusChanged(null);
	}

	/// <summary>
	/// Returns -1 if opening the parent key throws (after logging), 0 if the key does not exist,
	/// and otherwise the number of entries now in _alAllDriversFound. ScanDevices ignores the
	/// return value.
	/// </summary>
	private int AddSubKeys(string[] names)
	{
		RegistryKey root;
		RegistryKey ptKey;
		try
		{
			root = _localMachine;
			// Opened read-only, since the second argument is false.
			ptKey = root.OpenSubKey(StringTable.Lookup(23050), false);
		}
		catch (Exception e)
		{
			DiagnosticLogger.Instance.SendPipeMessage(StringTable.Lookup(23758), StringTable.Lookup(23736), e, MessageType.Error);
			return -1;
		}

		ArrayList matches = new ArrayList();
		if (ptKey == null)
			return 0;

		// Each subkey is kept when it matches an entry of the active filter under
		// ContainsComparer; the same comparer serves the alias list and the caller's names.
		foreach (string subKey in ptKey.GetSubKeyNames())
		{
			if (names == null)
			{
				if (ProductRegistry.Aliases.Contains(subKey, new ContainsComparer()))
					matches.Add(subKey);
			}
			else if (names.Contains(subKey, new ContainsComparer()))
			{
				matches.Add(subKey);
			}
		}

		string[] keys = (string[]) matches.ToArray(typeof(string));
		foreach (string key in keys)
		{
			DeviceEntry entry = new DeviceEntry();
			// RegistryKey.ToString gives the key's full name, hive included, so the stored path is
			// absolute. ReadEntry strips the hive prefix before reopening it.
			entry.RegistryKeyPath = string.Concat(ptKey.ToString(), StringTable.Lookup(23613), key);
			ReadEntry(ref entry);
			_alAllDriversFound.Add(entry);
		}

		ptKey.Close();
		root.Close();
		return _alAllDriversFound.Count;
	}

	/// <summary>
	/// Fills Name, Manufacturer, LibraryPath and Path from the driver's registry values, then reads
	/// the library file's version stamps. Errors are logged and leave whatever fields were already
	/// set.
	/// </summary>
	private void ReadEntry(ref DeviceEntry entry)
	{
		if (entry.RegistryKeyPath == null)
			return;

		string keyPath = entry.RegistryKeyPath;
		RegistryKey driverKey;
		try
		{
			// Turns the absolute path stored by AddSubKeys back into one relative to
			// _localMachine, because OpenSubKey needs a relative path. A path that does not exist
			// yields null and the method returns quietly.
			keyPath = keyPath.Replace(string.Concat(_localMachine.ToString(), StringTable.Lookup(23609)), string.Empty);
			driverKey = _localMachine.OpenSubKey(keyPath);
		}
		catch (Exception e)
		{
			DiagnosticLogger.Instance.SendPipeMessage(StringTable.Lookup(23607), StringTable.Lookup(24057), e, MessageType.Error);
			return;
		}

		if (driverKey == null)
			return;

		try
		{
			// Value names outside the four looked-up ones are ignored. A non-string registry value
			// makes the cast throw; the catch logs it and keeps the fields read before it.
			foreach (string valueName in driverKey.GetValueNames())
			{
				if (valueName == StringTable.Lookup(23940))
					entry.Name = (string) driverKey.GetValue(valueName);
				else if (valueName == StringTable.Lookup(24632))
					entry.Manufacturer = (string) driverKey.GetValue(valueName);
				else if (valueName == StringTable.Lookup(24590))
					entry.LibraryPath = (string) driverKey.GetValue(valueName);
				else if (valueName == StringTable.Lookup(24604))
					entry.Path = (string) driverKey.GetValue(valueName) ?? string.Empty;
			}

			// File.Exists is false for a null or empty path, so an entry with no library value
			// falls into the else branch with LibraryExists false and placeholder version strings.
			if (File.Exists(entry.LibraryPath))
			{
				FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(entry.LibraryPath);
				entry.LibraryFileVersion = versionInfo?.FileVersion ?? StringTable.Lookup(25066);
				entry.LibraryProductVersion = versionInfo?.ProductVersion ?? StringTable.Lookup(25066);
				entry.LibraryExists = true;
			}
			else
			{
				entry.LibraryExists = false;
				entry.LibraryFileVersion = entry.LibraryProductVersion = StringTable.Lookup(25066);
			}
		}
		catch (Exception e)
		{
			DiagnosticLogger.Instance.SendPipeMessage(StringTable.Lookup(25085), StringTable.Lookup(25004), e, MessageType.Error);
		}
		finally
		{
			driverKey.Close();
		}
	}

	/// <summary>
	/// Returns 0 after a successful load. Returns a ConstantProvider code when a driver is already
	/// loaded, so switching drivers needs UnloadLibrary first. LoadDriver either returns 0 or
	/// throws, so CurrentDevice is set only after a complete load.
	/// </summary>
	internal uint SelectDevice(DeviceEntry entry)
	{
		if (_bDriverLoaded)
			return (uint) ConstantProvider.Next(128);

		if (entry == null)
			throw new ArgumentException(StringTable.Lookup(25768));

		if (LoadDriver(entry) == 0u)
			CurrentDevice = entry;

		return 0;
	}

	private bool IsValidPointer(IntPtr address)
	{
		return address != IntPtr.Zero;
	}

	/// <summary>
	/// A missing export throws InvalidProgramException when required and returns null otherwise.
	/// The same holds if the delegate conversion yields nothing of type T.
	/// </summary>
	private T LoadFunction<T>(string procName, bool required) where T : class
	{
		IntPtr address = GetProcAddress(_hLibrary, procName);
		if (!IsValidPointer(address))
			return required ? throw new InvalidProgramException(StringTable.Lookup(26761)) : null;

		T function = Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
		if (required && function == null)
			throw new InvalidProgramException(StringTable.Lookup(26761));

		return function;
	}

	/// <summary>
	/// Unloads any current library, checks the path, runs the Authenticode pass, loads the library,
	/// and binds all exports. Any throw after LoadLibrary leaves _hLibrary set and _bDriverLoaded
	/// false; the UnloadLibrary call at the start of the next LoadDriver frees that handle.
	/// </summary>
	private uint LoadDriver(DeviceEntry entry)
	{
		// Reset before each load. The signature loop below only ever sets it to true, so it ends
		// false only when Open succeeds and every signature passes all three checks, which
		// includes a file with no signatures.
		J2534Session.Instance.IsValid = false;
		UnloadLibrary();

		string path = entry.LibraryPath;
		if (path == null || path == string.Empty)
			throw new ArgumentException(StringTable.Lookup(26054));

		if (!File.Exists(path))
			throw new ArgumentException(StringTable.Lookup(25969));

		// The Authenticode component is given its license key before the manager is built.
		SBUtils.__Global.SetLicenseKey(StringTable.Lookup(26345));
		TElAuthenticodeManager manager = new TElAuthenticodeManager();
		if (manager.Open(path))
		{
			for (int i = 0; i < manager.SignatureCount; i++)
			{
				TElAuthenticodeSignature signature = manager.get_Signatures(i);
				// A signature counts as failing if it has no signing certificate, if its common
				// name is none of the four looked-up names, or if either the signature or its
				// timestamp lacks ValidSignature. The loop goes on through all signatures either
				// way.
				if (signature.SigningCertificate == null)
				{
					J2534Session.Instance.IsValid = true;
					continue;
				}

				TElAuthenticodeTimestamp timestamp = signature.Timestamp;
				string commonName = signature.SigningCertificate.SubjectName.CommonName;
				if (commonName != StringTable.Lookup(26215) &&
					commonName != StringTable.Lookup(26236) &&
					commonName != StringTable.Lookup(26203) &&
					commonName != StringTable.Lookup(26443))
				{
					J2534Session.Instance.IsValid = true;
					continue;
				}

				if ((int) signature.Validity != ValidSignature ||
					timestamp == null ||
					timestamp.SigningCertificate == null ||
					(int) timestamp.Validity != ValidSignature)
				{
					J2534Session.Instance.IsValid = true;
				}
			}
		}
		else
		{
			J2534Session.Instance.IsValid = true;
		}

		// The library is loaded whatever IsValid ends up as; the check result is only recorded in
		// the session.
		_hLibrary = LoadLibrary(path);
		if (_hLibrary == IntPtr.Zero)
			throw new InvalidProgramException(StringTable.Lookup(26457));

		// Fourteen exports are required. Open and OpenNamed share one export name, as do the two
		// filter delegates, so the same entry point is bound under two different signatures.
		PassThruOpen = LoadFunction<OpenDelegate>(StringTable.Lookup(26838), true);
		PassThruOpenNamed = LoadFunction<OpenNamedDelegate>(StringTable.Lookup(26838), true);
		PassThruClose = LoadFunction<CloseDelegate>(StringTable.Lookup(26737), true);
		PassThruConnect = LoadFunction<ConnectDelegate>(StringTable.Lookup(26667), true);
		PassThruDisconnect = LoadFunction<DisconnectDelegate>(StringTable.Lookup(26683), true);
		PassThruReadMsgs = LoadFunction<ReadMsgsDelegate>(StringTable.Lookup(26630), true);
		PassThruWriteMsgs = LoadFunction<WriteMsgsDelegate>(StringTable.Lookup(26647), true);
		PassThruStartPeriodicMsg = LoadFunction<StartPeriodicMsgDelegate>(StringTable.Lookup(27109), true);
		PassThruStopPeriodicMsg = LoadFunction<StopPeriodicMsgDelegate>(StringTable.Lookup(27082), true);
		PassThruStartMsgFilter = LoadFunction<StartMsgFilterDelegate>(StringTable.Lookup(27089), true);
		PassThruStartMsgFilterNoFlowControl = LoadFunction<StartMsgFilterNoFlowControlDelegate>(StringTable.Lookup(27089), true);
		PassThruStopMsgFilter = LoadFunction<StopMsgFilterDelegate>(StringTable.Lookup(27064), true);
		PassThruSetProgrammingVoltage = LoadFunction<SetProgrammingVoltageDelegate>(StringTable.Lookup(27033), true);
		PassThruIoctl = LoadFunction<IoctlDelegate>(StringTable.Lookup(26996), true);
		// The seven exports from here on are optional and stay null when absent.
		PassThruReadVersion = LoadFunction<ReadVersionDelegate>(StringTable.Lookup(26938), false);
		PassThruGetLastError = LoadFunction<GetLastErrorDelegate>(StringTable.Lookup(26886), false);
		PassThruScanDevices = LoadFunction<ScanDevicesDelegate>(StringTable.Lookup(27372), false);
		PassThruDeviceStatus = LoadFunction<DeviceStatusDelegate>(StringTable.Lookup(27343), false);
		PassThruGetVersion = LoadFunction<GetVersionDelegate>(StringTable.Lookup(27344), false);
		PassThruGetDeviceInfo = LoadFunction<GetDeviceInfoDelegate>(StringTable.Lookup(27321), false);
		PassThruGetNextDevice = LoadFunction<GetNextDeviceDelegate>(StringTable.Lookup(27219), false);

		// Looked up by ordinal instead of name. IsReady stays true only if that ordinal resolves
		// to a usable delegate.
		IntPtr tableAddress = GetProcAddressByOrdinal(_hLibrary, new IntPtr(ConstantProvider.Next(129)));
		J2534Session.Instance.IsReady = true;
		if (IsValidPointer(tableAddress))
		{
			PassThruGetFunctionTable = (GetFunctionTableDelegate) Marshal.GetDelegateForFunctionPointer(tableAddress, typeof(GetFunctionTableDelegate));
			if (PassThruGetFunctionTable == null)
				J2534Session.Instance.IsReady = false;
		}
		else
		{
			J2534Session.Instance.IsReady = false;
		}

		_bDriverLoaded = true;
		return 0;
	}

	/// <summary>
	/// Clears the bound delegates and the loaded flag before freeing the module. If FreeLibrary
	/// fails, the method throws with _hLibrary still holding the old handle.
	/// </summary>
	internal void UnloadLibrary()
	{
		PassThruOpen = null;
		PassThruOpenNamed = null;
		PassThruClose = null;
		PassThruConnect = null;
		PassThruDisconnect = null;
		PassThruReadMsgs = null;
		PassThruWriteMsgs = null;
		PassThruStartPeriodicMsg = null;
		PassThruStopPeriodicMsg = null;
		PassThruStartMsgFilter = null;
		PassThruStartMsgFilterNoFlowControl = null;
		PassThruStopMsgFilter = null;
		PassThruSetProgrammingVoltage = null;
		PassThruReadVersion = null;
		PassThruGetLastError = null;
		PassThruIoctl = null;
		PassThruScanDevices = null;
		PassThruDeviceStatus = null;
		PassThruGetVersion = null;
		PassThruGetDeviceInfo = null;
		PassThruGetNextDevice = null;
		_bDriverLoaded = false;
		CurrentDevice = null;

		if (_hLibrary != IntPtr.Zero && !FreeLibrary(_hLibrary))
			throw new UnauthorizedAccessException(StringTable.Lookup(28365));

		_hLibrary = IntPtr.Zero;
	}

	/// <summary>
	/// Wraps a transport result and a looked-up message in a DADException for callers of
	/// ExecuteCommand.
	/// </summary>
	private static DADException CreateError(DT_Com_Result comResult, int messageKey)
	{
		return new DADException() { ComResult = comResult, ExtraResultInfo = StringTable.Lookup(messageKey) };
	}

	/// <summary>
	/// Frees both buffers, then checks status as an unsigned value against an inclusive range.
	/// Values outside it throw: DeviceNotOpen for two specific codes, DeviceError for all others.
	/// Values inside it are returned for the caller to cast to FingerprintResult. A negative status
	/// cast to uint exceeds any non-negative upper bound, so it always throws.
	/// </summary>
	private static StatusCode ReleaseAfterFailure(StatusCode status, IntPtr requestPtr, IntPtr responsePtr, int notOpenKey, int failureKey)
	{
		Marshal.FreeHGlobal(requestPtr);
		Marshal.FreeHGlobal(responsePtr);

		if ((uint) status < (uint) ConstantProvider.Next(136) || (uint) status > (uint) ConstantProvider.Next(137))
		{
			if ((int) status == ConstantProvider.Next(30) || (int) status == ConstantProvider.Next(22))
				throw CreateError(DT_Com_Result.DeviceNotOpen, notOpenKey);

			throw CreateError(DT_Com_Result.DeviceError, failureKey);
		}

		return status;
	}

	/// <summary>
	/// Checks the command type and that a device is open, then routes the packet code to one
	/// sender. commRes is set to Success whenever the sender returns, and the device's own status
	/// goes in fpRes. Transport-level failures arrive as exceptions instead.
	/// </summary>
	public FingerPrintResultContainer ExecuteCommand(ref IFingerPrintCommandContainer command)
	{
		FingerPrintResultContainer result = new FingerPrintResultContainer();
		FingerPrintCommandContainer request = command as FingerPrintCommandContainer;
		if (request == null)
			throw CreateError(DT_Com_Result.InvalidParameter, 28332);

		if (!IsDeviceOpen)
			throw CreateError(DT_Com_Result.DeviceNotOpen, 28318);

		ProtocolConstants.PacketType packetType = (ProtocolConstants.PacketType)request.commReq;
		FingerprintResult status;
		// Set before dispatch so every returned container refers back to the caller's command.
		result.origReq = command;

		// Group codes are offsets from three bases. Each sender checks the code again against its
		// own list and throws InvalidParameter if the two lists disagree.
		int code = (int) packetType;
		int blockBase = ConstantProvider.Next(27);
		int templateBase = ConstantProvider.Next(74);
		int buttonBase = ConstantProvider.Next(134);

		if (code == ConstantProvider.Next(3) || code == ConstantProvider.Next(66) ||
			code == ConstantProvider.Next(19) || code == ConstantProvider.Next(67))
		{
			status = SendCommandWithId(packetType, request.reqArg1);
			result.commRes = DT_Com_Result.Success;
			result.fpRes = status;
			if (status != FingerprintResult.Success)
				result.resData = null;
			return result;
		}

		// On success, retVal1 receives the id sent back by the device. On failure, origReq is set
		// again to the request and retVal1 keeps its default.
		if (code == blockBase + 1 || code == blockBase + 2 || code == templateBase || code == ConstantProvider.Next(133))
		{
			uint id = 0;
			status = SendIdCommand(packetType, request.reqArg1, out id);
			result.commRes = DT_Com_Result.Success;
			result.fpRes = status;
			result.resData = null;
			if (status != FingerprintResult.Success)
				result.origReq = request;
			else
				result.retVal1 = id;
			return result;
		}

		if (code == ConstantProvider.Next(6) || code == blockBase + 3 || code == blockBase + 4 ||
			code == blockBase + 5 || code == ConstantProvider.Next(64))
		{
			status = SendCommand(packetType);
			result.commRes = DT_Com_Result.Success;
			result.fpRes = status;
			if (status != FingerprintResult.Success)
				result.resData = null;
			return result;
		}

		if (code == blockBase || code == blockBase + 6 || code == templateBase + 1)
		{
			uint id = 0;
			status = ReadId(packetType, out id);
			return CompleteWithId(result, status, id);
		}

		if (code == templateBase + 2)
		{
			uint id = 0;
			status = VerifyTemplate(packetType, request.reqArg1, request.reqData, out id);
			return CompleteWithId(result, status, id);
		}

		if (code == templateBase + 3)
		{
			uint id = 0;
			status = IdentifyTemplate(packetType, request.reqData, out id);
			return CompleteWithId(result, status, id);
		}

		if (code == ConstantProvider.Next(130))
		{
			byte[] data = null;
			status = ReadData(packetType, out data);
			return CompleteWithData(result, status, data);
		}

		if (code == ConstantProvider.Next(132))
		{
			byte[] data = null;
			status = ReadDataById(packetType, request.reqArg1, out data);
			return CompleteWithData(result, status, data);
		}

		if (code == ConstantProvider.Next(131))
		{
			status = SetTemplate(packetType, request.reqData, request.reqArg1);
			result.commRes = DT_Com_Result.Success;
			result.fpRes = status;
			result.resData = null;
			return result;
		}

		// The unsigned subtraction accepts exactly buttonBase and buttonBase+1. A code of
		// buttonBase-1 gives (uint)(-1), far above 1, so it falls through to the
		// ArgumentException.
		if ((uint) (code - buttonBase) <= 1u)
		{
			status = SetButton(packetType, request.reqArg1, request.reqArg2);
			result.commRes = DT_Com_Result.Success;
			result.fpRes = status;
			result.resData = null;
			return result;
		}

		// Codes outside all the groups above end here.
		throw new ArgumentException(StringTable.Lookup(28271));
	}

	/// <summary>
	/// The id is copied only on success; on failure resData is nulled and retVal1 is left
	/// untouched.
	/// </summary>
	private static FingerPrintResultContainer CompleteWithId(FingerPrintResultContainer result, FingerprintResult status, uint id)
	{
		result.commRes = DT_Com_Result.Success;
		result.fpRes = status;
		if (status != FingerprintResult.Success)
			result.resData = null;
		else
			result.retVal1 = id;
		return result;
	}

	/// <summary>
	/// On success, the returned bytes are copied into a new array, so the container does not share
	/// the sender's buffer.
	/// </summary>
	private static FingerPrintResultContainer CompleteWithData(FingerPrintResultContainer result, FingerprintResult status, byte[] data)
	{
		result.commRes = DT_Com_Result.Success;
		if (status != FingerprintResult.Success)
		{
			result.fpRes = status;
			result.resData = null;
			return result;
		}

		result.resData = new byte[data.Length];
		Array.Copy(data, result.resData, data.Length);
		result.fpRes = FingerprintResult.Success;
		return result;
	}

	/// <summary>
	/// Pattern shared by all senders below: build the request, copy it and a zeroed response into
	/// unmanaged memory, call PassThruIoctl on ConnectionController.Instance.DeviceId with ioctl id
	/// ConstantProvider.Next(135), send non-zero status through ReleaseAfterFailure, and otherwise
	/// read the response back.
	/// </summary>
	private FingerprintResult SendCommand(ProtocolConstants.PacketType command)
	{
		int code = (int) command;
		// Accepts Next(6), Next(64), or any code from Next(60) up to Next(60)+Next(6). The
		// unsigned subtraction turns codes below Next(60) into huge values that fail the range
		// test.
		if (code != ConstantProvider.Next(6) &&
			(uint) (code - ConstantProvider.Next(60)) > (uint) ConstantProvider.Next(6) &&
			code != ConstantProvider.Next(64))
			throw CreateError(DT_Com_Result.InvalidParameter, 28275);

		MsgGeneric request = default(MsgGeneric);
		RspGeneric response = default(RspGeneric);
		request.CommandId = (uint) command;

		IntPtr requestPtr = GenericMarshal.MarshalFrom<MsgGeneric>(request);
		if (requestPtr.Equals(IntPtr.Zero))
			throw CreateError(DT_Com_Result.InvalidParameter, 28218);

		IntPtr responsePtr = GenericMarshal.MarshalFrom<RspGeneric>(response);
		if (responsePtr.Equals(IntPtr.Zero))
			throw CreateError(DT_Com_Result.InvalidParameter, 28218);

		StatusCode status = (StatusCode) PassThruIoctl(ConnectionController.Instance.DeviceId, (uint) ConstantProvider.Next(135), requestPtr, responsePtr);
		if (status != 0)
			return (FingerprintResult) ReleaseAfterFailure(status, requestPtr, responsePtr, 28168, 28610);

		try
		{
			// The parsed response is discarded; this step only turns an unreadable response into
			// InvalidParameter.
			GenericMarshal.MarshalTo<RspGeneric>(responsePtr);
		}
		catch (Exception)
		{
			throw CreateError(DT_Com_Result.InvalidParameter, 28218);
		}

		Marshal.FreeHGlobal(requestPtr);
		return (FingerprintResult) status;
	}

	/// <summary>
	/// Same flow as SendCommand, but the failure handling is written inline. An exception from the
	/// native Ioctl call frees both buffers and becomes DeviceNotOpen.
	/// </summary>
	private FingerprintResult SendCommandWithId(ProtocolConstants.PacketType command, uint id)
	{
		int code = (int) command;
		if (code != ConstantProvider.Next(3) && code != ConstantProvider.Next(66) &&
			code != ConstantProvider.Next(19) && code != ConstantProvider.Next(67))
			throw CreateError(DT_Com_Result.InvalidParameter, 28555);

		StatusCode status = 0;
		MsgGenericId request = default(MsgGenericId);
		RspGeneric response = default(RspGeneric);
		request.CommandId = (uint) command;
		request.Id = id;

		IntPtr requestPtr = GenericMarshal.MarshalFrom<MsgGenericId>(request);
		if (requestPtr.Equals(IntPtr.Zero))
			throw CreateError(DT_Com_Result.InvalidParameter, 28530);

		IntPtr responsePtr = GenericMarshal.MarshalFrom<RspGeneric>(response);
		if (responsePtr.Equals(IntPtr.Zero))
			throw CreateError(DT_Com_Result.InvalidParameter, 28530);

		try
		{
			status = (StatusCode) PassThruIoctl(ConnectionController.Instance.DeviceId, (uint) ConstantProvider.Next(135), requestPtr, responsePtr);
		}
		catch (Exception)
		{
			Marshal.FreeHGlobal(requestPtr);
			Marshal.FreeHGlobal(responsePtr);
			throw CreateError(DT_Com_Result.DeviceNotOpen, 28480);
		}

		if (status != 0)
		{
			try
			{
				Marshal.FreeHGlobal(requestPtr);
				Marshal.FreeHGlobal(responsePtr);
			}
			catch (Exception)
			{
				throw CreateError(DT_Com_Result.DeviceNotOpen, 28480);
			}

			// The same unsigned range test as ReleaseAfterFailure; statuses inside the range are
			// returned as fingerprint results instead of thrown.
			if ((uint) status < (uint) ConstantProvider.Next(136) || (uint) status > (uint) ConstantProvider.Next(137))
			{
				if ((int) status == ConstantProvider.Next(30) || (int) status == ConstantProvider.Next(22))
					throw CreateError(DT_Com_Result.DeviceNotOpen, 28480);

				throw CreateError(DT_Com_Result.DeviceError, 28442);
			}

			return (FingerprintResult) status;
		}

		try
		{
			GenericMarshal.MarshalTo<RspGeneric>(responsePtr);
		}
		catch (Exception)
		{
			throw CreateError(DT_Com_Result.InvalidParameter, 28530);
		}

		Marshal.FreeHGlobal(requestPtr);
		return (FingerprintResult) status;
	}

	/// <summary>
	/// id starts at uint.MaxValue so any path that returns or throws before a response is parsed
	/// leaves that value in it.
	/// </summary>
	private FingerprintResult ReadId(ProtocolConstants.PacketType command, out uint id)
	{
		id = uint.MaxValue;
		int code = (int) command;
		if (code != ConstantProvider.Next(27) && code != ConstantProvider.Next(65) && code != ConstantProvider.Next(68))
			throw CreateError(DT_Com_Result.InvalidParameter, 28867);

		MsgGeneric request = default(MsgGeneric);
		RspGenericId response = default(RspGenericId);
		request.CommandId = (uint) command;

		IntPtr requestPtr = GenericMarshal.MarshalFrom<MsgGeneric>(request);
		if (requestPtr.Equals(IntPtr.Zero))
			throw CreateError(DT_Com_Result.InvalidParameter, 28810);

		IntPtr responsePtr = GenericMarshal.MarshalFrom<RspGenericId>(response);
		if (responsePtr.Equals(IntPtr.Zero))
			throw CreateError(DT_Com_Result.InvalidParameter, 28810);

		StatusCode status = (StatusCode) PassThruIoctl(ConnectionController.Instance.DeviceId, (uint) ConstantProvider.Next(135), requestPtr, responsePtr);
		if (status != 0)
			return (FingerprintResult) ReleaseAfterFailure(status, requestPtr, responsePtr, 28824, 28754);

		try
		{
			response = GenericMarshal.MarshalTo<RspGenericId>(responsePtr);
		}
		catch (Exception)
		{
			throw CreateError(DT_Com_Result.InvalidParameter, 28810);
		}

		Marshal.FreeHGlobal(requestPtr);
		id = response.Id;
		return (FingerprintResult) status;
	}

	/// <summary>
	/// The caller's value travels in request.Id and the device's answer comes back in response.Id.
	/// The code test accepts Next(74), Next(133), and Next(58) or Next(58)+1 through the unsigned
	/// subtraction.
	/// </summary>
	private FingerprintResult SendIdCommand(ProtocolConstants.PacketType command, uint value, out uint id)
	{
		id = uint.MaxValue;
		int code = (int) command;
		if (code != ConstantProvider.Next(74) &&
			(uint) (code - ConstantProvider.Next(58)) > 1u &&
			code != ConstantProvider.Next(133))
			throw CreateError(DT_Com_Result.InvalidParameter, 28699);

		MsgGenericId request = default(MsgGenericId);
		RspGenericId response = default(RspGenericId);
		request.CommandId = (uint) command;
		request.Id = value;

		IntPtr requestPtr = GenericMarshal.MarshalFrom<MsgGenericId>(request);
		if (requestPtr.Equals(IntPtr.Zero))
			throw CreateError(DT_Com_Result.InvalidParameter, 29122);

		IntPtr responsePtr = GenericMarshal.MarshalFrom<RspGenericId>(response);
		if (responsePtr.Equals(IntPtr.Zero))
			throw CreateError(DT_Com_Result.InvalidParameter, 29122);

		StatusCode status = (StatusCode) PassThruIoctl(ConnectionController.Instance.DeviceId, (uint) ConstantProvider.Next(135), requestPtr, responsePtr);
		if (status != 0)
			return (FingerprintResult) ReleaseAfterFailure(status, requestPtr, responsePtr, 29136, 29034);

		try
		{
			response = GenericMarshal.MarshalTo<RspGenericId>(responsePtr);
		}
		catch (Exception)
		{
			throw CreateError(DT_Com_Result.InvalidParameter, 29122);
		}

		Marshal.FreeHGlobal(requestPtr);
		id = response.Id;
		return (FingerprintResult) status;
	}

	/// <summary>
	/// Sends a template id with a fixed-length block of data. The id of the matching record comes
	/// back in matchId, which stays uint.MaxValue on failure.
	/// </summary>
	private FingerprintResult VerifyTemplate(ProtocolConstants.PacketType command, uint templateId, byte[] data, out uint matchId)
	{
		matchId = uint.MaxValue;
		if ((int) command != ConstantProvider.Next(138))
			throw CreateError(DT_Com_Result.InvalidParameter, 29011);

		// Null data and any length other than Next(139) are rejected before any memory is
		// allocated.
		if (data == null || data.Length != ConstantProvider.Next(139))
			throw CreateError(DT_Com_Result.InvalidParameter, 28954);

		MsgVerifyTemplate request = default(MsgVerifyTemplate);
		RspGenericId response = default(RspGenericId);
		request.CommandId = (uint) command;
		request.Id = templateId;
		Array.Copy(data, request.Data, ConstantProvider.Next(139));

		IntPtr requestPtr = GenericMarshal.MarshalFrom<MsgVerifyTemplate>(request);
		if (requestPtr.Equals(IntPtr.Zero))
			throw CreateError(DT_Com_Result.InvalidParameter, 29379);

		IntPtr responsePtr = GenericMarshal.MarshalFrom<RspGenericId>(response);
		if (responsePtr.Equals(IntPtr.Zero))
			throw CreateError(DT_Com_Result.InvalidParameter, 29379);

		StatusCode status = (StatusCode) PassThruIoctl(ConnectionController.Instance.DeviceId, (uint) ConstantProvider.Next(135), requestPtr, responsePtr);
		if (status != 0)
			return (FingerprintResult) ReleaseAfterFailure(status, requestPtr, responsePtr, 29393, 29291);

		try
		{
			response = GenericMarshal.MarshalTo<RspGenericId>(responsePtr);
		}
		catch (Exception)
		{
			throw CreateError(DT_Com_Result.InvalidParameter, 29379);
		}

		Marshal.FreeHGlobal(requestPtr);
		matchId = response.Id;
		return (FingerprintResult) status;
	}

	/// <summary>
	/// Like VerifyTemplate, but the request carries only the data block and no id; the device
	/// answers with the id it found.
	/// </summary>
	private FingerprintResult IdentifyTemplate(ProtocolConstants.PacketType command, byte[] data, out uint id)
	{
		id = uint.MaxValue;
		if ((int) command != ConstantProvider.Next(140))
			throw CreateError(DT_Com_Result.InvalidParameter, 29264);

		if (data == null || data.Length != ConstantProvider.Next(139))
			throw CreateError(DT_Com_Result.InvalidParameter, 29211);

		MsgIdentifyTemplate request = default(MsgIdentifyTemplate);
		RspGenericId response = default(RspGenericId);
		request.CommandId = (uint) command;
		Array.Copy(data, request.Data, ConstantProvider.Next(139));

		IntPtr requestPtr = GenericMarshal.MarshalFrom<MsgIdentifyTemplate>(request);
		if (requestPtr.Equals(IntPtr.Zero))
			throw CreateError(DT_Com_Result.InvalidParameter, 29632);

		IntPtr responsePtr = GenericMarshal.MarshalFrom<RspGenericId>(response);
		if (responsePtr.Equals(IntPtr.Zero))
			throw CreateError(DT_Com_Result.InvalidParameter, 29632);

		StatusCode status = (StatusCode) PassThruIoctl(ConnectionController.Instance.DeviceId, (uint) ConstantProvider.Next(135), requestPtr, responsePtr);
		if (status != 0)
			return (FingerprintResult) ReleaseAfterFailure(status, requestPtr, responsePtr, 29614, 29544);

		try
		{
			response = GenericMarshal.MarshalTo<RspGenericId>(responsePtr);
		}
		catch (Exception)
		{
			throw CreateError(DT_Com_Result.InvalidParameter, 29632);
		}

		Marshal.FreeHGlobal(requestPtr);
		id = response.Id;
		return (FingerprintResult) status;
	}

	/// <summary>
	/// The returned bytes are copied into a new array sized from response.Data, so data stays null
	/// on every failure path.
	/// </summary>
	private FingerprintResult ReadData(ProtocolConstants.PacketType command, out byte[] data)
	{
		data = null;
		if ((int) command != ConstantProvider.Next(130))
			throw CreateError(DT_Com_Result.InvalidParameter, 29521);

		MsgGeneric request = default(MsgGeneric);
		RspGenericGetData response = default(RspGenericGetData);
		request.CommandId = (uint) command;

		IntPtr requestPtr = GenericMarshal.MarshalFrom<MsgGeneric>(request);
		if (requestPtr.Equals(IntPtr.Zero))
			throw CreateError(DT_Com_Result.InvalidParameter, 29464);

		IntPtr responsePtr = GenericMarshal.MarshalFrom<RspGenericGetData>(response);
		if (responsePtr.Equals(IntPtr.Zero))
			throw CreateError(DT_Com_Result.InvalidParameter, 29464);

		StatusCode status = (StatusCode) PassThruIoctl(ConnectionController.Instance.DeviceId, (uint) ConstantProvider.Next(135), requestPtr, responsePtr);
		if (status != 0)
			return (FingerprintResult) ReleaseAfterFailure(status, requestPtr, responsePtr, 29926, 29856);

		try
		{
			response = GenericMarshal.MarshalTo<RspGenericGetData>(responsePtr);
		}
		catch (Exception)
		{
			throw CreateError(DT_Com_Result.InvalidParameter, 29464);
		}

		Marshal.FreeHGlobal(requestPtr);
		data = new byte[response.Data.Length];
		Array.Copy(response.Data, data, response.Data.Length);
		return (FingerprintResult) status;
	}

	/// <summary>
	/// Same as ReadData, with a record id added to the request.
	/// </summary>
	private FingerprintResult ReadDataById(ProtocolConstants.PacketType command, uint id, out byte[] data)
	{
		data = null;
		if ((int) command != ConstantProvider.Next(132))
			throw CreateError(DT_Com_Result.InvalidParameter, 29801);

		MsgGenericId request = default(MsgGenericId);
		RspGenericGetData response = default(RspGenericGetData);
		request.CommandId = (uint) command;
		request.Id = id;

		IntPtr requestPtr = GenericMarshal.MarshalFrom<MsgGenericId>(request);
		if (requestPtr.Equals(IntPtr.Zero))
			throw CreateError(DT_Com_Result.InvalidParameter, 29776);

		IntPtr responsePtr = GenericMarshal.MarshalFrom<RspGenericGetData>(response);
		if (responsePtr.Equals(IntPtr.Zero))
			throw CreateError(DT_Com_Result.InvalidParameter, 29776);

		StatusCode status = (StatusCode) PassThruIoctl(ConnectionController.Instance.DeviceId, (uint) ConstantProvider.Next(135), requestPtr, responsePtr);
		if (status != 0)
			return (FingerprintResult) ReleaseAfterFailure(status, requestPtr, responsePtr, 29758, 30200);

		try
		{
			response = GenericMarshal.MarshalTo<RspGenericGetData>(responsePtr);
		}
		catch (Exception)
		{
			throw CreateError(DT_Com_Result.InvalidParameter, 29776);
		}

		Marshal.FreeHGlobal(requestPtr);
		data = new byte[response.Data.Length];
		Array.Copy(response.Data, data, response.Data.Length);
		return (FingerprintResult) status;
	}

	/// <summary>
	/// Takes the two codes from buttonBase up to buttonBase+1. buttonNumber must be 0; for example,
	/// buttonNumber 1 is rejected with InvalidParameter before anything is sent.
	/// </summary>
	private FingerprintResult SetButton(ProtocolConstants.PacketType command, uint buttonNumber, uint value)
	{
		if ((uint) ((int) command - ConstantProvider.Next(134)) > 1u)
			throw CreateError(DT_Com_Result.InvalidParameter, 30113);

		if (buttonNumber > 0u)
			throw CreateError(DT_Com_Result.InvalidParameter, 30056);

		MsgSetButton request = default(MsgSetButton);
		RspGeneric response = default(RspGeneric);
		request.CommandId = (uint) command;
		request.ButtonNumber = buttonNumber;
		request.Value = value;

		IntPtr requestPtr = GenericMarshal.MarshalFrom<MsgSetButton>(request);
		if (requestPtr.Equals(IntPtr.Zero))
			throw CreateError(DT_Com_Result.InvalidParameter, 30033);

		IntPtr responsePtr = GenericMarshal.MarshalFrom<RspGeneric>(response);
		if (responsePtr.Equals(IntPtr.Zero))
			throw CreateError(DT_Com_Result.InvalidParameter, 30033);

		StatusCode status = (StatusCode) PassThruIoctl(ConnectionController.Instance.DeviceId, (uint) ConstantProvider.Next(135), requestPtr, responsePtr);
		if (status != 0)
			return (FingerprintResult) ReleaseAfterFailure(status, requestPtr, responsePtr, 30015, 30457);

		try
		{
			GenericMarshal.MarshalTo<RspGeneric>(responsePtr);
		}
		catch (Exception)
		{
			throw CreateError(DT_Com_Result.InvalidParameter, 30033);
		}

		Marshal.FreeHGlobal(requestPtr);
		return (FingerprintResult) status;
	}

	/// <summary>
	/// Requires exactly Next(139) bytes of data and an id no greater than Next(118) in an unsigned
	/// comparison. Either failure throws before any allocation.
	/// </summary>
	private FingerprintResult SetTemplate(ProtocolConstants.PacketType command, byte[] data, uint id)
	{
		if ((int) command != ConstantProvider.Next(131))
			throw CreateError(DT_Com_Result.InvalidParameter, 30398);

		if (data == null || data.Length != ConstantProvider.Next(139) || id > (uint) ConstantProvider.Next(118))
			throw CreateError(DT_Com_Result.InvalidParameter, 30313);

		MsgSetTemplate request = default(MsgSetTemplate);
		RspGeneric response = default(RspGeneric);
		request.CommandId = (uint) command;
		request.Id = id;
		Array.Copy(data, request.Data, ConstantProvider.Next(139));

		IntPtr requestPtr = GenericMarshal.MarshalFrom<MsgSetTemplate>(request);
		if (requestPtr.Equals(IntPtr.Zero))
			throw CreateError(DT_Com_Result.InvalidParameter, 30254);

		IntPtr responsePtr = GenericMarshal.MarshalFrom<RspGeneric>(response);
		if (responsePtr.Equals(IntPtr.Zero))
			throw CreateError(DT_Com_Result.InvalidParameter, 30254);

		StatusCode status = (StatusCode) PassThruIoctl(ConnectionController.Instance.DeviceId, (uint) ConstantProvider.Next(135), requestPtr, responsePtr);
		if (status != 0)
			return (FingerprintResult) ReleaseAfterFailure(status, requestPtr, responsePtr, 30268, 30710);

		try
		{
			GenericMarshal.MarshalTo<RspGeneric>(responsePtr);
		}
		catch (Exception)
		{
			throw CreateError(DT_Com_Result.InvalidParameter, 30254);
		}

		Marshal.FreeHGlobal(requestPtr);
		return (FingerprintResult) status;
	}

	/// <summary>
	/// Managed signatures for the driver exports. U4 marshals each id as a 32-bit unsigned value,
	/// and ref uint parameters go in as pointers the driver reads and updates.
	/// </summary>
	internal delegate int OpenDelegate(IntPtr deviceHandle, [In, Out] ref uint pDeviceId);
	internal delegate int OpenNamedDelegate([In] string name, [In, Out] ref uint pDeviceId);
	internal delegate int CloseDelegate([MarshalAs(UnmanagedType.U4)] uint deviceId);
	internal delegate int ConnectDelegate([MarshalAs(UnmanagedType.U4)] uint deviceId,
										  [MarshalAs(UnmanagedType.U4)] uint protocolId,
										  [MarshalAs(UnmanagedType.U4)] uint flags,
										  [MarshalAs(UnmanagedType.U4)] uint baudRate,
										  ref uint pChannelId);
	internal delegate int DisconnectDelegate([MarshalAs(UnmanagedType.U4)] uint channelId);
	internal delegate int ReadMsgsDelegate([MarshalAs(UnmanagedType.U4)] uint channelId,
										   [In, Out] PASSTHRU_MSG[] msgs, ref uint numMsgs,
										   [MarshalAs(UnmanagedType.U4)] uint timeout);
	internal delegate int WriteMsgsDelegate([MarshalAs(UnmanagedType.U4)] uint channelId,
											[In, Out] PASSTHRU_MSG[] msgs, ref uint numMsgs,
											[MarshalAs(UnmanagedType.U4)] uint timeout);
	internal delegate int StartMsgFilterDelegate([MarshalAs(UnmanagedType.U4)] uint channelId,
												 [MarshalAs(UnmanagedType.U4)] uint filterType,
												 [In, Out] ref PASSTHRU_MSG pMaskMsg,
												 [In, Out] ref PASSTHRU_MSG pPatternMsg,
												 [In, Out] ref PASSTHRU_MSG pFlowControlMsg,
												 ref uint pFilterId);
	/// <summary>
	/// Binds the same export as StartMsgFilterDelegate but takes the flow-control message as a raw
	/// pointer, so IntPtr.Zero can be passed when there is none.
	/// </summary>
	internal delegate int StartMsgFilterNoFlowControlDelegate([MarshalAs(UnmanagedType.U4)] uint channelId,
												[MarshalAs(UnmanagedType.U4)] uint filterType,
												[In, Out] ref PASSTHRU_MSG pMaskMsg,
												[In, Out] ref PASSTHRU_MSG pPatternMsg,
												IntPtr pFlowControlMsg,
												ref uint pFilterId);
	internal delegate int StartPeriodicMsgDelegate([MarshalAs(UnmanagedType.U4)] uint channelId,
										  [In, Out] ref PASSTHRU_MSG msg, ref uint pMsgId,
										  [MarshalAs(UnmanagedType.U4)] uint interval);
	internal delegate int StopPeriodicMsgDelegate([MarshalAs(UnmanagedType.U4)] uint channelId,
											  [MarshalAs(UnmanagedType.U4)] uint msgId);
	internal delegate int StopMsgFilterDelegate([MarshalAs(UnmanagedType.U4)] uint channelId,
												[MarshalAs(UnmanagedType.U4)] uint filterId);
	internal delegate int SetProgrammingVoltageDelegate([MarshalAs(UnmanagedType.U4)] uint deviceId,
										[MarshalAs(UnmanagedType.U4)] uint pin,
										[MarshalAs(UnmanagedType.U4)] uint voltage);
	internal delegate int ReadVersionDelegate([MarshalAs(UnmanagedType.U4)] uint deviceId,
														ref byte pFirmwareVersion, ref byte pDllVersion, ref byte pApiVersion);
	/// <summary>
	/// The ref byte receives a pointer to the caller's first array element, and the driver writes
	/// the text from there into the rest of the array.
	/// </summary>
	internal delegate int GetLastErrorDelegate(ref byte pErrorDescription);
	internal delegate int IoctlDelegate([MarshalAs(UnmanagedType.U4)] uint handleId,
											   [MarshalAs(UnmanagedType.U4)] uint ioctlId,
											   IntPtr pInput, IntPtr pOutput);
	internal delegate int ScanDevicesDelegate();
	internal delegate int DeviceStatusDelegate();
	internal delegate int GetVersionDelegate([MarshalAs(UnmanagedType.U4)] uint deviceId,
											 ref byte p1, ref byte p2, ref byte p3, ref byte p4, ref byte p5);
	internal delegate int GetDeviceInfoDelegate([MarshalAs(UnmanagedType.U4)] uint deviceId,
												ref byte p1, ref byte p2, ref byte p3, ref byte p4, ref byte p5);
	/// <summary>
	/// TryDisconnect calls this with IntPtr.Zero for both pointers and a zero count.
	/// </summary>
	internal delegate int GetNextDeviceDelegate(IntPtr device, ref uint count, IntPtr info);
	/// <summary>
	/// Bound by ordinal in LoadDriver rather than by name; its presence decides
	/// J2534Session.Instance.IsReady.
	/// </summary>
	internal delegate int GetFunctionTableDelegate([Out] IntPtr table);
}
