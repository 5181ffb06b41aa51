/*
 * Tests the plugin's rules and failure paths. Each test calls Start with its own settings, then
 * drives the terminal through billing, payments, deletion or a plugin reload. It then checks the
 * terminal's Output, the service's ServiceOutput and the SbpData read through Stored. Effects that
 * arrive through the plugin's payment watch are awaited with Until instead of being asserted at
 * once.
 */
namespace Resto.Front.Api.QrServicePlugin.Tests
{
    using System;
    using System.Linq;
    using Data.Orders;
    using Exceptions;
    using Xunit;

    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests : PluginTest
    {
        [Fact]
        public void A_paid_QR_is_never_replaced_and_an_unpaid_one_is_cancelled_before_a_new_bill()
        {
            Start();
            var order = Terminal.CreateOrder(1000, false);
            Terminal.Bill(order);
            var unpaid = Stored(order).response.qrId;

            // Billing an unpaid order again cancels the first QR at the service and stores a new
            // qrId.
            Terminal.Bill(order);
            Assert.Contains($"QR {unpaid}: CANCELED", ServiceOutput.ToString());
            var paid = Stored(order).response.qrId;
            Assert.NotEqual(unpaid, paid);

            // After payment, the wait for PAID matters: the third bill must see the paid status so
            // it keeps the same qrId and sends no cancel.
            Pay(paid);
            Until(() => Stored(order).status == OrderStatusEnum.PAID);
            Terminal.Bill(order);
            Assert.Equal(paid, Stored(order).response.qrId);
            Assert.DoesNotContain($"QR {paid}: CANCELED", ServiceOutput.ToString());
        }

        [Fact]
        public void Bill_goes_to_the_report_printer_and_a_delivery_order_is_not_shown_on_the_display()
        {
            // The tuples go into the params settings array and override the defaults after the
            // URLs are set.
            Start(settings: new (string, object)[] { ("print_on_precheque", false), ("print_on_receipt_printer", true), ("qr_display_type", 2) });
            var order = Terminal.CreateOrder(777, true);

            Terminal.Bill(order);

            // The regex requires the bill document, with its doc and f1 tags, to appear under the
            // report printer heading.
            Assert.Matches("\\[report printer\\]\\s*<doc>\\s*<f1>", Output.ToString());
            Assert.DoesNotContain("Customer display /api/qr/show: type sbp, text Оплата по QR-коду СБП, sum 777", ServiceOutput.ToString());
        }

        [Fact]
        public void Payment_watch_stores_a_QR_cancelled_at_the_service_and_cancels_the_QR_of_a_deleted_order()
        {
            Start();
            var expired = Terminal.CreateOrder(1000, false);
            var deleted = Terminal.CreateOrder(500, false);
            Terminal.Bill(expired);
            Terminal.Bill(deleted);
            // Sends the service a cancel request directly, as another client would; the doubled
            // braces in the interpolated string produce literal JSON braces.
            Service.Handle($"{{\"id\":\"1\",\"method\":\"cancel\",\"args\":{{\"qrId\":\"{Stored(expired).response.qrId}\"}}}}");
            Terminal.Delete(deleted);

            // Both results come from the watch thread in no fixed order, so one Until waits for
            // both together.
            Until(() => Stored(expired).status == OrderStatusEnum.CANCELED && ServiceOutput.ToString().Contains($"QR {Stored(deleted).response.qrId}: CANCELED"));
        }

        [Fact]
        public void Stored_QR_survives_a_restart_and_a_waiting_one_is_watched_again()
        {
            Start();
            var order = Terminal.CreateOrder(1000, false);
            Terminal.Bill(order);
            // The status is edited and saved while the plugin is unloaded, so the reload reads
            // WAITING from storage and must resume watching this QR.
            Terminal.UnloadPlugin(Plugin);
            Stored(order).status = OrderStatusEnum.WAITING;
            QrServicePlugin.Storage.Save();

            Plugin = Terminal.LoadPlugin(typeof(QrServicePlugin));
            Pay(Stored(order).response.qrId);

            Until(() => order.Status == OrderStatus.Closed);
        }

        [Fact]
        public void Added_QR_payment_takes_the_stored_QR_sum_and_a_second_one_is_refused()
        {
            Start();
            var order = Terminal.CreateOrder(1000, false);
            Terminal.Bill(order);

            // Asks for 400 but gets 1000, the sum of the QR stored by the bill.
            var item = Terminal.AddPayment(order, Terminal.Qr, 400);

            Assert.Equal(1000, item.Sum);
            // The order already has a QR payment, so a second one is cancelled with this
            // exception.
            Assert.Throws<PaymentActionCancelledException>(() => Terminal.AddPayment(order, Terminal.Qr, 400));
        }

        [Fact]
        public void Dismissed_cash_link_chooser_leaves_no_link()
        {
            // The single empty answer line dismisses the chooser; the link number is set to 5
            // after Start to show that dismissal clears it.
            Start("\n", true, ("use_cash_links", true));
            QrServicePlugin.CashLinkNumber = 5;

            Terminal.AddPayment(Terminal.CreateOrder(1000, false), Terminal.Qr, null);

            Assert.Contains("[chooser] Выберите ссылку", Output.ToString());
            Assert.Null(QrServicePlugin.CashLinkNumber);
        }

        [Fact]
        public void Refund_without_stored_data_or_with_a_failing_service_fails_with_its_message()
        {
            Start();
            var processor = Terminal.PaymentProcessors.Single();
            var order = Terminal.CreateOrder(1000, false);

            // Nothing was billed, so no SbpData exists and the refund fails before reaching the
            // service.
            var e = Assert.Throws<PaymentActionFailedException>(() => processor.ReturnPaymentSilently(1000, order.Id, Terminal.Qr.Id, Guid.NewGuid(), null, Terminal.Cashier, Terminal.ReceiptPrinter, null));
            Assert.Equal("Отсутвуют данные для возврата", e.Message);

            Terminal.Bill(order);
            // Changing qrId makes the service reject the cancel, which the plugin logs and turns
            // into a failed payment action.
            Stored(order).response.qrId = "unknown";
            e = Assert.Throws<PaymentActionFailedException>(() => processor.EmergencyCancelPaymentSilently(1000, order.Id, Terminal.Qr.Id, Guid.NewGuid(), null, Terminal.Cashier, Terminal.ReceiptPrinter, null));
            Assert.Equal("Ошибка при возврате", e.Message);
            Assert.Contains("[log error] QR service: cancel: no QR unknown", Output.ToString());
        }

        [Fact]
        public void Without_the_QR_service_the_bill_prints_without_a_QR()
        {
            // Nothing listens on port 1, so the bill prints without a QR code and nothing is
            // stored.
            Start(settings: ("qr_service_url", "ws://127.0.0.1:1/sbp"));
            var order = Terminal.CreateOrder(1000, false);

            Terminal.Bill(order);

            Assert.Contains("[log error] QR service is not reachable at ws://127.0.0.1:1/sbp", Output.ToString());
            Assert.DoesNotContain("<qrcode", Output.ToString());
            Assert.Null(Stored(order));
        }

        [Fact]
        public void In_FZ54_mode_the_cash_cheque_prints_a_new_QR_after_the_cheque()
        {
            Start(fz54: true);
            var order = Terminal.CreateOrder(1000, false);
            Terminal.AddPayment(order, Terminal.Qr, null);

            // Raise returns one result per handler; Single asserts that the plugin is the only
            // one, and its AfterCheque must carry the stored QR.
            var cheque = Terminal.Notifications.CashChequePrinting.Raise(order.Id).Single();

            Assert.Equal(Stored(order).response.qr, cheque.AfterCheque.Element("qrcode").Value);
        }
    }
}
