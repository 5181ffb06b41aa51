// Stand-in for the POS front terminal's program: a console host that loads the plugin over the
// in-memory terminal of stubs/Resto.Front.Api and does what the cashier types, one command a line.
namespace FrontHost
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using Resto.Front.Api;
    using Resto.Front.Api.Stub;

    public static class Program
    {
        private const string Help = "commands: order SUM [delivery] | bill N | cancelbill N | pay N cash|qr [SUM] | close N | delete N | return N"
            + " | screen pay|main | session | menu [I] | op NAME ARG | orders | quit";

        public static void Main(string[] args)
        {
            var terminal = new Terminal(Console.In, Console.Out);
            var path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QrServicePlugin.dll");
            Type[] types;
            try
            {
                types = Assembly.LoadFrom(path).GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Under Mono the plugin's WPF window can't load; the other types can.
                terminal.Out.WriteLine("Some plugin types can't load here: " + e.LoaderExceptions.First().Message);
                types = e.Types.Where(t => t != null).ToArray();
            }
            var pluginType = types.First(t => typeof(IFrontPlugin).IsAssignableFrom(t));
            var plugin = terminal.LoadPlugin(pluginType);
            terminal.Out.WriteLine("Registered: " + terminal.Registrations());
            terminal.Out.WriteLine(Help);

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (words.Length > 0)
                    {
                        Run(terminal, words);
                    }
                }
                catch (Exception e)
                {
                    terminal.Out.WriteLine($"{e.GetType().Name}: {e.Message}");
                }
            }

            terminal.UnloadPlugin(plugin);
            terminal.Out.WriteLine("Registered: " + terminal.Registrations());
            // Mono's exit waits for a thread that sits in a serial read (the displays' readers)
            // and never ends, so the host ends its process at once.
            Console.Out.Flush();
            _exit(0);
        }

        [DllImport("libc")]
        private static extern void _exit(int status);

        private static void Run(Terminal terminal, string[] words)
        {
            Order Order(string number) => terminal.Orders.First(o => o.Number == int.Parse(number));
            decimal Sum(int index) => decimal.Parse(words[index], CultureInfo.InvariantCulture);

            switch (words[0])
            {
                case "order":
                    terminal.CreateOrder(Sum(1), words.Contains("delivery"));
                    break;
                case "bill":
                    terminal.Bill(Order(words[1]));
                    break;
                case "cancelbill":
                    terminal.CancelBill(Order(words[1]));
                    break;
                case "pay":
                    terminal.AddPayment(Order(words[1]), words[2] == "qr" ? terminal.Qr : terminal.Cash, words.Length > 3 ? Sum(3) : (decimal?)null);
                    break;
                case "close":
                    terminal.Close(Order(words[1]));
                    break;
                case "delete":
                    terminal.Delete(Order(words[1]));
                    break;
                case "return":
                    terminal.Return(Order(words[1]));
                    break;
                case "screen":
                    terminal.ChangeScreen(words[1] == "pay");
                    break;
                case "session":
                    terminal.OpenCafeSession();
                    break;
                case "menu" when words.Length > 1:
                    terminal.PressMenuButton(int.Parse(words[1]));
                    break;
                case "menu":
                    for (var i = 0; i < terminal.MenuButtons.Count; i++)
                    {
                        terminal.Out.WriteLine($"  {i}: {terminal.MenuButtons[i].Key}");
                    }
                    break;
                case "op":
                    // An order number is passed as that order's id, anything else as the text typed.
                    var input = string.Join(" ", words.Skip(2));
                    var result = terminal.RunOperation(words[1], int.TryParse(input, out _) ? (object)Order(input).Id : input);
                    terminal.Out.WriteLine("-> " + result);
                    break;
                case "orders":
                    foreach (var order in terminal.Orders)
                    {
                        terminal.Out.WriteLine($"#{order.Number} {order.Id} {order.Status}{(order is DeliveryOrder ? " delivery" : "")} sum {order.ResultSum}, paid {order.ProcessedPaymentsSum}: "
                            + string.Join(", ", order.Payments.Cast<PaymentItem>().Select(p => $"{p.Type.Name} {p.Sum}{(p.IsProcessed ? "" : " (unprocessed)")}")));
                    }
                    break;
                default:
                    terminal.Out.WriteLine(Help);
                    break;
            }
        }
    }
}
