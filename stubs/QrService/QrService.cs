// Stand-in for the SBP QR service that the plugin talks to over a WebSocket
// (ws://127.0.0.1:PORT/sbp), and for the customer display service of qr_display_type 2
// (POST /api/qr/show and /api/qr/hide on the same port). It keeps each QR in memory and prints
// every request and every change of state. The guest's payment is the one thing it can't see:
// GET /pay?id=ID (a QR's id or an active cash link's cashQrId), or GET /pay for the newest QR,
// marks a QR PAID, and nothing else does.
namespace QrService
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading;
    using Newtonsoft.Json.Linq;
    using WebSocketSharp;
    using WebSocketSharp.Server;

    public class QrServiceStub
    {
        private readonly List<JObject> qrs = new List<JObject>();
        private readonly Dictionary<string, JObject> activeLinks = new Dictionary<string, JObject>();
        private readonly TextWriter output;
        private readonly string baseUrl;

        public QrServiceStub(int port, TextWriter output)
        {
            this.output = TextWriter.Synchronized(output);
            baseUrl = "http://127.0.0.1:" + port;
            Server = new HttpServer(IPAddress.Loopback, port);
            Server.Log.Output = (data, file) => this.output.WriteLine("socket: " + data.Message.Split('\n')[0]);
            Server.AddWebSocketService<SbpSocket>("/sbp", socket => socket.Service = this);
            Server.OnGet += (sender, e) => Reply(e, Pay(e.Request.Url.AbsolutePath, e.Request.QueryString["id"]));
            Server.OnPost += (sender, e) => Reply(e, Display(e.Request.Url.AbsolutePath, new StreamReader(e.Request.InputStream).ReadToEnd()));
            Server.Start();
            this.output.WriteLine($"QR service stand-in: ws://127.0.0.1:{port}/sbp, pay at {baseUrl}/pay?id=ID");
        }

        public HttpServer Server { get; }

        public static void Main(string[] args)
        {
            new QrServiceStub(args.Length > 0 ? int.Parse(args[0]) : 8090, Console.Out);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Answers one request of the plugin: {id, method, args} gets {id, result} or {id, error}.
        /// </summary>
        public string Handle(string message)
        {
            output.WriteLine("<- " + message);
            var request = JObject.Parse(message);
            var reply = new JObject { ["id"] = request["id"] };
            try
            {
                reply["result"] = Handle((string)request["method"], (JObject)request["args"]);
            }
            catch (Exception e)
            {
                reply["error"] = e.Message;
            }
            var text = reply.ToString(Newtonsoft.Json.Formatting.None);
            output.WriteLine("-> " + text);
            return text;
        }

        private JObject Handle(string method, JObject args)
        {
            lock (qrs)
            {
                switch (method)
                {
                    case "getQr":
                        var id = Guid.NewGuid().ToString("N");
                        var cashQrId = (string)args["cashQrId"];
                        var qr = new JObject
                        {
                            ["qrId"] = id,
                            ["qr"] = cashQrId != null ? $"{baseUrl}/pay?id={cashQrId}" : $"{baseUrl}/pay?id={id}&sum={args["sum"]}",
                            ["sum"] = args["sum"],
                            ["state"] = "NEW"
                        };
                        qrs.Add(qr);
                        if (cashQrId != null)
                        {
                            activeLinks[cashQrId] = qr;
                        }
                        output.WriteLine($"QR {id} for order {args["orderNumber"]}, sum {args["sum"]}: NEW");
                        return new JObject { ["qr"] = qr["qr"], ["qrId"] = id };
                    case "getState":
                        return new JObject { ["state"] = Find((string)args["qrId"])["state"] };
                    case "cancel":
                        var cancelled = Find((string)args["qrId"]);
                        if ((string)cancelled["state"] == "PAID")
                        {
                            output.WriteLine($"QR {cancelled["qrId"]}: refund of {cancelled["sum"]}");
                        }
                        SetState(cancelled, "CANCELED");
                        return new JObject();
                    case "deactivate":
                        output.WriteLine($"Cash link {args["cashQrId"]}: deactivated");
                        activeLinks.Remove((string)args["cashQrId"]);
                        return new JObject();
                    default:
                        throw new ArgumentException("unknown method " + method);
                }
            }
        }

        private JObject Find(string qrId) => qrs.FirstOrDefault(q => (string)q["qrId"] == qrId) ?? throw new ArgumentException("no QR " + qrId);

        private void SetState(JObject qr, string state)
        {
            qr["state"] = state;
            output.WriteLine($"QR {qr["qrId"]}: {state}");
        }

        /// <summary>
        /// The guest's payment: marks a NEW QR PAID.
        /// </summary>
        private string Pay(string path, string id)
        {
            if (path != "/pay")
            {
                return "not found";
            }
            lock (qrs)
            {
                var qr = id == null ? qrs.LastOrDefault()
                    : activeLinks.TryGetValue(id, out var linked) ? linked
                    : qrs.FirstOrDefault(q => (string)q["qrId"] == id);
                if (qr == null || (string)qr["state"] != "NEW")
                {
                    return "no QR to pay";
                }
                SetState(qr, "PAID");
                return "PAID";
            }
        }

        /// <summary>
        /// The customer display of type 2: prints what it shows and writes the QR image to a file.
        /// </summary>
        private string Display(string path, string body)
        {
            var request = JObject.Parse(body);
            var data = request["data"];
            output.WriteLine($"Customer display {path}: type {request["type"]}, text {data["text"]}, sum {data["sum"]}");
            var image = (string)data["imageSrc"];
            if (image != null)
            {
                var file = Path.GetFullPath("customer_qr.gif");
                File.WriteAllBytes(file, Convert.FromBase64String(image.Substring(image.IndexOf(',') + 1)));
                output.WriteLine("Customer display image: " + file);
            }
            return "OK";
        }

        private static void Reply(HttpRequestEventArgs e, string text)
        {
            e.Response.ContentType = "text/plain; charset=utf-8";
            e.Response.WriteContent(Encoding.UTF8.GetBytes(text));
        }

        private class SbpSocket : WebSocketBehavior
        {
            public QrServiceStub Service { get; set; }

            protected override void OnMessage(MessageEventArgs e) => Send(Service.Handle(e.Data));
        }
    }
}
