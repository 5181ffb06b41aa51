/*
 * Hooks the cash register's cheque cycle so that, after a cheque is printed, a QR payment code
 * stored for that order is shown on the configured customer display through Helper.Show. Only
 * AfterDoCheckAction and BeforeDoCheckAction have bodies; every other hook is left empty. Both
 * active hooks catch their own errors and write them to the plugin log, so the cheque flow goes on
 * after a failure.
 */
namespace Resto.Front.Api.QrServicePlugin
{
    using Newtonsoft.Json;
    using Resto.Front.Api.Data.Device;
    using Resto.Front.Api.Data.Device.Results;
    using Resto.Front.Api.Data.Device.Tasks;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Devices;
    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.UI;
    using System;

    internal class ChequeTaskProcessor : IChequeTaskProcessor
    {
        public bool IsPrimary => true;

        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
        {
            try
            {
                // Returns at once unless the static use_fz54 flag on QrServicePlugin is set; the
                // checks below run only when it is.
                if (!QrServicePlugin.use_fz54)
                    return;

                // The cast expects the cheque task to be a BillTask; any other task type throws
                // here and ends in the catch below, which only logs it. A null result means no QR
                // data was stored for this order.
                var sbp = QrServicePlugin.Storage.GetData(((BillTask)chequeTask).OrderId);
                if (sbp == null)
                    return;

                var order = PluginContext.Operations.TryGetOrderById(((BillTask)chequeTask).OrderId);
                if (order == null)
                    return;

                // Delivery orders are skipped, so the code is shown only for orders that exist and
                // are not deliveries.
                if (order is IDeliveryOrder)
                    return;

                // Shows the stored QR string with the stored sum; which device receives it depends
                // on qr_display_type inside Helper.Show.
                Helper.Show(sbp.response.qr, sbp.sum);
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
        }

        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            try
            {
                // Logs the whole cheque task as JSON only when the cheque refers to a past order;
                // null is returned on every path.
                if (chequeExtensions.PastOrderId.HasValue)
                {
                    PluginContext.Log.Info("BeforeDoCheckAction with chequeTask: " + JsonConvert.SerializeObject(chequeTask));
                    return null;
                }
                return null;
            }
            catch (PaymentActionCancelledException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                return null;
            }
        }

        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
        }
    }
}
