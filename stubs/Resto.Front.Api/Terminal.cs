// Stand-in for the POS front terminal: an in-memory terminal behind the API of Api.cs, shared by
// the console host (stubs/FrontHost) and the tests. It keeps orders in memory, prints documents,
// messages, dialogs and the log to a TextWriter and reads the cashier's answers from a TextReader.
namespace Resto.Front.Api
{
    using System;
    using System.Reactive.Subjects;
    using Data.Cheques;
    using Data.Common;
    using Data.Orders;
    using Data.Screens;
    using Data.Security;
    using UI;

    public class NotificationService
    {
        public ChequePrintingNotification<BillCheque> BillChequePrinting { get; } = new ChequePrintingNotification<BillCheque>();
        public ChequePrintingNotification<CashCheque> CashChequePrinting { get; } = new ChequePrintingNotification<CashCheque>();
        public Subject<IUser> CafeSessionOpening { get; } = new Subject<IUser>();
        public Subject<IScreen> ScreenChanged { get; } = new Subject<IScreen>();
        public Subject<EntityChangedEventArgs<IOrder>> OrderChanged { get; } = new Subject<EntityChangedEventArgs<IOrder>>();
        public Subject<(IOrder order, IOperationService operations, IViewManager viewManager)> BeforeDoCheque { get; } = new Subject<(IOrder, IOperationService, IViewManager)>();
        public Subject<(IOrder order, IUser user)> OrderBillCancelled { get; } = new Subject<(IOrder, IUser)>();
        public Subject<(IOrder order, IUser user, IOperationService operations, IViewManager viewManager)> BeforeOrderBill { get; } = new Subject<(IOrder, IUser, IOperationService, IViewManager)>();
    }
}

