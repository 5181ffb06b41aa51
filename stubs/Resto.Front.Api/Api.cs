// Stand-in for the POS front terminal's plugin API (Resto.Front.Api): only the types and members
// that the plugin in src/ uses, written from its callers. Terminal.cs beside it is the in-memory
// terminal behind these interfaces.
namespace Resto.Front.Api
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Linq;
    using Data.Cheques;
    using Data.Orders;
    using Data.Organization;
    using Data.Payments;
    using Data.Security;
    using Devices;
    using Editors;
    using UI;

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Error(string message);
    }

    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static NotificationService Notifications { get; set; }
    }

    public interface IReceiptPrinter
    {
        void Print(ReceiptSlip slip);
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
    }

    public interface IOperationService
    {
        IEnumerable<IPaymentType> GetActivePaymentTypes(IPaymentProcessor processor);
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession editSession);
        ICredentials AuthenticateByPin(string pin);
        void PayOrder(ICredentials credentials, IOrder order, object paymentData);
        void ProcessPrepay(ICredentials credentials, IOrder order, IPaymentItem paymentItem, object paymentData, object viewManager);
        bool Print(IReceiptPrinter printer, XElement document, bool wait);
        IReceiptPrinter GetReportPrinter();
        void AddWarningMessage(string message, string title, TimeSpan? duration = null);
        void AddNotificationMessage(string message, string title, TimeSpan? duration = null);
        bool IsAllCafeSessionsOpen();
        IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool canProcessReturnWithoutOrder);
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);
        // The input is what the caller sends: an order id or a JSON text, as the operation reads it.
        IDisposable RegisterExternalOperation(string serviceName, string operationName, Func<ValueTuple<dynamic>, object> handler);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> action);
    }

    /// <summary>
    /// A notification whose handlers return additions to the cheque being printed.
    /// </summary>
    public class ChequePrintingNotification<TCheque> where TCheque : class
    {
        private readonly List<Func<Guid, TCheque>> handlers = new List<Func<Guid, TCheque>>();

        public int Count => handlers.Count;

        public IDisposable Subscribe(Func<Guid, TCheque> handler)
        {
            handlers.Add(handler);
            return System.Reactive.Disposables.Disposable.Create(() => handlers.Remove(handler));
        }

        public List<TCheque> Raise(Guid orderId)
        {
            var additions = new List<TCheque>();
            foreach (var handler in handlers.ToArray())
            {
                var cheque = handler(orderId);
                if (cheque != null)
                {
                    additions.Add(cheque);
                }
            }
            return additions;
        }
    }
}

namespace Resto.Front.Api.Attributes
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class PluginLicenseModuleIdAttribute : System.Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    public class UsedImplicitlyAttribute : System.Attribute
    {
    }
}

namespace Resto.Front.Api.Exceptions
{
    using System;

    public class PaymentActionCancelledException : Exception
    {
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message)
        {
        }
    }

    public class EntityModifiedException : Exception
    {
    }

    public class EntityAlreadyInUseException : Exception
    {
    }
}

namespace Resto.Front.Api.Editors
{
    using Data.Orders;
    using Data.Payments;

    public interface IEditSession
    {
        void AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order);
        void AddExternalPaymentItem(decimal sum, bool isProcessed, object additionalData, object silentData, IPaymentType paymentType, IOrder order);
        void ChangePaymentItemSum(decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
    }
}

namespace Resto.Front.Api.Devices
{
    using Data.Device;
    using Data.Device.Results;
    using Data.Device.Tasks;
    using UI;

    public interface IChequeTaskProcessor
    {
        BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager);
        void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager);
    }
}

namespace Resto.Front.Api.UI
{
    using System.Collections.Generic;
    using Data.View;

    public interface IViewManager
    {
        /// <summary>The chosen index, or -1 when the chooser is dismissed.</summary>
        int ShowChooserPopup(string title, IList<string> items, int selectedIndex, ButtonWidth buttonWidth);
        /// <summary>Null when the dialog is dismissed.</summary>
        InputDialogResult ShowInputDialog(string title, InputDialogTypes types, string initialText = null);
        string ShowKeyboard(string title, string initialText, bool multiline, int maxLength, bool capitalize, bool password);
        void ShowErrorPopup(string message);
    }
}

namespace Resto.Front.Api.Extensions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Data.Orders;
    using Data.Security;
    using Data.View;
    using UI;

    public static class ViewManagerExtensions
    {
        /// <summary>The chosen index, or -1 when the chooser is dismissed.</summary>
        public static int ShowChooserPopup<T>(this IViewManager viewManager, string title, IList<T> items, Func<T, string> textOf, int selectedIndex, ButtonWidth buttonWidth) =>
            viewManager.ShowChooserPopup(title, items.Select(textOf).ToList(), selectedIndex, buttonWidth);
    }

    public static class OperationServiceExtensions
    {
        public static void ChangePaymentItemSum(this IOperationService operations, decimal sum, decimal minSum, decimal maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            var editSession = operations.CreateEditSession();
            editSession.ChangePaymentItemSum(sum, minSum, maxSum, paymentItem, order);
            operations.SubmitChanges(credentials, editSession);
        }
    }
}
