using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DT.HDiag.MainFrame;
using Ionic.Zip;
using ElroLio.IIMClean;
using FENLAVIA.DAD;
using FENLAVIA.DAD.Fingerprint;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each public call of IMClean as the program creates it, on a machine with no pass-through device
/// and no vendor driver: every device call ends in the result its code gives for that case.
/// </summary>
public class IMCleanJobTests
{
    private readonly IMClean iMClean = new IMClean();

    [Fact]
    public void OpenFindsNoDeviceThroughEveryOverload()
    {
        DT_Com_Result result = iMClean.Open();

        Assert.NotEqual(DT_Com_Result.Success, result);
        Assert.Equal(result, iMClean.Open(DT_Product.None));
        Assert.Equal(result, iMClean.Open(DT_Product.None, "name"));
        Assert.Throws<NotImplementedException>(() => iMClean.Open("decommissioned"));
    }

    [Fact]
    public void InitializeRefusesWithoutASuccessfulOpen()
    {
        iMClean.Open();
        Assert.Equal((DT_Com_Result)ConstantProvider.Next(21), iMClean.Initialize(null, "1FTUSERVIN"));

        iMClean.Close();
        iMClean.DTClose();
        Assert.Equal((DT_Com_Result)ConstantProvider.Next(21), iMClean.Initialize(new[] { "protocol" }, null));
    }

    [Fact]
    public void DeviceReadsEndAtTheClosedDevice()
    {
        Assert.Equal(DT_Com_Result.DeviceNotOpen, iMClean.GetVoltage().CommResult);
        Assert.Equal(DT_Com_Result.DeviceNotOpen, iMClean.GetVoltageDLC().CommResult);
        Assert.Equal(DT_Com_Result.DeviceNotOpen, iMClean.GetSerialNumber().CommResult);
        Assert.Equal(DT_Com_Result.DeviceNotOpen, iMClean.SelfTest().CommResult);
        Assert.NotEqual(DT_Com_Result.Success, iMClean.GetFirmwareVersion().CommResult);
        Assert.NotEqual(DT_Com_Result.Success, iMClean.GetCommunicationMode.CommResult);
        Assert.NotEqual(DT_Com_Result.Success, iMClean.BatteryStatus(0).CommResult);
        Assert.NotEqual(DT_Com_Result.Success, iMClean.PowerDownImclean());
        Assert.NotEqual(DT_Com_Result.Success, iMClean.RebootIMclean());
        string errorCode;
        Assert.NotEqual(0, iMClean.ExtendedSelfTest(out errorCode));
    }

    [Fact]
    public void PidReadsWithoutAChannelReturnNoData()
    {
        foreach (DT_IMpr response in new[] { iMClean.GetModePID(1, 1), iMClean.GetModePID(1, 1, null), iMClean.GetMultiplePIDs(1, new byte[] { 1 }), iMClean.GetMultiplePIDs(1, new byte[] { 1 }, null) })
        {
            Assert.NotEqual(DT_Com_Result.Success, response.CommResult);
            Assert.Null(response.Data);
        }
    }

    [Fact]
    public void FingerprintCallsNeedAnOpenDevice()
    {
        bool flag;
        FingerprintResult fingerprintResult;
        Assert.Equal(DT_Com_Result.DeviceNotOpen, iMClean.Fingerprint_IsIDFree(1, out flag).CommResult);
        Assert.Equal(DT_Com_Result.PortInitIssue, iMClean.Fingerprint_TryOpenFingerprintReader().CommResult);
        Assert.Equal(DT_Com_Result.PortInitIssue, iMClean.Fingerprint_TryEnroll(1, out fingerprintResult).CommResult);
        Assert.NotEqual(DT_Com_Result.Success, iMClean.Fingerprint_GetNextFreeID().CommResult);
    }

    [Fact]
    public void FingerprintCommandTheDriverCannotRunIsNoSuccess()
    {
        // The open-reader command on a device marked open whose driver has no I/O control loaded.
        FingerPrintCommandContainer command = new FingerPrintCommandContainer { commReq = (FingerprintCommand)ConstantProvider.Next(3) };
        PassThruSupport.Instance.IsDeviceOpen = true;
        try
        {
            DADException error = Assert.Throws<DADException>(() => FingerprintCtrl.Instance.FingerprintControl(command));
            Assert.Equal(DT_Com_Result.DeviceNotOpen, error.ComResult);
        }
        finally
        {
            PassThruSupport.Instance.IsDeviceOpen = false;
        }
    }

    [Fact]
    public void ProductsAndDeviceListsNeedNoDevice()
    {
        DT_IGenericResponse<DT_Product[]> products = iMClean.GetSupportedProducts();
        Assert.Equal(DT_Com_Result.Success, products.CommResult);
        Assert.Empty(products.Data);
        Assert.Equal(DT_Com_Result.Success, iMClean.GetDevices().CommResult);
        Assert.Empty(iMClean.GetDevices(DT_Product.None).Data);
        Assert.Equal(DT_Com_Result.Success, iMClean.UpdateVPT(new List<string>()).CommResult);
        Assert.NotNull(iMClean.GetDeviceType());
    }

    [Fact]
    public void LogsCollectTheCallsAndClear()
    {
        iMClean.ClearLogs();
        iMClean.GetVoltage();

        Assert.NotEqual(string.Empty, iMClean.TraceLog);
        Assert.NotEqual(string.Empty, iMClean.CommandLog);
        Assert.NotEqual(string.Empty, iMClean.VendorLog);
        int before = iMClean.SerialDataLog.Length;
        iMClean.ClearCommandLog();
        Assert.True(iMClean.SerialDataLog.Length > before);
        iMClean.ClearLogs();
        Assert.True(iMClean.SerialDataLog.Length < before);
    }

    [Fact]
    public void ResetAndSettingsWorkWithoutADevice()
    {
        Assert.NotEqual(DT_Com_Result.Success, iMClean.Reset().CommResult);
        Assert.NotEqual(DT_Com_Result.Success, iMClean.Reset(true).CommResult);

        iMClean.MaxWaitTime = 2500;
        Assert.Equal(2500, iMClean.MaxWaitTime);
        Assert.Equal(2500u, AdapterSession.Instance.EffectiveTimeout);
        Assert.Equal(StringTable.Lookup(17157), iMClean.Port);
        Assert.NotNull(iMClean.OBDProtocol);
    }

    [Fact]
    public void CloseArchivesTheLogsOnceADeviceSerialIsKnown()
    {
        string logs = Path.Combine(Util.GetProgramDataFolder, "Logs");
        string[] before = Directory.Exists(logs) ? Directory.GetFiles(logs, "*.dad") : new string[0];
        J2534Session.Instance.SerialNumber = "SERIAL";
        try
        {
            iMClean.GetVoltage();
            iMClean.Close();

            string archive = Directory.GetFiles(logs, "*.dad").Except(before).Single();
            using (ZipFile zip = ZipFile.Read(archive))
            {
                Assert.Equal(5, zip.Count);
            }
            File.Delete(archive);
        }
        finally
        {
            J2534Session.Instance.SerialNumber = null;
        }
    }
}
