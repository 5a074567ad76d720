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
    /// Reads the "Path" value under HKLM as raw bytes, decodes it as ASCII and strips NUL
    /// characters. A missing key, or a value not stored as bytes, gives an empty string.
    /// </summary>
    string GetInstallPath(string productName)
    {
        string registryRoot = "", keyPath = "";
        string InstallPath = "";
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
                    InstallPath = System.Text.Encoding.ASCII.GetString(data).Replace("\0", "");
                }
            }
        }
        finally
        {
            // Runs in finally so the registry handle is released even if reading the value throws.
            if (key != null)
            {
                key.Dispose();
            }
        }
        return InstallPath;
    }

    public List<BluetoothDevice> GetDevicesForProduct(DT_Product dp)
    {
        ProductRegistry.ProductInfo[] entries;

        // Unknown returns an empty list before any ports are enumerated.
        if (dp == DT_Product.Unknown) { return new List<BluetoothDevice>(); }

        List<BluetoothDevice> tmp = Ports();
        List<BluetoothDevice> res = new List<BluetoothDevice>();
        if (dp == DT_Product.AutoDetect)
        {
            // A port is added once for every catalog entry whose tag prefixes its name, so the
            // same port can appear more than once.
            foreach (BluetoothDevice truth in tmp)
            {
                entries = ProductRegistry.ActiveProducts;
                for (int i = 0; i < entries.Length; i++)
                {
                    ProductRegistry.ProductInfo entry = entries[i];
                    DiagnosticLog.Instance.LogFunctionMessage(DiagnosticLog.FunctionPropertyTrace.PropertyTrace, "Compare" + truth.Name.Replace("(COM", "") + " against " + "");
                    if (truth.Name.StartsWith(entry.Tag))
                    { res.Add(truth); }
                }
            }
        }
        else
        {
            // If no catalog entry is found for the product, the result stays empty.
            ProductRegistry.ProductInfo entry = ProductRegistry.FindProduct(dp);
            foreach (BluetoothDevice truth in tmp)
            {
                if (entry != null)
                {
                    if (truth.Name.StartsWith(entry.Tag)) { res.Add(truth); }
                }
            }
        }
        return res;
    }

    /// <summary>
    /// The paired Bluetooth ports found by DeviceFinder2.GetPairedDevices.
    /// </summary>
    List<BluetoothDevice> Ports()
    {
        return DeviceFinder2.Instance.GetPairedDevices().ConvertAll(d => new BluetoothDevice { Name = d.Name, Port = d.Port, Address = d.Address });
    }

    public List<string> GetDeviceNames(DT_Product dp)
    {
        List<string> ret = new List<string>();
        if (dp == DT_Product.Unknown) { return ret; }

        foreach (BluetoothDevice n in GetDevicesForProduct(dp))
        {
            ret.Add(n.Name);
        }
        return ret;
    }

    public class BluetoothDevice : IBluetoothDevices
    {
        public string Name { get; set; }
        public string Port { get; set; }
        public string Address { get; set; }
    }
}
