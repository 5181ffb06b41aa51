/*
 * Drives a serial QR display at 2400 baud with newline-terminated text commands. One shared
 * instance opens the port named by qr_display_com on first use and starts a background loop that
 * logs every line the device sends back.
 */
namespace Resto.Front.Api.QrServicePlugin
{
    using System.IO.Ports;
    using System.Threading;
    using System.Threading.Tasks;

    public class Display
    {
        private SerialPort sp;
        private static Display _instance;

        private Display(string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 2400;
            sp.Open();

            // The read loop never ends by itself; ReadLine blocks until a line arrives, and the
            // continuation logs only when the loop faults, for example on a port error.
            Task.Run(() =>
            {
                while (true)
                {
                    PluginContext.Log.Info("Com read: " + sp.ReadLine());
                }
            }).ContinueWith(t => PluginContext.Log.Error(t.Exception.ToString()), TaskContinuationOptions.OnlyOnFaulted);
        }

        public static Display Instance
        {
            get
            {
                // If the constructor throws while opening the port, _instance stays null and the
                // next access tries again.
                if (_instance == null)
                {
                    _instance = new Display(Properties.Settings.Default.qr_display_com);
                }

                return _instance;
            }
        }

        private void Send(string command)
        {
            // Waits in 100 ms steps until the read loop has drained the input buffer before
            // writing.
            while (sp.BytesToRead > 0)
            {
                Thread.Sleep(100);
            }

            PluginContext.Log.Info("Com write: " + command);
            sp.Write(command + "\n");
        }

        public void SendQr(string qr)
        {
            // For example, SendQr("abc") writes "qr=abc" followed by a newline.
            Send("qr=" + qr);
        }

        public void Clear()
        {
            // Send appends its own newline, so the device receives "img=" followed by two
            // newlines.
            Send("img=\n");
        }
    }
}
