using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Windows.Forms;
using ElroLio.IIMClean;

internal partial class DeviceFinder
{
	private static DeviceFinder instance;

	internal static DeviceFinder Instance
	{
		[DebuggerNonUserCode]
		get
		{
			if (instance == null)
			{
				instance = new DeviceFinder();
			}
			return instance;
		}
	}

	internal List<DeviceInfo> FindDevices(DT_Product product)
	{
		List<DeviceInfo> list = new List<DeviceInfo>();
		ProductRegistry.ProductInfo productInfo = null;
		if (product != 0)
		{
			productInfo = ProductRegistry.FindProductById((int)product);
		}
		using (ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher(StringTable.Lookup(19952)))
		{
			ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get();
			using (ManagementObjectCollection.ManagementObjectEnumerator enumerator = managementObjectCollection.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ManagementBaseObject managementObject = enumerator.Current;
					DeviceInfo device = new DeviceInfo((string)managementObject.GetPropertyValue(StringTable.Lookup(19793)), (string)managementObject.GetPropertyValue(StringTable.Lookup(20080)), (string)managementObject.GetPropertyValue(StringTable.Lookup(20036)));
					if (productInfo != null)
					{
						if (device.Manufacturer.Contains(productInfo.Version))
						{
							list.Add(device);
						}
					}
					else if (device.Manufacturer.Contains(StringTable.Lookup(20056)))
					{
						list.Add(device);
					}
				}
			}
			managementObjectCollection.Dispose();
		}
		return list;
	}

	public DeviceFinder()
	{
	}
}
internal class DeviceInfo {
	private string name;

	private string manufacturer;

	private string serialNumber;

	private string Name
	{
		[DebuggerNonUserCode]
		get
		{
			return name;
		}
		[DebuggerNonUserCode]
		set
		{
			name = value;
		}
	}

	public string Manufacturer
	{
		[DebuggerNonUserCode]
		get
		{
			return manufacturer;
		}
		[DebuggerNonUserCode]
		private set
		{
			manufacturer = value;
		}
	}

	public string SerialNumber
	{
		[DebuggerNonUserCode]
		get
		{
			return serialNumber;
		}
		[DebuggerNonUserCode]
		private set
		{
			serialNumber = value;
		}
	}

	internal DeviceInfo(string name, string manufacturer, string serialNumber)
	{
		this.Name = name;
		this.SerialNumber = serialNumber;
		this.Manufacturer = manufacturer;
	}
}
