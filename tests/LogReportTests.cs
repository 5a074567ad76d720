using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using FENLAVIA.DAD;
using Xunit;

/// <summary>
/// The log report that Open sends to the service, here answered by a listener on this machine.
/// </summary>
public class LogReportTests
{
    /// <summary>
    /// Runs send against a local listener at baseAddress and returns the last path segment of the
    /// one request it received, unescaped as a server reads it.
    /// </summary>
    private static string LastSegmentReceived(Action<string> send)
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using (HttpListener listener = new HttpListener())
        {
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            Task<HttpListenerContext> received = listener.GetContextAsync();
            received.ContinueWith(t => t.Result.Response.Close(), TaskContinuationOptions.OnlyOnRanToCompletion);
            // A busy machine can let the request time out before it is sent: send again.
            for (int attempt = 0; attempt < 5 && !received.Wait(attempt * 1000); attempt++)
            {
                send("http://localhost:" + port + "/report/");
            }
            Assert.True(received.Wait(5000));
            return Uri.UnescapeDataString(received.Result.Request.RawUrl.Split('/').Last());
        }
    }

    [Fact]
    public void ReportWithASlashInItsBase64ReachesTheServerAsOneSegment()
    {
        string separator = StringTable.Lookup(27759);
        string entry = Convert.ToBase64String(Encoding.UTF8.GetBytes("???" + separator + "source" + separator + "text"));
        string report = Convert.ToBase64String(Encoding.UTF8.GetBytes("???" + StringTable.bup(22781) + "time" + StringTable.bup(22781) + "response"));
        Assert.Contains("/", entry + report);
        try
        {
            J2534Session.Instance.Version = "1.0";
            J2534Session.Instance.SerialNumber = "SERIAL";
            Assert.Contains(entry, LastSegmentReceived(address =>
            {
                J2534Session.Instance.ServiceAddress = address;
                // The stand-in's timeout (its key, in ms) may end the wait for the reply, and the
                // failure file then opens with the stand-in's file mode, which throws.
                Record.Exception(() => DeviceBridge.SendLogEntry("???", "source", "text"));
            }));

            AdapterSession.Instance.ApiVersion = "1.0";
            Assert.EndsWith(report, LastSegmentReceived(address =>
            {
                AdapterSession.Instance.installPath = address;
                PassThruInterop.SendLogReport("???", "time", "response");
            }));
        }
        finally
        {
            J2534Session.Instance.Version = string.Empty;
            J2534Session.Instance.ServiceAddress = string.Empty;
            J2534Session.Instance.SerialNumber = null;
            AdapterSession.Instance.ApiVersion = string.Empty;
            AdapterSession.Instance.installPath = string.Empty;
        }
    }
}
