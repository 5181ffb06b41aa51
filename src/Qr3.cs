/*
 * Controls a serial QR device at 9600 baud with text commands, each made of a bracketed tag and a
 * CRLF terminator. One shared instance opens the qr_display_com port on first use and starts a
 * background loop that logs each line the device sends, so any reply, for example to Version,
 * appears only in the log. SendQr and Version log and swallow errors, while Clear and Off rethrow
 * so Helper.Hide can warn the cashier.
 */
namespace Resto.Front.Api.QrServicePlugin
{
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Text;
    using System.Threading.Tasks;

    public class Qr3
    {
        private SerialPort sp;

        private static Qr3 _instance;

        private Qr3(string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 9600;
            sp.DataBits = 8;
            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            sp.Open();

            // No read timeout is set, so each ReadLine waits until a full line arrives; the
            // continuation logs only if the loop faults.
            Task.Run(() =>
            {
                while (true)
                {
                    PluginContext.Log.Info("Com read: " + sp.ReadLine());
                }
            }).ContinueWith(t => PluginContext.Log.Error(t.Exception.ToString()), TaskContinuationOptions.OnlyOnFaulted);
        }

        public static Qr3 Instance
        {
            get
            {
                if (_instance == null)
                {
                    // A failed port open leaves _instance null, so the next access retries.
                    _instance = new Qr3(Properties.Settings.Default.qr_display_com);
                }

                return _instance;
            }
        }

        private void Send(byte[] command)
        {
            // Every command is logged as text before it is written, including its CRLF.
            PluginContext.Log.Info(Encoding.UTF8.GetString(command));
            sp.Write(command, 0, command.Length);
            sp.BaseStream.Flush();
        }

        public void SendQr(string qr)
        {
            try
            {
                var buf = new List<byte>();
                // For example, SendQr("abc") writes the nine bytes "[QR]abc\r\n"; non-ASCII
                // characters take more than one byte each.
                buf.AddRange(Encoding.UTF8.GetBytes("[QR]" + qr + "\r\n"));
                Send(buf.ToArray());
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        public void Version()
        {
            try
            {
                var buf = new List<byte>();
                buf.AddRange(Encoding.UTF8.GetBytes("[V]\r\n"));
                Send(buf.ToArray());
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        public void Clear()
        {
            try
            {
                var buf = new List<byte>();
                // Removes the shown code; Helper.Hide then follows it with Off.
                buf.AddRange(Encoding.UTF8.GetBytes("[CQ]\r\n"));
                Send(buf.ToArray());
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                // Rethrown so that Helper.Hide's catch can warn the cashier.
                throw;
            }
        }

        public void Off()
        {
            try
            {
                var buf = new List<byte>();
                buf.AddRange(Encoding.UTF8.GetBytes("[OFF]\r\n"));
                Send(buf.ToArray());
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                throw;
            }
        }
    }
}
