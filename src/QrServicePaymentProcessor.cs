/*
 * Takes payment for an order through a QR code from an external service, reached through the SBP
 * calls. Pay looks up the order's record in QrServicePlugin.Storage and either reuses the QR
 * response stored there or requests a new one for a cash link number. It then prints and shows the
 * QR and polls its state once a second until it is paid, cancelled, or the wait window is closed.
 * CollectData runs before Pay and may set QrServicePlugin.CashLinkNumber, which Pay reads. The
 * silent paths depend on the record's fastfood flag and on the cash-link settings, and refunds go
 * through SBP.CancelAndReturn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Common;
using System.Xml.Serialization;
using System.Windows;

namespace Resto.Front.Api.QrServicePlugin
{
    [UsedImplicitly]
    public class QrServicePaymentProcessor : MarshalByRefObject, IPaymentProcessor, IDisposable
    {
        /// <summary>
        /// Returning null gives the remoting proxy an unlimited lease, so this MarshalByRefObject
        /// is not disconnected while the plugin stays loaded.
        /// </summary>
        public override object InitializeLifetimeService() => null;
        public string PaymentSystemKey => "QrService";
        public string PaymentSystemName => "QrService";
        /// <summary>
        /// Silent payment is refused while the pay screen is current, which sends the cashier
        /// through the interactive Pay. It is allowed for a stored record not marked fastfood.
        /// Otherwise it is allowed only for an order with a positive sum when cash links are on and
        /// a positive default link is set, so PaySilently can forward to Pay without asking for a
        /// link.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            PluginContext.Log.Info($"CanPaySilently {orderId.ToString()}");
            // A null orderId becomes Guid.Empty here, so the storage is asked about the empty id.
            var data = QrServicePlugin.Storage.GetData(orderId.GetValueOrDefault());
            if (QrServicePlugin.CurrentScreen is IOrderPayScreen) return false;
            if (data != null && !data.fastfood)
            {
                PluginContext.Log.Info("TRUE");
                return true;
            }
            // Short-circuit evaluation means GetOrderById runs only when orderId has a value.
            if (orderId.HasValue && PluginContext.Operations.GetOrderById(orderId.Value).ResultSum > 0
                && !(QrServicePlugin.CurrentScreen is IOrderPayScreen)
                && Properties.Settings.Default.use_cash_links
                && Properties.Settings.Default.default_cash_link > 0) return true;
            return false;
        }
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // A second payment of this same type on the order is refused by cancelling the action.
            if (PluginContext.Operations.GetOrderById(orderId).Payments.Any(x => x.Type.Id == paymentTypeId))
                throw new PaymentActionCancelledException();
            // The chosen link number goes into the static CashLinkNumber, which Pay reads later; a
            // positive default skips the chooser.
            if (QrServicePlugin.use_fz54 && Properties.Settings.Default.use_cash_links)
            {
                if (Properties.Settings.Default.default_cash_link > 0)
                {
                    QrServicePlugin.CashLinkNumber = Properties.Settings.Default.default_cash_link;
                }
                else 
                {
                    // The chooser starts with no selection (-1) and returns -1 when dismissed;
                    // that leaves CashLinkNumber null, so Pay falls back to its own link
                    // selection.
                    var linkRet = viewManager.ShowChooserPopup("Выберите ссылку", 
                    QrServicePlugin.CashLinksStorage.GetData().Select(a => a.number).ToList(), a => a.ToString(), -1, ButtonWidth.Wide);
                    QrServicePlugin.CashLinkNumber = linkRet == -1 ? null : (int?)QrServicePlugin.CashLinksStorage.GetData()[linkRet].number;
                }
            }
        }

        public void Dispose()
        {

        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

        }

        /// <summary>
        /// An emergency cancel is handled as a full refund through ReturnPayment, with no view
        /// manager because no UI is available.
        /// </summary>
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            this.ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }
        /// <summary>
        /// For a record not marked fastfood, the new payment item's sum is replaced with the stored
        /// sum. Up to three attempts are made. Without a record, or with a fastfood record, the
        /// loop just reads the record three times and does nothing.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

            for (int i = 0; i < 3; i++)
            {
                try
                {
                    // The stored QR record of the order, read again on each attempt.
                    var data = QrServicePlugin.Storage.GetData(order.Id);
                    if (data != null && !data.fastfood)
                    {
                        // The stored sum is passed for all three amounts, and the edit is
                        // authorised with the credentials returned by AuthenticateByPin.
                        operationService.ChangePaymentItemSum(data.sum, data.sum, data.sum, paymentItem, order, operationService.AuthenticateByPin("PIN_PLACEHOLDER"));
                        break;
                    }
                }
                catch (EntityModifiedException)
                {
                    // There is a problem related to the fact that modification of the order (payment) occurs immediately after performing a payment operation.
                    // The order at this moment is not yet completed (supplemented by a payment) when transmitted to the plug-in, and you are trying to correct it at this moment using the old version.
                    // Then we get the exception mentioned above. After 100 ms, everything is fine.
                    Thread.Sleep(100);
                }
                catch (Exception) // others exceptions
                {
                    // Any other exception ends the retries and propagates unchanged.
                    throw;
                }
            }
        }
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }
        /// <summary>
        /// The static flag is shared between Pay's polling loop and the wait window's Closing
        /// handler. Setting it to true stops polling and makes Pay fail.
        /// </summary>
        public static bool cancel { get; set; } = false;
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // The flag is reset so that a window closed during an earlier payment does not abort
            // this one.
            cancel = false;
            WaitWindow wait_window = null;
            SbpData data = null;
            try
            {
                PluginContext.Log.Info($"Pay order {order.Id.ToString()}");
                QrResponse response = null;
                data = QrServicePlugin.Storage.GetData(order.Id);
                if (data != null)
                {
                    // Marks the record as being paid; the finally block clears the mark and saves.
                    data.payInProcess = true;
                    if (!data.fastfood)
                    {
                        // A record that is already paid makes Pay succeed at once; finally still
                        // clears payInProcess.
                        if (data.status == OrderStatusEnum.PAID) return;
                        response = data.response;
                    }
                    else if (data.status == OrderStatusEnum.CANCELED)
                    {
                        // A cancelled fastfood record is discarded, so a fresh record is created
                        // once the new QR is received.
                        data = null;
                    }
                    else if (data.status == OrderStatusEnum.NEW
                        || data.status == OrderStatusEnum.PAID)
                    {
                        // A stored QR for 500 with Pay asked for 500 is reused. If Pay is asked
                        // for 450 instead, the old QR is cancelled and refunded, then a new one is
                        // requested.
                        if (data.sum == sum)
                        {
                            response = data.response;
                        }
                        else if (SBP.CancelAndReturn(order.Id))
                        {
                            response = null;
                            data = null;
                        }
                        else
                        {
                            // When cancellation fails, a new QR is requested all the same and its
                            // record replaces the old one, so that status and refunds follow it.
                            PluginContext.Log.Info("Что-то пошло не так");
                            data = null;
                        }
                    }
                }
                if (response == null)
                {
                    // The number chosen in CollectData is used first. Failing that, the default
                    // link is used when it is non-negative, and otherwise the cashier is asked to
                    // type a number.
                    int? number = QrServicePlugin.CashLinkNumber;
                    if (Properties.Settings.Default.use_cash_links)
                    {
                        if (number == null)
                        {
                            if (Properties.Settings.Default.default_cash_link >= 0)
                            {
                                number = Properties.Settings.Default.default_cash_link;
                            }
                            else
                            {
                                // A dismissed input dialog yields null, which the lookup below
                                // treats as an unknown link.
                                number = (viewManager.ShowInputDialog("Введите номер кассовой ссылки", InputDialogTypes.NumberInput) as NumberInputDialogResult)?.Number;
                            }
                        }
                        // Any number missing from the stored links, including null, shows an error
                        // and then a chooser of valid numbers that repeats until one is picked or
                        // it is dismissed.
                        if (!QrServicePlugin.CashLinksStorage.GetData().Any(a => a.number == number))
                        {
                            viewManager.ShowErrorPopup("Не существует такой кассовой ссылки");
                            while (true)
                            {
                                var linkRet = viewManager.ShowChooserPopup("Выберите ссылку",
                                QrServicePlugin.CashLinksStorage.GetData().Select(a => a.number).ToList(), a => a.ToString(), -1, ButtonWidth.Wide);
                                // A dismissed chooser returns -1, which aborts the payment
                                // instead of looping forever.
                                if (linkRet < 0)
                                {
                                    throw new PaymentActionFailedException("Не выбрана кассовая ссылка");
                                }
                                number = QrServicePlugin.CashLinksStorage.GetData()[linkRet].number;
                                if (QrServicePlugin.CashLinksStorage.GetData().Any(a => a.number == number))
                                {
                                    break;
                                }
                                else
                                {
                                    viewManager.ShowErrorPopup("Не существует такой кассовой ссылки");
                                }
                            }
                        }
                    }
                    // A close of the wait window that has already set the flag stops the payment
                    // before a new QR is requested.
                    if (cancel)
                    {
                        PluginContext.Log.Info($"Throw PaymentActionFailedException");
                        throw new PaymentActionFailedException("Операция отменена");
                    }
                    // GetQr may return null, which the next check turns into a payment failure.
                    response = SBP.GetQr(order, sum, number);
                }
                if (response == null)
                {
                    throw new PaymentActionFailedException("Ошибка при создании QR");
                }
                if (response != null)
                {
                    // The slip is built as text above, the QR code, and text below. The settings
                    // before_qr_size and after_qr_size are used as element names, so they must be
                    // valid XML names or XElement throws, and the generic catch then fails the
                    // payment.
                    var doc = new XElement("doc");
                    var before = new XElement(Properties.Settings.Default.before_qr_size);
                    before.Add(new XElement("center", Properties.Settings.Default.before_qr_text));
                    var after = new XElement(Properties.Settings.Default.after_qr_size);
                    after.Add(new XElement("center", Properties.Settings.Default.after_qr_text));
                    doc.Add(before);
                    var qr = new XElement("qrcode", response.qr);
                    qr.SetAttributeValue("size", Properties.Settings.Default.qrsize);
                    doc.Add(qr);
                    doc.Add(after);

                    // A record is created only when none is kept. New records are marked fastfood,
                    // which affects later reuse and the silent checks.
                    if (data == null)
                    {
                        data = new SbpData() { orderId = order.Id, response = response, sum = sum, fastfood = true };
                        QrServicePlugin.Storage.AddData(data);
                    }
                    QrServicePlugin.Storage.Save();
                    // The printed flag stops a reused record from printing its slip again on a
                    // repeated Pay.
                    if (!data.printed && Properties.Settings.Default.print_on_receipt_printer)
                    {
                        data.printed = true;
                        PluginContext.Log.Info($"Print receipt: {JsonConvert.SerializeObject(doc)}");
                        printer.Print(new ReceiptSlip() { Doc = doc });
                    }
                    cancel = false;
                    bool force = false;
                    // Shows the QR and sum; finally always hides it again.
                    Helper.Show(response.qr, sum);
                    // The WPF window is created and shown through the application dispatcher, as
                    // WPF requires. Its button sets force, which is passed to each state query,
                    // and closing it sets cancel.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (wait_window != null)
                        {
                            wait_window.Close();
                        }
                        wait_window = new WaitWindow("Пожалуйста, подождите", () => { force = true; });
                        wait_window.Closing += (object o, System.ComponentModel.CancelEventArgs e) =>
                        {
                            PluginContext.Log.Info($"Trying to cancel");
                            cancel = true;
                        };
                        wait_window.Show();
                    });
                    QrStateResponse state = null;
                    // Polling waits one second before each query. For example, a QR paid after
                    // about three seconds is detected on the third or fourth query, and a null
                    // state just keeps the loop going.
                    do
                    {
                        Thread.Sleep(1000);
                        state = SBP.GetState(response, force);
                        if (state != null && (state.state == OrderStatusEnum.PAID || state.state == OrderStatusEnum.CANCELED))
                        {
                            break;
                        }
                    } while (!cancel);
                    // After a cancel the window is already closing, so it is closed here only when
                    // polling ended by state.
                    if (!cancel)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            wait_window?.Close();
                        });
                    }
                    // Only a PAID state counts as success; status and state are stored and saved
                    // before returning.
                    if (state?.state == OrderStatusEnum.PAID)
                    {
                        data.status = OrderStatusEnum.PAID;
                        data.state = state;
                        QrServicePlugin.Storage.Save();
                        return;
                    }
                    // Any other outcome, a CANCELED state or a closed window, cancels and refunds
                    // the QR before failing the payment.
                    SBP.CancelAndReturn(order.Id);
                    throw new PaymentActionFailedException("Операция отменена");
                }

                throw new PaymentActionFailedException("Операция отменена");
            }
            catch (PaymentActionFailedException)
            {
                // Failures already in the API's form pass through; other exceptions close the
                // window, are logged, and are wrapped with their message.
                throw;
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    wait_window?.Close();
                });
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
            finally
            {
                // Clearing and saving here runs on every exit path, including the early return for
                // a paid record.
                if (data?.payInProcess == true)
                {
                    data.payInProcess = false;
                    QrServicePlugin.Storage.Save();
                }
                // Hiding the QR display here clears it on every exit, whether the payment
                // succeeded or failed.
                Helper.Hide();
            }
        }
        /// <summary>
        /// Succeeds without contacting the service when the stored record is already paid. With
        /// cash links on and a positive default link, it runs the full Pay; otherwise it fails and
        /// logs the record.
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            PluginContext.Log.Info($"PaySilently order {order.Id.ToString()} sum {sum.ToString()}");
            var data = QrServicePlugin.Storage.GetData(order.Id);
            if (data?.status == OrderStatusEnum.PAID)
            {
                PluginContext.Log.Info($"PaySilently PAID");
                return;
            }
            if (Properties.Settings.Default.use_cash_links && Properties.Settings.Default.default_cash_link > 0)
            {
                // Pay gets the plugin's operation service and no view manager. The link number
                // comes from CashLinkNumber or the positive default, so no input dialog is needed
                // on this path.
                Pay(sum, order, paymentItem, transactionId, pointOfSale, cashier, PluginContext.Operations, printer, null, context);
            }
            else
            {
                PluginContext.Log.Info(JsonConvert.SerializeObject(data));
                throw new PaymentActionFailedException("Order not paid");
            }
        }
        /// <summary>
        /// A refund needs an order id that has a stored record, and then succeeds only if
        /// CancelAndReturn reports true. Unexpected exceptions are logged and rethrown as payment
        /// failures with their message.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.Info($"Return order {orderId.ToString()}");
                if (!orderId.HasValue || QrServicePlugin.Storage.GetData(orderId.Value) == null)
                {
                    throw new PaymentActionFailedException("Отсутвуют данные для возврата");
                }
                if (!SBP.CancelAndReturn(orderId.Value))
                {
                    throw new PaymentActionFailedException("Ошибка при возврате");
                }
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());

                throw new PaymentActionFailedException(ex.Message);
            }
        }
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {

        }
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // The silent refund reuses ReturnPayment without a view manager, since that method
            // shows no UI.
            this.ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
        }
    }
}
