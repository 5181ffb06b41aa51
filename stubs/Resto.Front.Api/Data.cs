// Stand-in for the POS front terminal's plugin API (Resto.Front.Api): the data types that the
// plugin in src/ uses, with only the members it reads.
namespace Resto.Front.Api.Data.Cheques
{
    using System.Xml.Linq;

    public class BillCheque
    {
        public XElement AfterFooter { get; set; }
    }

    public class CashCheque
    {
        public XElement AfterCheque { get; set; }
    }

    public class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType
    {
        Updated
    }

    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(EntityEventType eventType, T entity)
        {
            EventType = eventType;
            Entity = entity;
        }

        public EntityEventType EventType { get; }
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    using System;
    using System.Collections.Generic;
    using Payments;

    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        decimal ResultSum { get; }
        decimal ProcessedPaymentsSum { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
    }
}

namespace Resto.Front.Api.Data.Payments
{
    using System;

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPaymentDataContext
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public interface IOrderPayScreen : IScreen
    {
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
    }

    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.View
{
    public enum ButtonWidth
    {
        Three,
        Wide
    }

    public enum InputDialogTypes
    {
        Number,
        NumberInput = Number
    }

    public class InputDialogResult
    {
    }

    public class NumberInputDialogResult : InputDialogResult
    {
        public int Number { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device
{
    using System;

    public interface ICashRegisterInfo
    {
    }

    public class CashRegisterChequeExtensions
    {
        public Guid? PastOrderId { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public class PostResult
    {
    }

    public class BeforeDoCheckActionResult
    {
    }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    using System;

    public class ChequeTask
    {
    }

    public class BillTask : ChequeTask
    {
        public Guid OrderId { get; set; }
    }
}
