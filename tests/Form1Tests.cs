using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TechnicianHelperNet8;
using Xunit;

public class Form1Tests
{
    [Fact]
    public void PreTestWithNoDeviceHandsTheTypedVinToTheReport()
    {
        using (Form1 form = new Form1())
        {
            form.Show();
            form.Controls["txtVIN"].Text = "1FTUSERVIN";
            ((Button)form.Controls["buttonPreTest"]).PerformClick();

            PrintResults report = Application.OpenForms.OfType<PrintResults>().Single();
            VehicleQueryResult result = (VehicleQueryResult)typeof(PrintResults).GetField("vehicleQueryResult", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(report);
            report.Close();

            Assert.False(result.openResult);
            Assert.False(result.initResult);
            Assert.Equal("1FTUSERVIN", result.userVin);
            Assert.Equal("error, unable to open device", form.Controls["labelStatus"].Text);
        }
    }

    [Fact]
    public void ResetAndConnectivityRunReturnWithNoDevice()
    {
        DiagnosticRunner runner = new DiagnosticRunner();

        runner.ResetIMClean();
        Assert.False(runner.IsReady);
        Assert.False(runner.IsActive);
        Assert.Equal("error, unable to open device", runner.StatusText);

        runner.RunAsync().Wait();
        Assert.False(runner.IsReady);
        Assert.False(runner.IsActive);
        Assert.Equal("error, unable to open device", runner.StatusText);
    }
}
