/*
 * Tests that drive the plugin through the stub Terminal's cashier-side calls (bill, payment,
 * close, return, cancel, delete, external operations, menu buttons) and check what lands in
 * Output, in ServiceOutput, in data.json and cashlinks.json and in the plugin's static state. Each
 * test first calls Start with its settings and, where dialogs appear, a string of the cashier's
 * answers, one per line. A QR paid at the service through Pay is seen by the plugin
 * asynchronously, so those results are awaited with Until rather than asserted at once.
 */
namespace Resto.Front.Api.QrServicePlugin.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Data.Orders;
    using Exceptions;
    using Newtonsoft.Json;
    using Properties;
    using Xunit;

    /// <summary>
    /// One test a job of the plugin, as the terminal runs it.
    /// </summary>
    public class JobTests : PluginTest
    {
        [Fact]
        public void Start_registers_everything_and_stop_disposes_it()
        {
            Start(settings: ("use_cash_links", true));

            // LoadPlugin reports the constructor's stop at the WPF assembly and keeps the object,
            // so the registrations checked next are the ones made before that stop.
            Assert.Contains("Plugin constructor stopped: FileNotFoundException: Could not load file or assembly 'PresentationFramework", Output.ToString());
            // The handler count is the number of BillChequePrinting and CashChequePrinting
            // handlers plus how many of the six Subjects have any observer, so several
            // subscriptions to one Subject still add only 1 to the 7.
            Assert.Equal("payment systems: QrService; cheque task processors: 1; external operations: SbpPluginOperations/GetSbpPaymentUrl, "
                + "SbpPluginOperations/CancelSBPPayment, SbpPluginOperations/SmartGetSbpPaymentUrl, SbpPluginOperations/GetSbpPrepaymentPaymentUrl; "
                + "menu: QrService: Ввести кассовые ссылки, QrService: Кассовая ссылка по умолчанию; notification handlers: 7", Terminal.Registrations());

            Terminal.UnloadPlugin(Plugin);

            // Each Register and RegisterExternalOperation returns a disposable that removes its
            // entry, so this all-empty result needs the plugin's Dispose to dispose every
            // registration and subscription.
            Assert.Equal("payment systems: ; cheque task processors: 0; external operations: ; menu: ; notification handlers: 0", Terminal.Registrations());
        }

        [Fact]
        public void Bill_prints_the_QR_of_the_unpaid_sum_stores_it_and_shows_it()
        {
            Start(settings: ("qr_display_type", 2));
            var order = Terminal.CreateOrder(1000, false);
            Terminal.AddPayment(order, Terminal.Cash, 300);

            Terminal.Bill(order);

            var data = Stored(order);
            // 700 = 1000 − 300: the cash item is still unprocessed, so the stored sum subtracts
            // every payment item on the order, not ProcessedPaymentsSum, which is 0 here.
            Assert.Equal(700, data.sum);
            // The printed document is an XElement, which escapes & in text as &amp;, so the link
            // is matched in its escaped form.
            Assert.Contains($"<qrcode size=\"normal\">{data.response.qr.Replace("&", "&amp;")}</qrcode>", Output.ToString());
            Assert.Contains(data.response.qrId, File.ReadAllText("data.json"));
            Assert.Contains("Customer display /api/qr/show: type sbp, text Оплата по QR-коду СБП, sum 700", ServiceOutput.ToString());
        }

        [Fact]
        public void A_paid_QR_pays_and_closes_the_order()
        {
            Start();
            var order = Terminal.CreateOrder(1000, false);
            Terminal.Bill(order);

            Pay(Stored(order).response.qrId);

            Until(() => Output.ToString().Contains("[notification] QrService: Заказ 1 оплачен"));
            Assert.Equal(OrderStatus.Closed, order.Status);
            // The full 1000 is processed, so the plugin added a QR item for the whole sum and the
            // order was paid through PayOrder.
            Assert.Equal(1000, order.ProcessedPaymentsSum);
            Assert.Equal(OrderStatusEnum.PAID, Stored(order).status);

            // Paid while the cashier is on the pay screen: paid once the cashier leaves it.
            var second = Terminal.CreateOrder(500, false);
            Terminal.ChangeScreen(true);
            Terminal.Bill(second);
            Pay(Stored(second).response.qrId);
            // That message is the PaymentActionFailedException Terminal.PayOrder throws when
            // CanPaySilently is false, which is the case on the pay screen; seeing it in Output
            // shows the plugin caught and reported it.
            Until(() => Output.ToString().Contains("can't pay order 2 silently"));
            Terminal.ChangeScreen(false);
            // The order closes only after the screen changes, so the plugin pays the order again
            // once the cashier leaves the pay screen.
            Until(() => second.Status == OrderStatus.Closed);
        }

        [Fact]
        public void Pay_screen_takes_the_chosen_cash_link()
        {
            // The answer "0" picks the first entry of the chooser that AddPayment triggers through
            // the processor's CollectData, which here is link number 1.
            Start("0\n", true, ("use_cash_links", true));
            QrServicePlugin.CashLinksStorage.GetData().AddRange(new[] { new CashLink { number = 1, cashQrId = "A" }, new CashLink { number = 2, cashQrId = "B" } });
            var order = Terminal.CreateOrder(1000, false);

            Terminal.AddPayment(order, Terminal.Qr, null);

            Assert.Equal(1, QrServicePlugin.CashLinkNumber);
        }

        [Fact]
        public void Silent_payment_follows_the_stored_QR_and_the_screen()
        {
            Start();
            // Single holds because only the QrService payment system is registered.
            var processor = Terminal.PaymentProcessors.Single();
            var order = Terminal.CreateOrder(1000, false);
            var item = Terminal.AddPayment(order, Terminal.Qr, null);

            // No QR is stored for the order before the bill, so silent payment is refused and
            // PaySilently throws.
            Assert.False(processor.CanPaySilently(1000, order.Id, Terminal.Qr.Id, null));
            var e = Assert.Throws<PaymentActionFailedException>(() => processor.PaySilently(1000, order, item, Guid.NewGuid(), null, Terminal.Cashier, Terminal.ReceiptPrinter, null));
            Assert.Equal("Order not paid", e.Message);

            Terminal.Bill(order);
            Assert.True(processor.CanPaySilently(1000, order.Id, Terminal.Qr.Id, null));
            Terminal.ChangeScreen(true);
            // With a stored QR, the pay screen alone switches CanPaySilently back to false.
            Assert.False(processor.CanPaySilently(1000, order.Id, Terminal.Qr.Id, null));
        }

        [Fact]
        public void Refund_cancels_the_paid_QR_at_the_service()
        {
            Start();
            var order = Terminal.CreateOrder(1000, false);
            Terminal.Bill(order);
            var qrId = Stored(order).response.qrId;
            Pay(qrId);
            Until(() => order.Status == OrderStatus.Closed);

            // Return passes a ChequeTask with PastOrderId set to every cheque task processor, then
            // calls ReturnPayment for each processed item, here the QR item of 1000.
            Terminal.Return(order);

            Assert.Contains($"QR {qrId}: refund of 1000", ServiceOutput.ToString());
            Assert.Equal(OrderStatusEnum.CANCELED, Stored(order).status);
        }

        [Fact]
        public void Cash_cheque_of_a_paid_order_releases_the_cash_link()
        {
            // The default link 1 matches the link stored next, so Bill uses it and prints its
            // number without asking.
            Start(settings: new (string, object)[] { ("use_cash_links", true), ("default_cash_link", 1) });
            QrServicePlugin.CashLinksStorage.GetData().Add(new CashLink { number = 1, cashQrId = "L1" });
            var order = Terminal.CreateOrder(1000, false);
            Terminal.Bill(order);
            Assert.Contains("Номер кассовой ссылки: 1", Output.ToString());

            // The cash link id is paid rather than a QR id, which is what makes the order paid
            // through the link.
            Pay("L1");

            Until(() => ServiceOutput.ToString().Contains("Cash link L1: deactivated"));
            // The cash cheque of the paid order resets CashLinkNumber to null after deactivating
            // the link at the service.
            Assert.Null(QrServicePlugin.CashLinkNumber);
        }

        [Fact]
        public void Deleting_the_order_or_cancelling_its_bill_cancels_its_QR()
        {
            Start(fz54: true, settings: ("interval", TimeSpan.FromHours(1)));
            var order = Terminal.CreateOrder(1000, false);
            // The QR is made by the external operation, with no bill, so the order stays New.
            Terminal.RunOperation("SmartGetSbpPaymentUrl", order.Id);
            var first = Stored(order).response.qrId;

            // CancelBill raises OrderBillCancelled, which makes the plugin cancel the order's QR
            // at the service.
            Terminal.CancelBill(order);
            Assert.Contains($"QR {first}: CANCELED", ServiceOutput.ToString());

            Terminal.RunOperation("SmartGetSbpPaymentUrl", order.Id);
            var second = Stored(order).response.qrId;
            // Delete raises OrderChanged with the status Deleted, and the plugin cancels the
            // second QR then.
            Terminal.Delete(order);
            Assert.Contains($"QR {second}: CANCELED", ServiceOutput.ToString());
        }

        [Fact]
        public void A_new_cafe_session_clears_the_stored_QRs()
        {
            Start();
            var order = Terminal.CreateOrder(1000, false);
            Terminal.Bill(order);

            // OpenCafeSession raises CafeSessionOpening, on which the plugin drops all stored QR
            // data and rewrites data.json as an empty JSON array.
            Terminal.OpenCafeSession();

            Assert.Null(Stored(order));
            Assert.Equal("[]", File.ReadAllText("data.json"));
        }

        [Fact]
        public void External_operations_hand_out_the_QR_link()
        {
            Start(settings: ("interval", TimeSpan.FromHours(1)));
            var order = Terminal.CreateOrder(1000, false);

            // Assert.Throws needs exactly Exception, so GetSbpPaymentUrl throws a plain Exception
            // with "NOT FOUND" while no QR exists for the order.
            Assert.Equal("NOT FOUND", Assert.Throws<Exception>(() => Terminal.RunOperation("GetSbpPaymentUrl", order.Id)).Message);
            var link = Terminal.RunOperation("SmartGetSbpPaymentUrl", order.Id);
            Assert.Equal(Stored(order).response.qr, link);
            // Once SmartGetSbpPaymentUrl has made the QR, GetSbpPaymentUrl hands out the same
            // stored link.
            Assert.Equal(link, Terminal.RunOperation("GetSbpPaymentUrl", order.Id));

            Terminal.RunOperation("CancelSBPPayment", "");
            Assert.True(QrServicePaymentProcessor.cancel);
        }

        [Fact]
        public void Prepayment_operation_hands_out_a_link_and_the_paid_QR_is_processed_as_prepayment()
        {
            Start();
            var order = Terminal.CreateOrder(1000, false);

            // The operation gets the JSON of a QrRequest, which RunOperation wraps in a
            // one-element ValueTuple for the handler.
            var link = Terminal.RunOperation("GetSbpPrepaymentPaymentUrl", JsonConvert.SerializeObject(new QrRequest { orderId = order.Id, sum = 300 }));

            Assert.Equal(Stored(order).response.qr, link);
            Assert.True(Stored(order).prepayment);
            Pay(Stored(order).response.qrId);
            Until(() => order.ProcessedPaymentsSum == 300);
            Assert.Equal(300, order.Payments.Single().Sum);
            // The paid prepayment adds one processed item of 300 and leaves the order open, unlike
            // the bill QR, which closes it.
            Assert.Equal(OrderStatus.New, order.Status);
        }

        [Fact]
        public void Menu_enters_cash_links_and_sets_the_default_link()
        {
            // The first three lines answer the first button and give the two links A and B,
            // numbered 1 and 2 in cashlinks.json; the remaining four lines answer the three
            // presses of the second button.
            Start("2\nA\nB\n5\n0\n\n1\n", settings: ("use_cash_links", true));

            Terminal.PressMenuButton(0);
            Assert.Equal(new[] { "1 A", "2 B" }, JsonConvert.DeserializeObject<CashLink[]>(File.ReadAllText("cashlinks.json")).Select(l => l.number + " " + l.cashQrId));

            Terminal.PressMenuButton(1);
            Assert.Equal(5, Settings.Default.default_cash_link);
            Terminal.PressMenuButton(1);
            Assert.Equal(5, Settings.Default.default_cash_link);
            Terminal.PressMenuButton(1);
            Assert.Equal(-1, Settings.Default.default_cash_link);
        }

        [Fact]
        public void Cash_link_is_asked_before_the_bill_and_before_the_cheque()
        {
            // Before the bill the answer 3 is taken as the link number though only links 1 and 2
            // are stored; before the cash cheque the answer 0 leads to link 1.
            Start("3\n0\n", settings: ("use_cash_links", true));
            QrServicePlugin.CashLinksStorage.GetData().AddRange(new[] { new CashLink { number = 1, cashQrId = "A" }, new CashLink { number = 2, cashQrId = "B" } });

            Terminal.Bill(Terminal.CreateOrder(1000, false));
            Assert.Equal(3, QrServicePlugin.CashLinkNumber);

            // Clearing the number shows that the next value comes from what Close asks, not from
            // the bill.
            QrServicePlugin.CashLinkNumber = null;
            // Close raises BeforeDoCheque before any payment, and that is where the second
            // question is asked.
            Terminal.Close(Terminal.CreateOrder(500, false));
            Assert.Equal(1, QrServicePlugin.CashLinkNumber);
        }

        [Fact]
        public void Fiscal_bill_shows_the_stored_QR_and_past_order_tasks_are_logged()
        {
            Start(fz54: true, settings: ("qr_display_type", 2));
            var order = Terminal.CreateOrder(1234, false);
            Terminal.RunOperation("SmartGetSbpPaymentUrl", order.Id);

            Terminal.Bill(order);
            // The bill shows the QR made by the operation and leaves its status NEW instead of
            // making a new one.
            Assert.Equal(OrderStatusEnum.NEW, Stored(order).status);
            Assert.Contains("Customer display /api/qr/show: type sbp, text Оплата по QR-коду СБП, sum 1234", ServiceOutput.ToString());

            Terminal.Return(order);
            // Return hands the processors a bare ChequeTask, which has no properties, so the
            // plugin logs it as {}.
            Assert.Contains("[log] BeforeDoCheckAction with chequeTask: {}", Output.ToString());
        }
    }
}
