/*
 * Lists the Bluetooth devices recorded under a registry key in HKEY_LOCAL_MACHINE and filters them
 * by product. Each device's display name is decoded from a binary value in its subkey.
 * GetDeviceNames calls GetDevicesForProduct, which calls GetPairedDevices, which calls
 * ReadDeviceName once per subkey. A device matches a product when its name starts with that
 * product's Marker.
 */
using System.Collections.Generic;
using System.Text;
using ElroLio.IIMClean;
using Microsoft.Win32;

internal partial class BluetoothDeviceFinder
{
	public class BluetoothDevice : IBluetoothDevices
	{
		private string name;

		private string port;

		private string address;

		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
			}
		}

		public string Port
		{
			get
			{
				return port;
			}
			set
			{
				port = value;
			}
		}

		public string Address
		{
			get
			{
				return address;
			}
			set
			{
				address = value;
			}
		}
	}

	private static BluetoothDeviceFinder instance;

	/// <summary>
	/// Creates the finder on first access and returns that same object on later calls.
	/// </summary>
	internal static BluetoothDeviceFinder Instance
	{
		get
		{
			if (instance == null)
			{
				instance = new BluetoothDeviceFinder();
			}
			return instance;
		}
	}

	/// <summary>
	/// Opens the device's subkey, decodes a byte-array value as ASCII and removes one string from
	/// the result. Returns an empty string if the key is missing or the value is absent or not a
	/// byte array.
	/// </summary>
	private string ReadDeviceName(string deviceKey)
	{
		string name = "";
		string basePath = StringTable.Lookup(19820);
		string keyPath = string.Format(StringTable.Lookup(19750), basePath, deviceKey);
		using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(keyPath))
		{
			if (registryKey != null)
			{
				byte[] value = registryKey.GetValue(StringTable.Lookup(19774)) as byte[];
				if (value != null)
				{
					name = Encoding.ASCII.GetString(value).Replace(StringTable.Lookup(19771), "");
				}
			}
		}
		return name;
	}

	/// <summary>
	/// The devices paired to this system: one for each subkey of the paired-device key, with the
	/// subkey name as Address and the name ReadDeviceName finds under it.
	/// </summary>
	internal List<BluetoothDevice> GetPairedDevices()
	{
		List<BluetoothDevice> list = new List<BluetoothDevice>();
		using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(StringTable.Lookup(19820)))
		{
			if (registryKey != null)
			{
				foreach (string address in registryKey.GetSubKeyNames())
				{
					// The subkey name becomes Address; Port is left unset here.
					list.Add(new BluetoothDevice { Name = ReadDeviceName(address), Address = address });
				}
			}
		}
		return list;
	}

	/// <summary>
	/// Gets a list of compatible devices that are paired to this system.
	/// </summary>
	/// <param name="product">The product to filter by.</param>
	public List<BluetoothDevice> GetDevicesForProduct(DT_Product product)
	{
		// This product value returns an empty list without reading the registry.
		if ((int)product == ConstantProvider.Next(49))
		{
			return new List<BluetoothDevice>();
		}
		List<BluetoothDevice> pairedDevices = GetPairedDevices();
		List<BluetoothDevice> matches = new List<BluetoothDevice>();
		// For ALL, each device is checked against the active products the loop visits. A device
		// whose name starts with several of their markers is added once per match.
		if (product == DT_Product.ALL)
		{
			foreach (BluetoothDevice device in pairedDevices)
			{
				ProductRegistry.ProductInfo[] products = ProductRegistry.ActiveProducts;
				for (int i = ConstantProvider.Next(1); i < products.Length; i += ConstantProvider.Next(3))
				{
					ProductRegistry.ProductInfo productInfo = products[i];
					// Writes one trace line per device and visited product. Two substrings are
					// removed from the name first.
					DiagnosticLogger.Instance.LogFunctionStringTrace((DiagnosticLogger.FunctionPropertyTrace)ConstantProvider.Next(28), StringTable.Lookup(20477) + device.Name.Replace(StringTable.Lookup(20386), "").Replace(StringTable.Lookup(20384), "") + StringTable.Lookup(20414));
					if (device.Name.StartsWith(productInfo.Marker))
					{
						matches.Add(device);
					}
				}
			}
		}
		else
		{
			// If FindProduct returns null, nothing is added and the result is empty.
			ProductRegistry.ProductInfo productInfo = ProductRegistry.FindProduct(product);
			foreach (BluetoothDevice device in pairedDevices)
			{
				if (productInfo != null)
				{
					if (product != DT_Product.ALL && device.Name.StartsWith(productInfo.Marker))
					{
						matches.Add(device);
					}
				}
			}
		}
		return matches;
	}

	public List<string> GetDeviceNames(DT_Product product)
	{
		List<string> list = new List<string>();
		if ((int)product == ConstantProvider.Next(49))
		{
			return list;
		}
		// Names come back in the same order as the matched devices, including repeats.
		foreach (BluetoothDevice item in GetDevicesForProduct(product))
		{
			list.Add(item.Name);
		}
		return list;
	}
}