namespace Resto.Front.Api.Stub
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reactive.Disposables;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Xml.Linq;
    using Data.Cheques;
    using Data.Common;
    using Data.Device;
    using Data.Device.Results;
    using Data.Device.Tasks;
    using Data.Orders;
    using Data.Payments;
    using Data.Screens;
    using Data.Security;
    using Data.View;
    using Devices;
    using Editors;
    using Exceptions;
    using UI;

    public class Terminal : IOperationService
    {
        private readonly List<Order> orders = new List<Order>();

        public Terminal(TextReader input, TextWriter output)
        {
            Out = TextWriter.Synchronized(output);
            ViewManager = new ViewManager(input, Out);
            ReceiptPrinter = new Printer("receipt printer", Out);
            ReportPrinter = new Printer("report printer", Out);
            PluginContext.Log = new Log(Out);
            PluginContext.Operations = this;
            PluginContext.Notifications = Notifications;
        }

        public TextWriter Out { get; }
        public ViewManager ViewManager { get; }
        public Printer ReceiptPrinter { get; }
        public Printer ReportPrinter { get; }
        public NotificationService Notifications { get; } = new NotificationService();
        public User Cashier { get; } = new User("Cashier");
        public PaymentType Cash { get; } = new PaymentType("Cash", "Cash");
        public PaymentType Qr { get; } = new PaymentType("SBP QR", "QrService");
        public bool CafeSessionOpen { get; set; } = true;
        public List<IPaymentProcessor> PaymentProcessors { get; } = new List<IPaymentProcessor>();
        public List<IChequeTaskProcessor> ChequeTaskProcessors { get; } = new List<IChequeTaskProcessor>();
        public Dictionary<string, Func<ValueTuple<dynamic>, object>> ExternalOperations { get; } = new Dictionary<string, Func<ValueTuple<dynamic>, object>>();
        public List<KeyValuePair<string, Action<(IViewManager, IReceiptPrinter)>>> MenuButtons { get; } = new List<KeyValuePair<string, Action<(IViewManager, IReceiptPrinter)>>>();

        // The plugin's side: IOperationService.

        public IEnumerable<IPaymentType> GetActivePaymentTypes(IPaymentProcessor processor) =>
            new[] { Cash, Qr }.Where(t => t.PaymentSystemKey == processor.PaymentSystemKey).ToList();

        public IOrder GetOrderById(Guid orderId) => TryGetOrderById(orderId) ?? throw new InvalidOperationException("Order " + orderId + " not found");

        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (orders)
            {
                return orders.FirstOrDefault(o => o.Id == orderId);
            }
        }

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            foreach (var change in ((EditSession)editSession).Changes)
            {
                change();
            }
        }

        /// <summary>
        /// Any pin is accepted here and becomes the user's name, whereas the terminal checks the
        /// pin against its users.
        /// </summary>
        public ICredentials AuthenticateByPin(string pin) => new User(pin);

        /// <summary>
        /// Takes each unprocessed payment item through its payment system silently, then closes the
        /// order.
        /// </summary>
        public void PayOrder(ICredentials credentials, IOrder order, object paymentData)
        {
            var o = (Order)order;
            foreach (var item in o.Unprocessed())
            {
                var processor = ProcessorOf(item.Type);
                if (processor != null)
                {
                    if (!processor.CanPaySilently(item.Sum, o.Id, item.Type.Id, null))
                    {
                        throw new PaymentActionFailedException(item.Type.Name + " can't pay order " + o.Number + " silently");
                    }
                    processor.PaySilently(item.Sum, o, item, Guid.NewGuid(), null, Cashier, ReceiptPrinter, null);
                }
                item.IsProcessed = true;
            }
            CloseOrder(o);
        }

        public void ProcessPrepay(ICredentials credentials, IOrder order, IPaymentItem paymentItem, object paymentData, object viewManager)
        {
            ((PaymentItem)paymentItem).IsProcessed = true;
            Out.WriteLine($"Order {order.Number}: prepayment {paymentItem.Type.Name} {paymentItem.Sum} processed");
        }

        public bool Print(IReceiptPrinter printer, XElement document, bool wait)
        {
            printer.Print(new ReceiptSlip { Doc = document });
            return true;
        }

        public IReceiptPrinter GetReportPrinter() => ReportPrinter;

        public void AddWarningMessage(string message, string title, TimeSpan? duration = null) => Out.WriteLine($"[warning] {title}: {message}");

        public void AddNotificationMessage(string message, string title, TimeSpan? duration = null) => Out.WriteLine($"[notification] {title}: {message}");

        public bool IsAllCafeSessionsOpen() => CafeSessionOpen;

        public IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool canProcessReturnWithoutOrder) => Register(PaymentProcessors, processor);

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor) => Register(ChequeTaskProcessors, processor);

        public IDisposable RegisterExternalOperation(string serviceName, string operationName, Func<ValueTuple<dynamic>, object> handler)
        {
            var key = serviceName + "/" + operationName;
            ExternalOperations.Add(key, handler);
            return Disposable.Create(() => ExternalOperations.Remove(key));
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> action) =>
            Register(MenuButtons, new KeyValuePair<string, Action<(IViewManager, IReceiptPrinter)>>(caption, action));

        private static IDisposable Register<T>(List<T> list, T item)
        {
            list.Add(item);
            return Disposable.Create(() => list.Remove(item));
        }

        private IPaymentProcessor ProcessorOf(IPaymentType type) =>
            PaymentProcessors.FirstOrDefault(p => p.PaymentSystemKey == ((PaymentType)type).PaymentSystemKey);

        // The cashier's side: what the terminal does when the cashier works.

        /// <summary>
        /// Creates the plugin as the terminal does. The object is made before its constructor runs,
        /// so that a constructor stopped by a step that can't run here (WPF under Mono) still leaves
        /// what it registered and a plugin to stop; the stop is reported, not hidden.
        /// </summary>
        public IFrontPlugin LoadPlugin(Type pluginType)
        {
            var plugin = (IFrontPlugin)FormatterServices.GetUninitializedObject(pluginType);
            try
            {
                pluginType.GetConstructor(Type.EmptyTypes).Invoke(plugin, null);
            }
            catch (TargetInvocationException e)
            {
                Out.WriteLine($"Plugin constructor stopped: {e.InnerException.GetType().Name}: {e.InnerException.Message} Going on with what it registered.");
            }
            return plugin;
        }

        public void UnloadPlugin(IFrontPlugin plugin)
        {
            try
            {
                plugin.Dispose();
            }
            catch (Exception e)
            {
                Out.WriteLine($"Plugin Dispose stopped: {e.GetType().Name}: {e.Message}");
            }
        }

        public string Registrations() =>
            $"payment systems: {string.Join(", ", PaymentProcessors.Select(p => p.PaymentSystemKey))}; " +
            $"cheque task processors: {ChequeTaskProcessors.Count}; external operations: {string.Join(", ", ExternalOperations.Keys)}; " +
            $"menu: {string.Join(", ", MenuButtons.Select(b => b.Key))}; notification handlers: " +
            (Notifications.BillChequePrinting.Count + Notifications.CashChequePrinting.Count
            + new[] { Notifications.CafeSessionOpening.HasObservers, Notifications.ScreenChanged.HasObservers, Notifications.OrderChanged.HasObservers,
                Notifications.BeforeDoCheque.HasObservers, Notifications.OrderBillCancelled.HasObservers, Notifications.BeforeOrderBill.HasObservers }.Count(x => x));

        public IReadOnlyList<Order> Orders
        {
            get
            {
                lock (orders)
                {
                    return orders.ToList();
                }
            }
        }

        public Order CreateOrder(decimal sum, bool delivery)
        {
            var order = delivery ? new DeliveryOrder() : new Order();
            order.ResultSum = sum;
            lock (orders)
            {
                order.Number = orders.Count + 1;
                orders.Add(order);
            }
            Out.WriteLine($"Order {order.Number}: {sum}{(delivery ? ", delivery" : "")}");
            return order;
        }

        public void Bill(Order order)
        {
            Notifications.BeforeOrderBill.OnNext((order, Cashier, this, ViewManager));
            order.Status = OrderStatus.Bill;
            var task = new BillTask { OrderId = order.Id };
            foreach (var processor in ChequeTaskProcessors.ToList())
            {
                processor.BeforeDoCheckAction(task, null, new CashRegisterChequeExtensions(), ViewManager);
            }
            PrintCheque("Bill", order, Notifications.BillChequePrinting.Raise(order.Id).Select(c => c.AfterFooter));
            foreach (var processor in ChequeTaskProcessors.ToList())
            {
                processor.AfterDoCheckAction(task, new PostResult(), null, ViewManager);
            }
        }

        public void CancelBill(Order order)
        {
            order.Status = OrderStatus.New;
            Out.WriteLine($"Order {order.Number}: bill cancelled");
            Notifications.OrderBillCancelled.OnNext((order, Cashier));
        }

        public PaymentItem AddPayment(Order order, PaymentType type, decimal? sum)
        {
            var processor = ProcessorOf(type);
            processor?.CollectData(order.Id, type.Id, Cashier, ReceiptPrinter, ViewManager, null);
            var item = new PaymentItem(type, sum ?? order.ResultSum - order.Payments.Sum(p => p.Sum));
            order.Change(items => items.Add(item));
            Out.WriteLine($"Order {order.Number}: payment {type.Name} {item.Sum} added");
            processor?.OnPaymentAdded(order, item, Cashier, this, ReceiptPrinter, ViewManager, null);
            return item;
        }

        /// <summary>
        /// Pays each unprocessed item through its payment system with the cashier at the terminal,
        /// then closes the order.
        /// </summary>
        public void Close(Order order)
        {
            Notifications.BeforeDoCheque.OnNext((order, this, ViewManager));
            foreach (var item in order.Unprocessed())
            {
                ProcessorOf(item.Type)?.Pay(item.Sum, order, item, Guid.NewGuid(), null, Cashier, this, ReceiptPrinter, ViewManager, null);
                item.IsProcessed = true;
            }
            CloseOrder(order);
        }

        private void CloseOrder(Order order)
        {
            PrintCheque("Cash cheque", order, Notifications.CashChequePrinting.Raise(order.Id).Select(c => c.AfterCheque));
            order.Status = OrderStatus.Closed;
            Out.WriteLine($"Order {order.Number}: closed");
            Notifications.OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(EntityEventType.Updated, order));
        }

        public void Delete(Order order)
        {
            order.Status = OrderStatus.Deleted;
            Out.WriteLine($"Order {order.Number}: deleted");
            Notifications.OrderChanged.OnNext(new EntityChangedEventArgs<IOrder>(EntityEventType.Updated, order));
        }

        /// <summary>
        /// Returns the processed payments of a closed order: a cheque task of a past order, then
        /// each item's refund through its payment system.
        /// </summary>
        public void Return(Order order)
        {
            foreach (var processor in ChequeTaskProcessors.ToList())
            {
                processor.BeforeDoCheckAction(new ChequeTask(), null, new CashRegisterChequeExtensions { PastOrderId = order.Id }, ViewManager);
            }
            foreach (var item in order.Payments.Cast<PaymentItem>().Where(p => p.IsProcessed))
            {
                ProcessorOf(item.Type)?.ReturnPayment(item.Sum, order.Id, item.Type.Id, Guid.NewGuid(), null, Cashier, ReceiptPrinter, ViewManager, null);
                Out.WriteLine($"Order {order.Number}: payment {item.Type.Name} {item.Sum} returned");
            }
        }

        public void OpenCafeSession()
        {
            CafeSessionOpen = true;
            Out.WriteLine("Cafe session opened");
            Notifications.CafeSessionOpening.OnNext(Cashier);
        }

        public void ChangeScreen(bool payScreen) => Notifications.ScreenChanged.OnNext(payScreen ? new OrderPayScreen() : new Screen());

        public void PressMenuButton(int index) => MenuButtons[index].Value((ViewManager, ReceiptPrinter));

        public object RunOperation(string operationName, object input) =>
            ExternalOperations["SbpPluginOperations/" + operationName](ValueTuple.Create<dynamic>(input));

        private void PrintCheque(string title, Order order, IEnumerable<XElement> additions)
        {
            var doc = new XElement("doc", new XElement("center", $"{title} #{order.Number}"), new XElement("pair", $"Total: {order.ResultSum}"));
            foreach (var item in order.Payments)
            {
                doc.Add(new XElement("pair", $"{item.Type.Name}: {item.Sum}"));
            }
            doc.Add(additions.Where(a => a != null));
            Print(ReceiptPrinter, doc, false);
        }
    }

    public class Order : IOrder
    {
        private readonly List<PaymentItem> items = new List<PaymentItem>();

        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public decimal ResultSum { get; set; }
        public decimal ProcessedPaymentsSum => Payments.Cast<PaymentItem>().Where(p => p.IsProcessed).Sum(p => p.Sum);

        public IReadOnlyList<IPaymentItem> Payments
        {
            get
            {
                lock (items)
                {
                    return items.ToList();
                }
            }
        }

        public void Change(Action<List<PaymentItem>> change)
        {
            lock (items)
            {
                change(items);
            }
        }

        public List<PaymentItem> Unprocessed() => Payments.Cast<PaymentItem>().Where(p => !p.IsProcessed).ToList();
    }

    public class DeliveryOrder : Order, IDeliveryOrder
    {
    }

    public class PaymentItem : IPaymentItem
    {
        public PaymentItem(IPaymentType type, decimal sum)
        {
            Type = type;
            Sum = sum;
        }

        public IPaymentType Type { get; }
        public decimal Sum { get; set; }
        public bool IsProcessed { get; set; }
    }

    public class PaymentType : IPaymentType
    {
        public PaymentType(string name, string paymentSystemKey)
        {
            Name = name;
            PaymentSystemKey = paymentSystemKey;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
        public string PaymentSystemKey { get; }
    }

    public class User : IUser, ICredentials
    {
        public User(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class Screen : IScreen
    {
    }

    public class OrderPayScreen : IOrderPayScreen
    {
    }

    public class EditSession : IEditSession
    {
        public List<Action> Changes { get; } = new List<Action>();

        public void AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order) =>
            Changes.Add(() => ((Order)order).Change(items => items.Add(new PaymentItem(paymentType, sum))));

        public void AddExternalPaymentItem(decimal sum, bool isProcessed, object additionalData, object silentData, IPaymentType paymentType, IOrder order) =>
            Changes.Add(() => ((Order)order).Change(items => items.Add(new PaymentItem(paymentType, sum) { IsProcessed = isProcessed })));

        public void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order) =>
            Changes.Add(() => ((PaymentItem)paymentItem).Sum = sum);

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order) =>
            Changes.Add(() => ((Order)order).Change(items => items.Remove((PaymentItem)paymentItem)));
    }

    public class Printer : IReceiptPrinter
    {
        private readonly string name;
        private readonly TextWriter output;

        public Printer(string name, TextWriter output)
        {
            this.name = name;
            this.output = output;
        }

        public void Print(ReceiptSlip slip) => output.WriteLine($"[{name}]{Environment.NewLine}{slip.Doc}");
    }

    public class Log : ILog
    {
        private readonly TextWriter output;

        public Log(TextWriter output)
        {
            this.output = output;
        }

        public void Info(string message) => output.WriteLine("[log] " + message);

        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));

        public void Error(string message) => output.WriteLine("[log error] " + message);
    }

    /// <summary>
    /// Shows each dialog as text and reads the cashier's answer from the next input line; an empty
    /// line dismisses the dialog.
    /// </summary>
    public class ViewManager : IViewManager
    {
        private readonly TextReader input;
        private readonly TextWriter output;

        public ViewManager(TextReader input, TextWriter output)
        {
            this.input = input;
            this.output = output;
        }

        public int ShowChooserPopup(string title, IList<string> items, int selectedIndex, ButtonWidth buttonWidth)
        {
            output.WriteLine("[chooser] " + title);
            for (var i = 0; i < items.Count; i++)
            {
                output.WriteLine($"  {i}: {items[i]}");
            }
            return int.TryParse(Answer(), out var index) && index >= 0 && index < items.Count ? index : -1;
        }

        public InputDialogResult ShowInputDialog(string title, InputDialogTypes types, string initialText = null)
        {
            output.WriteLine("[input] " + title);
            return int.TryParse(Answer(), out var number) ? new NumberInputDialogResult { Number = number } : null;
        }

        public string ShowKeyboard(string title, string initialText, bool multiline, int maxLength, bool capitalize, bool password)
        {
            output.WriteLine("[keyboard] " + title);
            var answer = Answer();
            return answer == "" ? null : answer;
        }

        public void ShowErrorPopup(string message) => output.WriteLine("[error] " + message);

        private string Answer()
        {
            output.Write("> ");
            return input.ReadLine() ?? "";
        }
    }
}
