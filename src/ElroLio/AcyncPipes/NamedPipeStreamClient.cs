using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace ElroLio.AcyncPipes
{
    /// <summary>
    /// Writing end of a named pipe on the local machine. The constructor starts connecting in the
    /// background and gives up after ConnectTimeout, so callers poll IsConnected for as long as
    /// they are willing to wait. ConnectGate is set once the connection is made.
    /// </summary>
    public class NamedPipeStreamClient : IDisposable
    {
        /// <summary>
        /// Milliseconds one connection attempt may take before the client stays unconnected.
        /// </summary>
        private const int ConnectTimeout = 1000;

        private readonly NamedPipeClientStream pipe;
        private volatile bool connected;

        public NamedPipeStreamClient(string pipeName)
        {
            pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            ConnectGate = new ManualResetEvent(false);
            Task.Run(Connect);
        }

        public ManualResetEvent ConnectGate { get; private set; }

        public bool IsConnected
        {
            get { return connected; }
        }

        private void Connect()
        {
            try
            {
                pipe.Connect(ConnectTimeout);
                ConnectGate.Set();
                connected = true;
            }
            catch (Exception)
            {
                // No server answered in time, or the client was closed first: IsConnected stays
                // false.
            }
        }

        /// <summary>
        /// Writes the bytes as one message.
        /// </summary>
        public void SendMessage(byte[] message)
        {
            pipe.Write(message, 0, message.Length);
            pipe.Flush();
        }

        /// <summary>
        /// Closes the pipe if it is connected; otherwise does nothing, so a connection attempt
        /// still under way is not cut short.
        /// </summary>
        public void Disconnect()
        {
            if (connected)
            {
                connected = false;
                pipe.Close();
            }
        }

        public void Dispose()
        {
            connected = false;
            pipe.Dispose();
            ConnectGate.Close();
        }
    }
}
