namespace Resto.Front.Api.QrServicePlugin
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Threading.Tasks;
    using Data.Orders;
    using Newtonsoft.Json.Linq;
    using Properties;
    using WebSocketSharp;

    /// <summary>
    /// The client of the SBP QR service. Each call sends one request with an id and a method name
    /// over the socket and waits a few seconds for the reply with the same id. No reply or an
    /// error reply gives null or false, logged.
    /// </summary>
    public static class SBP
    {
        private static readonly TimeSpan replyTimeout = TimeSpan.FromSeconds(5);

        private static readonly ConcurrentDictionary<string, TaskCompletionSource<JObject>> replies = new ConcurrentDictionary<string, TaskCompletionSource<JObject>>();

        private static WebSocket socket;

        /// <summary>
        /// Opens the socket to qr_service_url. When the service is down it logs and does not throw.
        /// </summary>
        public static void StartSocket()
        {
            try
            {
                var webSocket = new WebSocket(Settings.Default.qr_service_url);
                webSocket.Log.Output = (data, file) => PluginContext.Log.Info("QR service socket: " + data.Message);
                webSocket.OnMessage += (sender, e) =>
                {
                    PluginContext.Log.Info(e.Data);
                    var reply = JObject.Parse(e.Data);
                    if (replies.TryRemove((string)reply["id"], out var waiting))
                    {
                        waiting.SetResult(reply);
                    }
                };
                socket = webSocket;
                webSocket.Connect();
                if (webSocket.ReadyState != WebSocketState.Open)
                {
                    PluginContext.Log.Error("QR service is not reachable at " + Settings.Default.qr_service_url);
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        public static QrResponse GetQr(IOrder order, decimal sum, int? cashLinkNumber)
        {
            // With a cash link the service activates that link for the sum.
            var cashQrId = CashQrId(cashLinkNumber);
            return Request("getQr", new { orderId = order.Id, orderNumber = order.Number, sum, cashQrId })?.ToObject<QrResponse>();
        }

        /// <summary>
        /// With force the service checks the state with the bank now.
        /// </summary>
        public static QrStateResponse GetState(QrResponse response, bool force)
        {
            return Request("getState", new { response.qrId, force })?.ToObject<QrStateResponse>();
        }

        /// <summary>
        /// Cancels the order's stored QR at the service, which refunds it when it was paid, and
        /// marks the entry CANCELED. With no entry there is nothing to cancel.
        /// </summary>
        public static bool CancelAndReturn(Guid orderId)
        {
            var data = QrServicePlugin.Storage.GetData(orderId);
            if (data == null || Request("cancel", new { data.response.qrId }) == null)
            {
                return false;
            }
            data.status = OrderStatusEnum.CANCELED;
            QrServicePlugin.Storage.Save();
            return true;
        }

        /// <summary>
        /// Releases the cash link at the service.
        /// </summary>
        public static void Deactivate(int? cashLinkNumber)
        {
            var cashQrId = CashQrId(cashLinkNumber);
            if (cashQrId != null)
            {
                Request("deactivate", new { cashQrId });
            }
        }

        private static string CashQrId(int? cashLinkNumber) =>
            QrServicePlugin.CashLinksStorage.GetData().FirstOrDefault(a => a.number == cashLinkNumber)?.cashQrId;

        private static JToken Request(string method, object args)
        {
            var id = Guid.NewGuid().ToString();
            var waiting = new TaskCompletionSource<JObject>();
            replies[id] = waiting;
            try
            {
                if (socket == null || socket.ReadyState != WebSocketState.Open)
                {
                    StartSocket();
                }
                socket.Send(new { id, method, args });
                if (!waiting.Task.Wait(replyTimeout))
                {
                    PluginContext.Log.Error("QR service: no reply to " + method);
                    return null;
                }
                var reply = waiting.Task.Result;
                if (reply["error"] != null)
                {
                    PluginContext.Log.Error("QR service: " + method + ": " + reply["error"]);
                    return null;
                }
                return reply["result"];
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                return null;
            }
            finally
            {
                replies.TryRemove(id, out _);
            }
        }
    }
}
