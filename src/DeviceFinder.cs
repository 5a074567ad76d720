/*
 * Finds paired Bluetooth serial devices that belong to a product by checking whether each device
 * name begins with a product tag from ProductRegistry. It can also read a product's install path
 * from the local-machine registry. GetDeviceNames and GetDevicesForProduct both start from Ports,
 * which copies the paired-device list from BluetoothDeviceFinder into local BluetoothDevice
 * objects. They keep only the devices whose names begin with a tag. Unknown yields an empty list,
 * AutoDetect tries every active product, and any other value uses the single entry that
 * FindProduct returns.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Management;
using System.Security.Principal;

using ElroLio.IIMClean;
using System.Text;

internal partial class DeviceFinder
{
    /// <summary>
    /// Returns an empty string when the key is missing or its Path value is not a byte array.
    /// Otherwise the bytes are read as ASCII with every NUL character removed, so bytes for
    /// "C:\App" followed by a NUL become "C:\App". The finally block disposes the key even when
    /// reading fails.
    /// </summary>
    string GetInstallPath(string productName)
    {
        string registryRoot = "", keyPath = "";
        string installPath = "";
        keyPath = string.Format("", registryRoot, productName);

        Microsoft.Win32.RegistryKey key;
        key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath);
        try
        {
            if (key != null)
            {
                byte[] data = key.GetValue("Path") as byte[];
                if (data != null)
                {
                    installPath = Encoding.ASCII.GetString(data).Replace("\0", "");
                }
            }
        }
        finally
        {
            if (key != null)
            {
                key.Dispose();
            }
        }
        return installPath;
    }

    public List<BluetoothDevice> GetDevicesForProduct(DT_Product product)
    {
        ProductRegistry.ProductInfo[] entries;

        if (product == DT_Product.Unknown) { return new List<BluetoothDevice>(); }

        List<BluetoothDevice> ports = Ports();
        List<BluetoothDevice> matches = new List<BluetoothDevice>();
        // Each device is checked against every active tag, so a device whose name starts with two
        // tags is added twice.
        if (product == DT_Product.AutoDetect)
        {
            foreach (BluetoothDevice device in ports)
            {
                entries = ProductRegistry.ActiveProducts;
                for (int i = 0; i < entries.Length; i++)
                {
                    ProductRegistry.ProductInfo entry = entries[i];
                    DiagnosticLog.Instance.LogFunctionMessage(DiagnosticLog.FunctionPropertyTrace.PropertyTrace, "Compare" + device.Name.Replace("(COM", "") + " against " + "");
                    if (device.Name.StartsWith(entry.Tag))
                    { matches.Add(device); }
                }
            }
        }
        else
        {
            ProductRegistry.ProductInfo entry = ProductRegistry.FindProduct(product);
            foreach (BluetoothDevice device in ports)
            {
                // When FindProduct returns null, no device matches and the list comes back empty.
                if (entry != null)
                {
                    if (device.Name.StartsWith(entry.Tag)) { matches.Add(device); }
                }
            }
        }
        return matches;
    }

    /// <summary>
    /// The paired Bluetooth ports found by BluetoothDeviceFinder.GetPairedDevices.
    /// </summary>
    List<BluetoothDevice> Ports()
    {
        return BluetoothDeviceFinder.Instance.GetPairedDevices().ConvertAll(d => new BluetoothDevice { Name = d.Name, Port = d.Port, Address = d.Address });
    }

    /// <summary>
    /// Names keep the order, and any duplicates, of GetDevicesForProduct.
    /// </summary>
    public List<string> GetDeviceNames(DT_Product product)
    {
        List<string> names = new List<string>();
        if (product == DT_Product.Unknown) { return names; }

        foreach (BluetoothDevice device in GetDevicesForProduct(product))
        {
            names.Add(device.Name);
        }
        return names;
    }

    public class BluetoothDevice : IBluetoothDevices
    {
        public string Name { get; set; }
        public string Port { get; set; }
        public string Address { get; set; }
    }
}
