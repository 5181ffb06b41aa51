namespace Resto.Front.Api.QrServicePlugin
{
    using System;

    public enum OrderStatusEnum
    {
        NEW,
        WAITING,
        PAID,
        CANCELED
    }

    public class QrResponse
    {
        /// <summary>
        /// The payment link that the QR encodes.
        /// </summary>
        public string qr;

        /// <summary>
        /// The service's id of the QR, by which its state is asked and it is cancelled.
        /// </summary>
        public string qrId;
    }

    public class QrStateResponse
    {
        public OrderStatusEnum state;
    }

    /// <summary>
    /// The JSON that GetSbpPrepaymentPaymentUrl takes.
    /// </summary>
    public class QrRequest
    {
        public Guid orderId;
        public decimal sum;
    }

    /// <summary>
    /// The stored QR of one order.
    /// </summary>
    public class SbpData
    {
        public Guid orderId;
        public QrResponse response;
        public decimal sum;
        public OrderStatusEnum status;
        public QrStateResponse state;
        public bool fastfood;
        public bool printed;
        public bool payInProcess;
        public bool prepayment;
    }

    public class CashLink
    {
        public int number;
        public string cashQrId;
    }
}
