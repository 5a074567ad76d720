using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using TechnicianHelperNet8;
using Xunit;

public class ReportTests
{
    /// <summary>
    /// The words that the report's content streams draw, in order, separated by spaces.
    /// </summary>
    private static string RenderedText(VehicleQueryResult result)
    {
        using (PrintResults report = new PrintResults(result))
        {
            MemoryStream pdf = (MemoryStream)typeof(PrintResults).GetField("memStream", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(report);
            Encoding latin1 = Encoding.GetEncoding(28591);
            string raw = latin1.GetString(pdf.ToArray());
            Assert.StartsWith("%PDF", raw);
            StringBuilder text = new StringBuilder();
            foreach (Match stream in Regex.Matches(raw, "stream\r?\n(.*?)endstream", RegexOptions.Singleline))
            {
                byte[] packed = latin1.GetBytes(stream.Groups[1].Value);
                try
                {
                    using (StreamReader reader = new StreamReader(new DeflateStream(new MemoryStream(packed, 2, packed.Length - 2), CompressionMode.Decompress), latin1))
                    {
                        foreach (Match word in Regex.Matches(reader.ReadToEnd(), "\\((.*?)\\) Tj"))
                        {
                            text.Append(word.Groups[1].Value).Append(' ');
                        }
                    }
                }
                catch (InvalidDataException)
                {
                }
            }
            return text.ToString();
        }
    }

    [Fact]
    public void DeviceNotOpenedShowsOnlyTheErrorLine()
    {
        string pdf = RenderedText(new VehicleQueryResult { dateTime = DateTime.Now, userVin = "1FTUSERVIN" });

        Assert.Contains("unable to open device", pdf);
        Assert.DoesNotContain("Technician Entered VIN", pdf);
    }

    [Fact]
    public void FailedInitShowsTheTypedVinAndVoltage()
    {
        string pdf = RenderedText(new VehicleQueryResult { openResult = true, userVin = "1FTUSERVIN", voltage = 12.5m });

        Assert.Contains("Communication Status: Failure", pdf);
        Assert.Contains("1FTUSERVIN", pdf);
        Assert.Contains("12.5", pdf);
    }

    [Fact]
    public void FullResultShowsVehicleDataAndCodes()
    {
        VehicleQueryResult result = new VehicleQueryResult
        {
            openResult = true,
            initResult = true,
            vin = "1FTELECTRONICVIN",
            protocol = "ISO15765",
            activeDtcs = new List<string> { "P0133" },
            pendingDtcs = new List<string>(),
            permanentDtcs = null,
            dtcCount = 1,
            mil = true,
            s01Pid01 = new ObdPidDecoder().DecodeS01Pid01(new byte[] { 0x81, 0x07, 0x00, 0x00 }),
        };

        string pdf = RenderedText(result);

        Assert.Contains("Communication Status: OK", pdf);
        Assert.Contains("1FTELECTRONICVIN", pdf);
        Assert.Contains("P0133", pdf);
        Assert.Contains("MIL ON", pdf);
    }
}
