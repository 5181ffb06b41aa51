/*
 * Routes QR show and hide requests to one of four display kinds, chosen by the qr_display_type
 * setting: 1 a text serial display, 2 an HTTP customer screen, 3 a binary-framed serial device and
 * 4 a bracket-command serial device. Any other value does nothing. Hide warns the cashier about
 * device failures, while Show only logs them.
 */
using QRCoder;
using Resto.Front.Api.Exceptions;
using System;
using System.Drawing;
using System.IO;

namespace Resto.Front.Api.QrServicePlugin
{
    public static class Helper
    {
        public static void Hide()
        {
            // Display.Clear has no catch of its own, so both a failed first port open and a failed
            // write land here and raise a warning.
            if (Properties.Settings.Default.qr_display_type == 1)
            {
                try
                {
                    Display.Instance.Clear();
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());

                    PluginContext.Operations.AddWarningMessage("Telemetron: невозможно подключиться к дисплею", "Tinkoff");
                }
            }

            if (Properties.Settings.Default.qr_display_type == 2)
            {
                // CustomerQr.Hide catches its own errors, so type 2 never raises a warning.
                CustomerQr.Hide();
            }

            if (Properties.Settings.Default.qr_display_type == 3)
            {
                try
                {
                    Mertech.Instance.Clear();
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                    PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "Tinkoff");
                }
            }

            if (Properties.Settings.Default.qr_display_type == 4)
            {
                try
                {
                    // Clear and Off share one try, so if Clear throws, Off is not sent.
                    Qr3.Instance.Clear();
                    Qr3.Instance.Off();
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                    PluginContext.Operations.AddWarningMessage("Mertech: невозможно подключиться к дисплею", "Tinkoff");
                }
            }
        }

        public static void Show(string qr, decimal sum)
        {
            // Every device error here, including a failed first port open, is only logged; the
            // cashier sees no warning.
            try
            {
                if (Properties.Settings.Default.qr_display_type == 1)
                {
                    Display.Instance.SendQr(qr);
                }
                if (Properties.Settings.Default.qr_display_type == 2)
                {
                    // Type 2 renders the image locally: error correction level Q tolerates damage
                    // to about a quarter of the code, and GetGraphic(20) draws each module as a
                    // 20-pixel square.
                    using var qrGenerator = new QRCodeGenerator();
                    using var qrCodeData = qrGenerator.CreateQrCode(qr, QRCodeGenerator.ECCLevel.Q);
                    using var qrCode = new QRCode(qrCodeData);
                    using Bitmap qrCodeImage = qrCode.GetGraphic(20);

                    using var stream = new MemoryStream();
                    // Saved as GIF to match the data URI prefix that CustomerQr.Show builds.
                    qrCodeImage.Save(stream, System.Drawing.Imaging.ImageFormat.Gif);

                    var bytes = stream.ToArray();

                    // The caption comes from the before_qr_text setting, not from the order.
                    CustomerQr.Show(Properties.Settings.Default.before_qr_text, sum, bytes);
                }
                if (Properties.Settings.Default.qr_display_type == 3)
                {
                    Mertech.Instance.SendQr(qr);
                }
                if (Properties.Settings.Default.qr_display_type == 4)
                {
                    Qr3.Instance.SendQr(qr);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }
    }
}
