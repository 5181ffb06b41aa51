/*
 * Runs tests that load QrServicePlugin into an in-memory Terminal and talk to one QrServiceStub on
 * a loopback port. The port, the service and its log are static, so every test in the process
 * shares them. Start clears the storage files, settings and the plugin's static fields, then loads
 * the plugin. Dispose unloads it. The assembly attribute turns off parallel runs, because tests
 * sharing this state would otherwise interleave.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.QrServicePlugin.Tests
{
    using System;
    using System.ComponentModel;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using global::QrService;
    using Properties;
    using Stub;
    using Xunit;

    /// <summary>
    /// The plugin loaded over the in-memory terminal, with the QR service stand-in on a free
    /// 127.0.0.1 port.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        /// <summary>
        /// Static initializers run in declaration order, so Port and ServiceOutput must stay above
        /// Service, or the service would be built with 0 and null.
        /// </summary>
        protected static readonly int Port = FreePort();
        protected static readonly StringWriter ServiceOutput = new LockedWriter();
        protected static readonly QrServiceStub Service = new QrServiceStub(Port, ServiceOutput);

        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own terminal log while
        /// the service log accumulates.
        /// </summary>
        protected readonly StringWriter Output = new LockedWriter();
        protected Terminal Terminal;
        protected IFrontPlugin Plugin;

        /// <summary>
        /// Loads the plugin on clean storage with the given settings; answers are the cashier's
        /// input lines for the dialogs.
        /// </summary>
        protected void Start(string answers = "", bool fz54 = false, params (string name, object value)[] settings)
        {
            // File.Delete does not throw when the file is absent, so a first run with no storage
            // files is fine.
            File.Delete("data.json");
            File.Delete("cashlinks.json");
            // Back to the defaults in place: a reload would race with the threads of the plugin
            // stopped before.
            foreach (SettingsProperty property in Settings.Default.Properties)
            {
                // Each default is stored as a string and is parsed into the property's type with
                // the invariant culture.
                Settings.Default[property.Name] = TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString((string)property.DefaultValue);
            }
            Settings.Default["qr_service_url"] = $"ws://127.0.0.1:{Port}/sbp";
            Settings.Default["customer_qr_url"] = $"http://127.0.0.1:{Port}";
            Settings.Default["interval"] = TimeSpan.FromMilliseconds(200);
            // Test overrides are applied last, so they win over both the defaults and the loopback
            // URLs above.
            foreach (var (name, value) in settings)
            {
                Settings.Default[name] = value;
            }
            // These statics outlive a plugin instance, so without this reset one test's values
            // would leak into the next.
            QrServicePlugin.use_fz54 = fz54;
            QrServicePlugin.CashLinkNumber = null;
            QrServicePlugin.CurrentScreen = null;
            // Each line of answers is read as the cashier's reply to one dialog.
            Terminal = new Terminal(new StringReader(answers), Output);
            Plugin = Terminal.LoadPlugin(typeof(QrServicePlugin));
        }

        /// <summary>
        /// Terminal is null when a test never called Start.
        /// </summary>
        public void Dispose() => Terminal?.UnloadPlugin(Plugin);

        /// <summary>
        /// Returns null when the plugin stored nothing for the order.
        /// </summary>
        protected static SbpData Stored(Order order) => QrServicePlugin.Storage.GetData(order.Id);

        /// <summary>
        /// Asks the service to mark the QR paid; the plugin only learns of it later, which is why
        /// callers follow up with Until.
        /// </summary>
        protected static string Pay(string id) => new WebClient().DownloadString($"http://127.0.0.1:{Port}/pay?id={id}");

        /// <summary>
        /// Polls every 50 ms and fails the test with "timed out" after 20 seconds.
        /// </summary>
        protected static void Until(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(20), "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// A StringWriter that the tests may read while the plugin's and the service's threads
        /// write to it.
        /// </summary>
        private class LockedWriter : StringWriter
        {
            /// <summary>
            /// All three Write overloads take the same lock as ToString, so a reader never sees a
            /// half-written call.
            /// </summary>
            public override void Write(char value)
            {
                lock (this)
                {
                    base.Write(value);
                }
            }

            public override void Write(string value)
            {
                lock (this)
                {
                    base.Write(value);
                }
            }

            public override void Write(char[] buffer, int index, int count)
            {
                lock (this)
                {
                    base.Write(buffer, index, count);
                }
            }

            public override string ToString()
            {
                lock (this)
                {
                    return base.ToString();
                }
            }
        }

        /// <summary>
        /// Port 0 lets the OS choose a free port; the listener is stopped so the service can bind
        /// that port.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
