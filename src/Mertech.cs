/*
 * Sends binary-framed commands to a serial QR device at 115200 baud through one shared instance
 * that opens the qr_display_com port on first use. SendQr wraps the UTF-8 payload in a fixed
 * header, a two-byte length and a fixed trailer, and only logs errors. Clear sends a fixed byte
 * sequence and rethrows errors so that Helper.Hide can warn the cashier.
 */
namespace Resto.Front.Api.QrServicePlugin
{
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Text;

    public class Mertech
    {
        private SerialPort sp;
        private static Mertech _instance;

        private Mertech(string com)
        {
            sp = new SerialPort(com);
            sp.BaudRate = 115200;
            sp.DataBits = 8;
            sp.ReadBufferSize = 4096;
            sp.WriteBufferSize = 4096;
            sp.ReadTimeout = 200;
            sp.Open();
        }

        public static Mertech Instance
        {
            get
            {
                if (_instance == null)
                {
                    // If opening the port throws, _instance stays null and the next access
                    // retries.
                    _instance = new Mertech(Properties.Settings.Default.qr_display_com);
                }

                return _instance;
            }
        }

        private void Send(byte[] command)
        {
            sp.Write(command, 0, command.Length);
            // Flushing the base stream pushes the whole frame out before the method returns.
            sp.BaseStream.Flush();
        }

        public void SendQr(string qr)
        {
            try
            {
                // The length field counts UTF-8 bytes, not characters, so non-ASCII text makes it
                // larger than qr.Length.
                var qrBytes = Encoding.UTF8.GetBytes(qr);

                var buf = new List<byte>();
                buf.Add(0x02);
                buf.Add(0xF2);
                buf.Add(2);
                // Two bytes hold at most 65535; for a longer payload the higher bits are dropped.
                buf.Add((byte)(qrBytes.Length >> 8));
                // The length goes high byte first; 300 bytes is sent as 0x01 0x2C.
                buf.Add((byte)(qrBytes.Length));
                // For a 70-byte payload the length bytes are 0x00 0x46, and the whole frame is 3 +
                // 2 + 70 + 3 = 78 bytes.
                buf.AddRange(qrBytes);
                buf.Add(0x02);
                buf.Add(0xF2);
                buf.Add(3);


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
                Send(new byte[] { 0x02, 0xF0, 0x03, 0x43, 0x4c, 0x53, 0x03 });
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                // Helper.Hide warns the cashier that the old code may still be shown.
                throw;
            }
        }
    }
}
