/*
 * Sends show and hide requests for a QR code to an HTTP service at the customer_qr_url setting.
 * Both methods build a JSON body tagged with the customer_qr_type setting, log it and post it,
 * then log and swallow any error, so callers never see one.
 */
namespace Resto.Front.Api.QrServicePlugin
{
    using System;
    using System.Net;
    using System.Text;
    using Newtonsoft.Json;

    public static class CustomerQr
    {
        public static void Show(string text, decimal sum, byte[] qr)
        {
            try
            {
                var json = JsonConvert.SerializeObject(
                    new
                    {
                        type = Properties.Settings.Default.customer_qr_type,
                        data = new
                        {
                            text = text,
                            sum = sum,
                            imageSrc = "data:image/gif;base64," + Convert.ToBase64String(qr)
                        }
                    });

                PluginContext.Log.Info(json);

                using (var wb = new WebClient())
                {
                    // UTF-8 keeps any non-ASCII caption text intact in the posted body.
                    wb.Encoding = Encoding.UTF8;
                    wb.Headers.Add("Content-Type", "application/json");
                    // UploadString with only a URL and a body sends a POST to the base URL plus
                    // /api/qr/show.
                    wb.UploadString(Properties.Settings.Default.customer_qr_url + "/api/qr/show", json);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        public static void Hide()
        {
            try
            {
                // The hide body carries the same type but an empty data object.
                var json = JsonConvert.SerializeObject(
                    new
                    {
                        type = Properties.Settings.Default.customer_qr_type,
                        data = new
                        {
                        }
                    });

                PluginContext.Log.Info(json);

                using (var wb = new WebClient())
                {
                    wb.Headers.Add("Content-Type", "application/json");
                    wb.UploadString(Properties.Settings.Default.customer_qr_url + "/api/qr/hide", json);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }
    }
}
