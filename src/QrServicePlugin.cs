/*
 * Connects the restaurant front-end host to a QR payment service. When a bill or cash cheque
 * prints, it works out the amount still owed, asks SBP for a QR, stores the response per order in
 * Storage, and then prints it, shows it on screen or both. A timer polls SBP for each stored
 * non-fastfood entry that is still NEW. Once an entry is paid, the timer writes the plugin's
 * payment item into the order and pays or prepays the order through the host. Optional cash links
 * let a numbered link replace the printed QR; the chosen number lives in the shared static
 * CashLinkNumber from the bill step until the order is settled. The fz_54 setting moves QR
 * creation from bill printing to cash-cheque printing, and external operations let other plugins
 * fetch or cancel a QR.
 */
namespace Resto.Front.Api.QrServicePlugin
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Xml.Linq;
    using Data.Cheques;
    using Data.Common;
    using Data.Orders;
    using Data.Payments;
    using Data.Screens;
    using Data.View;
    using Newtonsoft.Json;
    using System.Threading;
    using System.Net;
    using System.Windows.Threading;

    using Properties;

    using UI;
    using Attributes;
    using Data.Security;
    using Exceptions;
    using Resto.Front.Api.Extensions;

    using System.Diagnostics;

    [PluginLicenseModuleId(21016318)]
    public class QrServicePlugin : IFrontPlugin, IDisposable, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IOrder>>, IObserver<(IOrder order, IUser user)>
    {
        /// <summary>
        /// Cash link number chosen for the order being billed, shared by all orders. The bill hooks
        /// and the menu default set it, BillCheque reads it, and CheckOrderAndReturn resets it to
        /// null after deactivating the link. When cash links are on, a null or 0 value makes
        /// BillCheque request no QR.
        /// </summary>
        public static int? CashLinkNumber = null;

        /// <summary>
        /// Every handle returned by the host is pushed here, including notifications,
        /// registrations, menu buttons and the timer. Dispose pops them, so they are released in
        /// reverse order of registration.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;

        /// <summary>
        /// Drives state_callback. Each pass moves the next tick an hour away at its start and back
        /// to the configured interval at its end, so ticks do not fire while a pass is running.
        /// </summary>
        private System.Threading.Timer timer;

        /// <summary>
        /// Read from settings once, when the class is first used. A later change to the setting is
        /// not seen here until the process restarts.
        /// </summary>
        public static bool use_fz54 = Settings.Default.fz_54;

        /// <summary>
        /// Per-order QR entries holding the response, sum, status and flags, persisted to
        /// data.json. The store is emptied whenever a cafe session opens.
        /// </summary>
        public static ListStorage<SbpData> Storage
        {
            get;
            set;
        }

        /// <summary>
        /// Numbered cash links entered through GenerateCashLinks and persisted to cashlinks.json.
        /// BeforeOrderBill offers them by number.
        /// </summary>
        public static Storage<List<CashLink>> CashLinksStorage
        {
            get;
            set;
        }

        /// <summary>
        /// Asked of the host on every read, so it reflects the payment types currently active for
        /// paymentProcessor. It returns the first such type, or null when the host returns null or
        /// the sequence is empty. Several methods match payment items against its Id or Name.
        /// </summary>
        public static IPaymentType PaymentType
        {
            get
            {
                var types = PluginContext.Operations.GetActivePaymentTypes(paymentProcessor);
                if (types == null)
                {
                    return null;
                }
                return types.FirstOrDefault();
            }
        }

        private static List<Guid> stornedOrders = new List<Guid>();

        /// <summary>
        /// Set in the constructor and registered there as the payment system; PaymentType looks up
        /// its types by this instance.
        /// </summary>
        private static QrServicePaymentProcessor paymentProcessor;

        /// <summary>
        /// True only when InitializeUiDispatcher created the WPF Application itself rather than
        /// finding the host's.
        /// </summary>
        private static bool ownsUiDispatcher;

        /// <summary>
        /// Unsubscribes and unregisters everything, the timer included, before asking the
        /// dispatcher to stop. As a result, no new notification or timer tick starts after the
        /// shutdown request.
        /// </summary>
        public void Dispose()
        {
            while (this.subscriptions.Count > 0)
            {
                this.subscriptions.Pop().Dispose();
            }
            ShutdownUiDispatcher();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QrServicePlugin"/> class.
        /// </summary>
        public QrServicePlugin()
        {
            PluginContext.Log.Info("UseFZ54: " + use_fz54);

            // Both stores are created before any subscription below, because the handlers and the
            // timer read them as soon as they are registered.
            Storage = new ListStorage<SbpData>("data.json");
            CashLinksStorage = new Storage<List<CashLink>>("cashlinks.json");
            this.subscriptions = new Stack<IDisposable>();

            PluginContext.Log.Info("QrServicePlugin started...");

            // With fz_54 off, printing the bill creates the QR. With fz_54 on, BillCheque gets
            // generateQr false, which makes no QR and returns no footer, so the QR comes from
            // CashCheque instead.
            this.subscriptions.Push(PluginContext.Notifications.BillChequePrinting.Subscribe(id => this.BillCheque(id, !use_fz54)));
            // A new cafe session starts with no stored QR entries, so entries from earlier
            // sessions are neither polled nor reused.
            this.subscriptions.Push(PluginContext.Notifications.CafeSessionOpening.Subscribe(x =>
            {
                Storage.RemoveAllData();
                Storage.Save();
            }));
            // In fz_54 mode, CashCheque adds the QR after the cash cheque. Otherwise it cleans up
            // the order's QR and cash link.
            this.subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe(this.CashCheque));
            this.subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));
            // Order change events matter only in fz_54 mode. There, OnNext runs
            // CheckOrderAndReturn once an order is closed or deleted; without fz_54, that cleanup
            // runs from CashCheque instead.
            if (use_fz54)
            {
                this.subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));
            }
            this.subscriptions.Push(PluginContext.Notifications.BeforeDoCheque.Subscribe(this.BeforeDoCheque));
            // The plugin observes bill cancellation itself. Events land in OnNext((IOrder,
            // IUser)), which cancels the order's QR.
            this.subscriptions.Push(PluginContext.Notifications.OrderBillCancelled.Subscribe(this));

            this.subscriptions.Push(PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor()));

            // Entries left WAITING from an earlier run are put back to NEW so that the timer polls
            // them again.
            var waitingOrders = Storage.GetAllData().Where(a => a.status == OrderStatusEnum.WAITING && !a.fastfood);

            foreach (var waitingOrder in waitingOrders)
            {
                waitingOrder.status = OrderStatusEnum.NEW;
            }

            // A due time of zero makes the first status check run at once. After that, each pass
            // reschedules itself. The timer is started once the field holds it.
            this.timer = new System.Threading.Timer(this.state_callback);
            this.timer.Change(TimeSpan.Zero, Settings.Default.interval);
            this.subscriptions.Push(this.timer);


            // Lets another plugin get the QR link for the order id in ctx.Item1 without creating a
            // QR. It polls Storage before and after each 100 ms sleep and returns the link once an
            // entry exists with status NEW. For example, an entry stored 250 ms in is found after
            // the sleep in the third loop. An entry that stays missing or has another status makes
            // it throw NOT FOUND after about 3 seconds.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation("SbpPluginOperations", "GetSbpPaymentUrl", (ctx) =>
            {
                PluginContext.Log.Info("GetSbpPaymentUrl");

                Stopwatch stopwatch = new Stopwatch();

                stopwatch.Start();
                while (true)
                {
                    SbpData result = Storage.GetData(ctx.Item1);

                    if (result != null && result.status == OrderStatusEnum.NEW)
                    {
                        return result.response?.qr;
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                    SbpData result2 = Storage.GetData(ctx.Item1);
                    if (result2 != null && result2.status == OrderStatusEnum.NEW)
                    {
                        PluginContext.Log.Info("GetSbpPaymentUrl: " + result2?.response.qr);
                        return result2.response?.qr;
                    }
                    if (stopwatch.Elapsed >= TimeSpan.FromSeconds(3))
                    {
                        PluginContext.Log.Info("GetSbpPaymentUrl exception");
                        throw new Exception("NOT FOUND");
                    }
                }                
            }));

            // Only raises the static cancel flag on QrServicePaymentProcessor and returns an empty
            // string; what the flag stops is decided in that class.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation("SbpPluginOperations", "CancelSBPPayment", (ctx) =>
            {
                PluginContext.Log.Info("CancelSBPPayment");
                QrServicePaymentProcessor.cancel = true;
                return "";
            }));

            // Unlike GetSbpPaymentUrl, this builds the QR at once through BillCheque with
            // generateQr true, which first cancels an unpaid stored QR.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation("SbpPluginOperations", "SmartGetSbpPaymentUrl", (context) =>
            {
                PluginContext.Log.Info("SmartGetSbpPaymentUrl");
                // A new QR is requested unless a paid one is stored. The returned link is whatever
                // is stored for the order afterwards.
                BillCheque(context.Item1, true);
                SbpData result = Storage.GetData(context.Item1);

                if (result != null)
                {
                    // A paid entry is left untouched by BillCheque, so its link is also returned
                    // here. With nothing stored, the call throws NOT FOUND instead.
                    return result.response.qr;
                }
                
                throw new Exception("NOT FOUND");
            }));

            // Here ctx.Item1 is JSON for a QrRequest, not an order id. The plugin's payment item
            // is set to request.sum first, so GetSum inside BillCheque returns exactly that
            // amount. For a sum of 500, the item becomes 500 and the QR is for 500, whatever the
            // order total is. The entry is then flagged as a prepayment, which sends
            // state_callback down the ProcessPrepay path once it is paid.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation("SbpPluginOperations", "GetSbpPrepaymentPaymentUrl", (ctx) =>
            {
                PluginContext.Log.Info("GetSbpPrepaymentPaymentUrl " + ctx.Item1);
                QrRequest request = JsonConvert.DeserializeObject<QrRequest>(ctx.Item1);
                SetType(PaymentType, request.orderId, request.sum, request.sum, request.sum, PluginContext.Operations, false);
                BillCheque(request.orderId, true);
                SbpData result = Storage.GetData(request.orderId);
                if (result != null)
                {
                    result.prepayment = true;
                    Storage.Save();
                    return result.response?.qr;
                }
                throw new Exception("NOT FOUND");
            }));

            // This is process-wide: every later ServicePointManager-based HTTPS connection in the
            // host process is limited to TLS 1.2, not only this plugin's connections.
            ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            paymentProcessor = new QrServicePaymentProcessor();
            this.subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentProcessor, false));

            Helper.Hide();
            SBP.StartSocket();

            // The cash-link menu buttons and the bill hook exist only if use_cash_links is on when
            // the plugin is constructed.
            if(Settings.Default.use_cash_links)
            {
                // Replaces the whole cash-link list; see GenerateCashLinks.
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("QrService: Ввести кассовые ссылки", GenerateCashLinks));
                // A negative default means none is set. When one is set, the chooser offers a new
                // number (0) or a reset (1), and closing it (-1) leaves the setting alone. If the
                // number dialog gives no number, the old value is kept. A reset stores -1, so the
                // bill hook then asks for a number on every bill.
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("QrService: Кассовая ссылка по умолчанию", x =>
                {
                    int num = Settings.Default.default_cash_link;

                    if (Settings.Default.default_cash_link >= 0)
                    {
                        var answer = x.Item1.ShowChooserPopup("Текущая ссылка: " + Settings.Default.default_cash_link + "\nВыберите действие", new List<string>
                        {
                            "Ввести новый номер",
                            "Сбросить"
                        }, -1, ButtonWidth.Three);
                        if (answer == -1)
                        {
                            return;
                        }
                        if (answer == 0)
                        {
                            num = (x.Item1.ShowInputDialog("Введите номер кассовой ссылки", InputDialogTypes.Number, null) as NumberInputDialogResult)?.Number ?? Settings.Default.default_cash_link;
                        }

                        if (answer == 1)
                        {
                            num = -1;
                        }
                    }
                    else
                    {
                        num = (x.Item1.ShowInputDialog("Введите номер кассовой ссылки", InputDialogTypes.Number, null) as NumberInputDialogResult)?.Number ?? Settings.Default.default_cash_link;
                    }

                    // The value is saved even when unchanged, for example after a cancelled input
                    // dialog.
                    Settings.Default.default_cash_link = num;
                    Settings.Default.Save();
                }));
                // Runs before each bill, where x.Item4 is the view manager. Without a view manager
                // no number is chosen, and CashLinkNumber keeps its previous value. Any default of
                // 0 or more is used as is; a default of 0 then makes BillCheque request no QR,
                // just as null does.
                subscriptions.Push(PluginContext.Notifications.BeforeOrderBill.Subscribe(x =>
                {
                    try
                    {
                        PluginContext.Log.Info("SubscribeOnBeforeOrderBill, default: " + Settings.Default.default_cash_link);
                        if (Settings.Default.use_cash_links && x.Item4 != null)
                        {
                            if (Settings.Default.default_cash_link >= 0)
                            {
                                CashLinkNumber = Settings.Default.default_cash_link;
                            }
                            else
                            {
                                var answer = x.Item4.ShowInputDialog("Введите номер кассовой ссылки", InputDialogTypes.Number,
                                    null);
                                // A cancelled dialog yields null, so no QR is made for this bill.
                                CashLinkNumber = (answer as NumberInputDialogResult)?.Number;
                            }
                        }
                        PluginContext.Log.Info("Number: " + CashLinkNumber);


                    }
                    catch (Exception exception)
                    {
                        // Errors are only logged, so billing goes on whatever happened in this
                        // hook.
                        PluginContext.Log.Error(exception.ToString());
                    }
                }));
            }

            InitializeUiDispatcher();
        }

        /// <summary>
        /// Cancels the order's QR with the service when its bill is cancelled. Failures are logged
        /// and not passed back to the host.
        /// </summary>
        private void OrderBillCancelled((IOrder order, IUser user) ctx)
        {
            try
            {
                PluginContext.Log.Info("OrderBillCancelled " + ctx.order.Id);
                SBP.CancelAndReturn(ctx.order.Id);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Chooses the cash link for an order when BeforeDoCheque finds none chosen. Without fz_54,
        /// a positive default is taken without asking. With fz_54, the chooser appears only if the
        /// order already has a payment of the plugin's type. The chosen index maps back into the
        /// same list: for links 1, 2 and 3, picking the third button gives 3, and closing the
        /// chooser gives null.
        /// </summary>
        private void BeforeOrderBill((IOrder order, IUser user, IOperationService operations, IViewManager manager) ctx)
        {
            try
            {
                PluginContext.Log.Info($"BeforeOrderBill. UseCashLinks: {Settings.Default.use_cash_links}. Default CashLink number: {Settings.Default.default_cash_link}");
                if (!PluginContext.Operations.IsAllCafeSessionsOpen())
                {
                    PluginContext.Log.Info("CafeSession is closed");
                    return;
                }
                if (!Settings.Default.use_cash_links)
                    return;
                // A default of 0 does not count here, unlike in the bill hook in the constructor,
                // so 0 falls through to the chooser.
                if (!use_fz54 && Settings.Default.default_cash_link > 0)
                {
                    CashLinkNumber = Settings.Default.default_cash_link;
                    return;
                }
                // Without a view manager no dialog can be shown, so CashLinkNumber stays null.
                if (ctx.manager == null)
                    return;

                if (use_fz54)
                {
                    var type = PaymentType;
                    if (type == null || !ctx.order.Payments.Any(c => c.Type?.Name == type.Name))
                        return;

                }
                var answer = ctx.manager.ShowChooserPopup("Выберите ссылку", CashLinksStorage.GetData().Select(a => a.number).ToList(), x => x.ToString(), -1, ButtonWidth.Three);
                CashLinkNumber = answer != -1 ? CashLinksStorage.GetData()[answer].number : (int?)null;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
            finally
            {
                // Logged on every path, including early returns and errors.
                PluginContext.Log.Info("Selected CashLink number: " + CashLinkNumber);
            }
        }

        /// <summary>
        /// Runs before any cheque is made. A chooser is considered only when cash links are on, no
        /// number is chosen yet and the order is not closed. Without fz_54, an order already in
        /// Bill status is skipped. The user slot is passed as null, and BeforeOrderBill does not
        /// read it.
        /// </summary>
        private void BeforeDoCheque((IOrder order, IOperationService operations, IViewManager manager) ctx)
        {
            try
            {
                PluginContext.Log.Info("BeforeDoCheque " + ctx.order.Id + " status: " + ctx.order.Status);
                if (Settings.Default.use_cash_links && CashLinkNumber == null && ctx.order.Status != OrderStatus.Closed)
                {
                    if(use_fz54 || ctx.order.Status != OrderStatus.Bill)
                    {
                        BeforeOrderBill((ctx.order, null, ctx.operations, ctx.manager));
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Cancelling the count dialog keeps the existing links, while any entered count clears
        /// them first. Links are numbered 1 to N in entry order, each with the cashQrId typed on
        /// the keyboard: a count of 3 gives links 1, 2 and 3, and a count of 0 or less saves an
        /// empty list. Nothing is saved until every link has been entered.
        /// </summary>
        public void GenerateCashLinks((IViewManager man, IReceiptPrinter printer) tuple)
        {
            var answer = tuple.man.ShowInputDialog("Введите количество кассовых ссылок", InputDialogTypes.Number, null);
            if (!(answer is NumberInputDialogResult num))
                return;
            CashLinksStorage.RemoveAllData();
            for (var i = 1; i <= num.Number; i++)
            {
                var link = new CashLink();
                link.cashQrId = tuple.man.ShowKeyboard("Введите cashQrId для ссылки №" + i, "", true, int.MaxValue, false, false);
                link.number = i;
                CashLinksStorage.GetData().Add(link);
            }
            CashLinksStorage.Save();
        }

        /// <summary>
        /// One polling pass over the stored non-fastfood entries in status NEW. An order that is
        /// gone, closed or deleted gets its entry set to CANCELED and its QR cancelled with the
        /// service. Otherwise the service state decides: PAID writes the payment into the order and
        /// pays or prepays it, and any failure there sets the entry back to NEW for the next pass.
        /// </summary>
        private void state_callback(object s)
        {
            try
            {
                // Pushes the next tick an hour away while this pass runs, so passes do not overlap
                // unless one takes longer than that. The finally block below restores the
                // interval.
                this.timer.Change(TimeSpan.FromHours(1), TimeSpan.FromHours(1));

                // ToList takes a snapshot, so status changes made during the loop do not change
                // which entries this pass visits.
                var waiting = Storage.GetAllData().Where(a => a.status == OrderStatusEnum.NEW && !a.fastfood).ToList();

                foreach (var data in waiting)
                {
                    // An unknown id gives null, which is handled like a closed order.
                    var order = PluginContext.Operations.TryGetOrderById(data.orderId);
                    if (order == null || order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
                    {
                        PluginContext.Log.Info("Order was closed or deleted!");
                        data.status = OrderStatusEnum.CANCELED;
                        SBP.CancelAndReturn(data.orderId);
                        continue;
                    }

                    PluginContext.Log.InfoFormat("Order {0} state is {1}", order.Id, order.Status);
                    try
                    {
                        // Any exception from the service lands in the catch below and keeps the
                        // entry NEW.
                        QrStateResponse state = SBP.GetState(data.response, false); 

                        if (state != null)
                        {
                            // A cancelled state ends the whole pass, and the remaining entries
                            // wait for the next tick. The finally blocks still save and
                            // reschedule.
                            if(state.state == OrderStatusEnum.CANCELED)
                            {
                                data.status = OrderStatusEnum.CANCELED;
                                data.state = state;
                                Storage.Save();
                                return;
                            }
                            else if (state.state == OrderStatusEnum.PAID)
                            {
                                try
                                {
                                    // Prepayment entries are the ones flagged by
                                    // GetSbpPrepaymentPaymentUrl.
                                    if (data.prepayment)
                                    {

                                        // SetType changes an existing item instead of adding one.
                                        // This first call with 0 deletes the plugin's regular
                                        // item, so the second call finds none and adds an external
                                        // prepayment item of data.sum. For example, an item of 500
                                        // is removed and a 500 prepayment is added.
                                        SetType(PaymentType, data.orderId, 0, 0, 0, PluginContext.Operations);
                                        
                                        SetType(PaymentType, data.orderId, data.sum, data.sum, data.sum, PluginContext.Operations, true);

                                        // The entry is saved as PAID before the host calls. If
                                        // ProcessPrepay then throws, the catch resets it to NEW
                                        // and the finally saves that.
                                        data.status = OrderStatusEnum.PAID;
                                        data.state = state;
                                        Storage.Save();

                                        PluginContext.Log.Info("Process prepay");

                                        var identifiedUser = PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER");
                                        // The order is fetched again after SetType submitted its
                                        // changes, so that its payment list includes the
                                        // prepayment item just added.
                                        var orderForPrepay = PluginContext.Operations.GetOrderById(data.orderId);
                                        var prepayment = orderForPrepay.Payments.FirstOrDefault(a => a.Type.Id == PaymentType.Id);
                                        PluginContext.Operations.ProcessPrepay(identifiedUser, orderForPrepay, prepayment, null, null);

                                        PluginContext.Operations.AddNotificationMessage("Заказ " + order.Number + " оплачен на сумму " + data.sum, "QrService", null);
                                    }
                                    else
                                    {
                                        // Sets the plugin's item to exactly the paid sum, or adds
                                        // one, before the whole order is paid with PayOrder.
                                        SetType(PaymentType, data.orderId, data.sum, data.sum, data.sum, PluginContext.Operations);

                                        data.status = OrderStatusEnum.PAID;
                                        data.state = state;
                                        Storage.Save();

                                        var identifiedUser = PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER");
                                        var orderForPay = PluginContext.Operations.GetOrderById(data.orderId);
                                        PluginContext.Operations.PayOrder(identifiedUser, orderForPay, null);

                                        PluginContext.Operations.AddNotificationMessage("Заказ " + order.Number + " оплачен", "QrService", null);
                                    }
                                    continue;
                                }
                                catch (EntityAlreadyInUseException)
                                {
                                    // The order is open for editing elsewhere. The entry goes back to
                                    // NEW, so the payment is tried again on the next tick.
                                    data.status = OrderStatusEnum.NEW;
                                    PluginContext.Operations.AddWarningMessage("Заказ заблокирован, для добавления оплаты сбербанк QR необходимо выйти из режима заказа", "QrService", null);
                                    continue;
                                }
                                catch (Exception e)
                                {
                                    // Any other failure is logged and retried on the next tick in
                                    // the same way.
                                    PluginContext.Log.Error(e.ToString());
                                    data.status = OrderStatusEnum.NEW;
                                    continue;
                                }
                            }

                            if (state.state == OrderStatusEnum.CANCELED)
                            {
                                data.status = OrderStatusEnum.CANCELED;
                                data.state = state;
                                Storage.Save();
                            }
                            else
                            {
                                // Any other service state keeps the entry NEW for further polling.
                                data.status = OrderStatusEnum.NEW;
                            }
                        }
                        else
                        {
                            // The service gave no state, so the entry is polled again next time.
                            data.status = OrderStatusEnum.NEW;
                        }
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error(e.ToString());
                        data.status = OrderStatusEnum.NEW;
                    }
                    finally
                    {
                        // Runs after every entry, including after continue, so the statuses set
                        // above reach data.json.
                        Storage.Save();
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
            finally
            {
                // This always runs, even after an early return or an exception, so polling resumes
                // at the configured interval. A pass still running at Dispose finds the timer
                // disposed.
                try
                {
                    this.timer.Change(Settings.Default.interval, Settings.Default.interval);
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Acts only for orders that hold a payment of the plugin's type, matched by type name;
        /// other orders and unknown ids get null. With fz_54, the QR is created now and placed
        /// after the cash cheque. It appears only when BillCheque returns a footer, which happens
        /// with cash links on, or with print_on_precheque on and the entry not yet printed. Without
        /// fz_54, the order's QR and cash link are tidied instead.
        /// </summary>
        public Data.Cheques.CashCheque CashCheque( Guid orderId)
        {
            var order = PluginContext.Operations.TryGetOrderById(orderId);
            if (order != null)
            {
                var type = PaymentType;
                if (type != null && order.Payments.Any(c => c.Type?.Name == type.Name))
                {
                    PluginContext.Log.Info("CashCheque " + orderId);
                    if(use_fz54)
                    {
                        return new CashCheque
                        {
                            AfterCheque = BillCheque(orderId, true)?.AfterFooter
                        };
                    }

                    return CheckOrderAndReturn(orderId);
                }
            }

            return null;
        }

        /// <summary>
        /// Called when an order is settled. If the order is gone or holds no payment of the
        /// plugin's type, its QR is cancelled with the service. With cash links on, the shared link
        /// number is deactivated and cleared for the next order, and the helper view is hidden.
        /// Errors are logged, and the method always returns null.
        /// </summary>
        static CashCheque CheckOrderAndReturn(Guid orderId)
        {
            try
            {
                var order = PluginContext.Operations.TryGetOrderById(orderId);
                var link = Storage.GetData(orderId);

                if (order?.Payments.FirstOrDefault(a => a.Type.Id == PaymentType.Id) == null)
                {
                    SBP.CancelAndReturn(orderId);
                }

                if (Settings.Default.use_cash_links)
                {
                    SBP.Deactivate(CashLinkNumber);
                    CashLinkNumber = null;
                }

                Helper.Hide();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }

            return null;
        }

        /// <summary>
        /// Builds the order's QR and decides how it is shown. It returns a BillCheque only when the
        /// footer is to be printed on the precheque or the cash-link number is to be shown. Every
        /// other path, failures included, returns null.
        /// </summary>
        public BillCheque BillCheque(Guid orderId, bool generateQr = false)
        {
            try
            {
                var order = PluginContext.Operations.GetOrderById(orderId);
                PluginContext.Log.Info("BillCheque " + orderId + string.Format(". GenerateQR: {0}", generateQr));
                var oldSbpData = Storage.GetData(orderId);

                if (oldSbpData != null)
                {
                    // A paid QR is never replaced. An unpaid earlier one is cancelled before a new
                    // one is made, and kept when none is made.
                    if (oldSbpData.status == OrderStatusEnum.PAID)
                        return null;

                    if (generateQr)
                        SBP.CancelAndReturn(orderId);
                }

                // GetSum gives the amount the QR must cover. Zero means nothing is owed, so no QR
                // is requested.
                var sum = GetSum(order);
                PluginContext.Log.Info("Sum is " + sum);
                if (sum == decimal.Zero)
                    return null;

                if (!generateQr)
                {
                    PluginContext.Log.Info("BillCheque without generate qr. Skip GetQr");
                    return null;
                }

                PluginContext.Log.Info("Use cashlink: " + Settings.Default.use_cash_links + ", number is " + CashLinkNumber);
                // With cash links on, a null or 0 link number means no link was chosen, so no QR
                // is requested.
                if (Settings.Default.use_cash_links && CashLinkNumber.GetValueOrDefault() == 0)
                {
                    return null;
                }

                
                var response = SBP.GetQr(order, sum, CashLinkNumber);
                if (response == null)
                {
                    return null;
                }

                if (response != null)
                {
                    Storage.AddData(new SbpData
                    {
                        orderId = orderId,
                        response = response,
                        sum = sum
                    });

                    // Saved before any printing, so the new entry is kept even if the printing
                    // below fails.
                    Storage.Save();

                    var sbpData = Storage.GetData(orderId);

                    if(!Settings.Default.use_cash_links)
                    {
                        // The tag names around the text come from the before_qr_size and
                        // after_qr_size settings, so these settings hold markup tag names. Each
                        // one wraps its centred text, and the QR sits between them with the qrsize
                        // setting as its size attribute.
                        var doc = new XElement("doc");
                        var before = new XElement(Settings.Default.before_qr_size);
                        before.Add(new XElement("center", Settings.Default.before_qr_text));
                        var after = new XElement(Settings.Default.after_qr_size);
                        after.Add(new XElement("center", Settings.Default.after_qr_text));
                        doc.Add(before);
                        var qr = new XElement("qrcode", response.qr);
                        qr.SetAttributeValue("size", Settings.Default.qrsize);
                        doc.Add(qr);
                        doc.Add(after);

                        // The QR is shown on screen only without fz_54 and only for orders that
                        // are not delivery orders. It is shown even when the printout below is
                        // skipped.
                        if (!use_fz54 && !(order is IDeliveryOrder))
                        {
                            Helper.Show(response.qr, sum);
                        }

                        // The printed flag lets a stored entry print only once.
                        if (sbpData.printed)
                        {
                            return null;
                        }

                        sbpData.printed = true;
                        // Precheque printing takes precedence: the QR goes into the bill footer,
                        // and the receipt-printer setting is not checked.
                        if (Settings.Default.print_on_precheque)
                        {
                            PluginContext.Log.Info("Printing on precheque" + response.qr);
                            return new BillCheque
                            {
                                AfterFooter = doc,
                            };
                        }

                        // Otherwise the QR is printed as a separate document on the report
                        // printer. With neither setting on, the QR is only stored and possibly
                        // shown on screen.
                        if (Settings.Default.print_on_receipt_printer)
                        {
                            PluginContext.Operations.Print(PluginContext.Operations.GetReportPrinter(), doc, false);
                        }

                        return null;
                    }

                    // With cash links, the cheque shows the link number instead of a QR; the
                    // printed flag and the screen view are not used in this mode.
                    return new BillCheque
                    {
                        AfterFooter = new XElement("center", "Номер кассовой ссылки: "+CashLinkNumber)
                    };
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
            return null;
        }

        /// <summary>
        /// Gives the amount the QR must cover. If the order already has an item of the plugin's
        /// type, that item's sum is returned as is; otherwise every other payment is subtracted
        /// from ResultSum. For example, ResultSum 1000 with a 400 cash item gives 600, while items
        /// of 400 cash and 300 of the plugin's type give 300.
        /// </summary>
        decimal GetSum(IOrder order)
        {
            var sum = order.ResultSum;
            foreach (var payment in order.Payments)
            {
                if (payment.Type.Id == PaymentType.Id)
                {
                    return payment.Sum;
                }
                sum -= payment.Sum;
            }
            return sum;
        }

        /// <summary>
        /// Makes the order's item of the given type hold sum, within min and max. An existing item
        /// is deleted when sum is 0 and changed otherwise. With no item, a non-zero sum adds a
        /// regular item, or an external one when prepayment is true, and a zero sum changes
        /// nothing. Each change uses its own edit session, submitted under the user returned by
        /// AuthenticateByPin.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations, bool prepayment = false)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);

            var editSession = operations.CreateEditSession();

            var payment = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
            if (payment != null)
            {
                if (sum == decimal.Zero)
                {
                    PluginContext.Log.InfoFormat("Delete type {0}", payment.Type.Name);
                    editSession.DeletePaymentItem(payment, order);
                }
                else
                {
                    PluginContext.Log.InfoFormat("Change type {0}", payment.Type.Name);
                    editSession.ChangePaymentItemSum(sum, min, max, payment, order);
                }

                var identifiedUser = operations.AuthenticateByPin("PIN_PLACEHOLDER");
                operations.SubmitChanges(identifiedUser, editSession);
            }
            else if (sum != decimal.Zero)
            {
                if(prepayment)
                {
                    PluginContext.Log.InfoFormat("add prepayment type {0}", type.Name);
                    editSession.AddExternalPaymentItem(sum, false, null, null, type, order);
                    var identifiedUser = operations.AuthenticateByPin("PIN_PLACEHOLDER");
                    operations.SubmitChanges(identifiedUser, editSession);
                }
                else
                {
                    PluginContext.Log.InfoFormat("add type {0}", type.Name);
                    editSession.AddPaymentItem(sum, null, type, order);
                    var identifiedUser = operations.AuthenticateByPin("PIN_PLACEHOLDER");
                    operations.SubmitChanges(identifiedUser, editSession);
                }
            }
        }

        /// <summary>
        /// Updated by the ScreenChanged subscription to the last screen the host reported.
        /// </summary>
        public static IScreen CurrentScreen { get; set; }

        public void OnNext(IScreen value)
        {
            CurrentScreen = value;
        }

        /// <summary>
        /// Errors and completion from the observed streams are ignored.
        /// </summary>
        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }

        /// <summary>
        /// Only Updated events are acted on; other event types are ignored even when the order is
        /// closed.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IOrder> value)
        {
            if (value.EventType == EntityEventType.Updated)
            {
                if (value.Entity.Status == OrderStatus.Closed || value.Entity.Status == OrderStatus.Deleted)
                {
                    CheckOrderAndReturn(value.Entity.Id);
                }
            }
        }

        /// <summary>
        /// Bill-cancellation events arrive here as a tuple.
        /// </summary>
        public void OnNext((IOrder, IUser) ctx)
        {
            OrderBillCancelled(ctx);
        }

        internal static void ReturnPastOrder(Guid orderId, decimal sum)
        {

        }

        /// <summary>
        /// Makes sure a WPF Application exists for UI work. If the host already has one, nothing is
        /// done. Otherwise an STA thread runs a new Application that stays up until it is shut down
        /// explicitly. The caller blocks until that Application's Startup event fires, so
        /// Application.Current is set by the time this method returns.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
            {
                return;
            }

            ownsUiDispatcher = true;
            using (var uiThreadStartedSignal = new ManualResetEvent(initialState: false))
            {
                var uiThread = new Thread(() =>
                {
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    StartupEventHandler startupHandler = null;
                    // The handler removes itself after signalling, so it runs only once.
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    app.Run();
                });

                // WPF requires an STA thread.
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                // The using block disposes the event only after this wait returns, which is after
                // Set has been called.
                uiThreadStartedSignal.WaitOne();
            }
        }

        /// <summary>
        /// Only the dispatcher that this plugin started is shut down, never the host's. The
        /// shutdown is queued, not awaited.
        /// </summary>
        private static void ShutdownUiDispatcher()
        {
            if (ownsUiDispatcher)
                Application.Current.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
        }
    }
}
