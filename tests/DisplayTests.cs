namespace Resto.Front.Api.QrServicePlugin.Tests
{
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Text;
    using System.Threading;
    using Xunit;
    using ZXing;

    /// <summary>
    /// Job 14: the QR on each customer display, shown by the bill and hidden when the paid order
    /// closes. The serial displays write to a socat pty pair, read at its other end.
    /// </summary>
    public class DisplayTests : PluginTest
    {
        [Theory]
        [InlineData(1)]
        [InlineData(3)]
        [InlineData(4)]
        public void Serial_display_shows_the_QR_of_the_bill_and_is_cleared_when_the_order_closes(int type)
        {
            Start(settings: new (string, object)[] { ("qr_display_type", type), ("qr_display_com", "/nonexistent/tty") });
            Assert.Contains("невозможно подключиться к дисплею", Output.ToString());
            Terminal.UnloadPlugin(Plugin);

            var port = "/tmp/qr-display-" + Guid.NewGuid().ToString("N");
            // The display keeps its port open for the rest of the run, and so does its pty.
            var socat = Process.Start("socat", $"pty,raw,echo=0,link={port} pty,raw,echo=0,link={port}-end");
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => socat.Kill();
            Until(() => File.Exists(port + "-end"));
            var received = new StringBuilder();
            var stream = new FileStream(port + "-end", FileMode.Open, FileAccess.Read);
            new Thread(() =>
            {
                int b;
                while ((b = stream.ReadByte()) >= 0)
                {
                    lock (received)
                    {
                        received.Append((char)b);
                    }
                }
            }) { IsBackground = true }.Start();
            // The display's own reader holds a pool thread, which Mono's pool is slow to replace.
            Start(settings: new (string, object)[] { ("qr_display_type", type), ("qr_display_com", port), ("interval", TimeSpan.FromSeconds(1)) });
            var order = Terminal.CreateOrder(1000, false);
            Terminal.Bill(order);
            var qr = Stored(order).response.qr;
            Pay(Stored(order).response.qrId);

            var clear = type == 1 ? "img=\n\n" : type == 3 ? "\u0002\u00F0\u0003CLS\u0003" : "[CQ]\r\n[OFF]\r\n";
            var show = type == 1 ? $"qr={qr}\n" : type == 3 ? $"\u0002\u00F2\u0002\u0000{(char)qr.Length}{qr}\u0002\u00F2\u0003" : $"[QR]{qr}\r\n";
            Until(() => { lock (received) { return received.ToString() == clear + show + clear; } });
            if (type == 3)
            {
                // A 300-byte QR is framed with the length bytes 01 2C.
                Mertech.Instance.SendQr(new string('x', 300));
                Until(() => { lock (received) { return received.ToString().EndsWith("\u0002\u00F2\u0002\u0001\u002C" + new string('x', 300) + "\u0002\u00F2\u0003"); } });
            }
        }

        [Fact]
        public void Customer_display_gets_the_QR_image_and_the_hide()
        {
            Start(settings: ("qr_display_type", 2));
            var order = Terminal.CreateOrder(1000, false);

            Terminal.Bill(order);

            using (var image = new Bitmap("customer_qr.gif"))
            {
                Assert.Equal(Stored(order).response.qr, new BarcodeReader().Decode(image).Text);
            }
            Pay(Stored(order).response.qrId);
            Until(() => ServiceOutput.ToString().EndsWith("Customer display /api/qr/hide: type sbp, text , sum " + Environment.NewLine));

        }
    }
}
