// Stand-in of the POS front program's plug-in API: only the contracts that the plug-in calls,
// written from its callers. The real API ships with the POS; the host in stubs/FrontHost serves it.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>What the POS hands to a loaded plug-in; the host sets it before constructing one.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
        public static Action<string> ShutdownHandler { get; set; }

        public static void Shutdown(string reason) => ShutdownHandler(reason);
    }

    public interface IFrontPlugin : IDisposable { }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IBillChequePrintingNotifier
    {
        IDisposable Subscribe(Func<Guid, BillCheque> handler);
    }

    public interface INotificationService
    {
        IBillChequePrintingNotifier BillChequePrinting { get; }
        IObservable<(IReceiptPrinter, IViewManager)> CafeSessionClosing { get; }
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
    }

    public interface IOperationService
    {
        ITerminalSettings GetHostTerminalSettings();
        IRestaurant GetHostRestaurant();
        ITerminalsGroup GetHostTerminalsGroup();
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool isIntegrated);
        IEnumerable<IPaymentType> GetPaymentTypes();
        IEnumerable<IPaymentType> GetActivePaymentTypes(IPaymentProcessor paymentProcessor);
        IEnumerable<IOrder> GetOrders(bool includeDeleted, bool includeClosed);
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        ICredentials AuthenticateByPin(string pin);
        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession editSession);
        void AddErrorMessage(string message, string source);
        void AddWarningMessage(string message, string source);
        void AddNotificationMessage(string message, string source);
    }

    /// <summary>Changes collected here are applied together by SubmitChanges.</summary>
    public interface IEditSession
    {
        void AddPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IOrder order);
        void AddPreliminaryPaymentItem(decimal sum, object additionalData, IPaymentType paymentType, IDeliveryOrder order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
        void DeletePreliminaryPaymentItem(IPaymentItem paymentItem, IDeliveryOrder order);
        void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order);
        void ChangePaymentItemSum(decimal sum, IPaymentItem paymentItem, IOrder order);
        void PayOrder(IOrder order, object additionalData);
        void SetDeliveryDelivered(IDeliveryOrder order);
        void ChangeDeliveryActualDeliverTime(DateTime actualDeliverTime, IDeliveryOrder order);
        void AddOrderExternalData(string key, string value, IOrder order);
        void DeleteOrderExternalData(string key, IOrder order);
    }

    public interface IReceiptPrinter { }

    public interface IPaymentProcessor : IDisposable
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Extensions
{
    /// <summary>One change each: an edit session with that change, submitted at once.</summary>
    public static class OperationServiceExtensions
    {
        private static void Submit(IOperationService operations, ICredentials credentials, Action<IEditSession> change)
        {
            var editSession = operations.CreateEditSession();
            change(editSession);
            operations.SubmitChanges(credentials, editSession);
        }

        public static void AddPaymentItem(this IOperationService operations, decimal sum, object additionalData, IPaymentType paymentType, IOrder order, ICredentials credentials) =>
            Submit(operations, credentials, s => s.AddPaymentItem(sum, additionalData, paymentType, order));

        public static void AddPreliminaryPaymentItem(this IOperationService operations, decimal sum, object additionalData, IPaymentType paymentType, IDeliveryOrder order, ICredentials credentials) =>
            Submit(operations, credentials, s => s.AddPreliminaryPaymentItem(sum, additionalData, paymentType, order));

        public static void DeletePaymentItem(this IOperationService operations, IPaymentItem paymentItem, IOrder order, ICredentials credentials) =>
            Submit(operations, credentials, s => s.DeletePaymentItem(paymentItem, order));

        public static void DeletePreliminaryPaymentItem(this IOperationService operations, IPaymentItem paymentItem, IDeliveryOrder order, ICredentials credentials) =>
            Submit(operations, credentials, s => s.DeletePreliminaryPaymentItem(paymentItem, order));

        public static void DeleteExternalPaymentItem(this IOperationService operations, IPaymentItem paymentItem, IOrder order, ICredentials credentials) =>
            Submit(operations, credentials, s => s.DeleteExternalPaymentItem(paymentItem, order));

        public static void ChangePaymentItemSum(this IOperationService operations, decimal sum, IPaymentItem editedPayment, IOrder baseOrder, ICredentials credentials) =>
            Submit(operations, credentials, s => s.ChangePaymentItemSum(sum, editedPayment, baseOrder));

        public static void PayOrder(this IOperationService operations, ICredentials credentials, IOrder order, object additionalData) =>
            Submit(operations, credentials, s => s.PayOrder(order, additionalData));
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    /// <summary>Markup that a plug-in adds around the printed bill.</summary>
    public class BillCheque
    {
        public XElement BeforeHeader { get; set; }
        public XElement AfterHeader { get; set; }
        public XElement BeforeFooter { get; set; }
        public XElement AfterFooter { get; set; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) => Entity = entity;
        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Closed, Deleted }

    /// <summary>In the order a delivery goes through: the plug-in compares them.</summary>
    public enum DeliveryStatus { NEW, WAITING, ON_WAY, DELIVERED, CLOSED, CANCELLED }

    public interface IOrderType
    {
        string Name { get; }
        OrderServiceTypes OrderServiceType { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        decimal ResultSum { get; }
        IOrderType OrderType { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        Guid DeliveryId { get; }
        DeliveryStatus DeliveryStatus { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public enum OrderServiceTypes { Common, DeliveryService, DeliveryCourier }

    public interface ITerminalSettings { bool IsMainTerminal { get; } }
    public interface IRestaurant { string CompanyName { get; } }
    public interface ITerminalsGroup { Guid Id { get; } string Name { get; } }
    public interface IPointOfSale { }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentStatus { New, Processed, Deleted }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        decimal Sum { get; }
        PaymentStatus Status { get; }
        IPaymentType Type { get; }
        bool IsExternal { get; }
        bool IsPreliminary { get; }
        bool IsPrepay { get; }
        bool IsProcessedExternally { get; }
        bool IsFiscalizedExternally { get; }
    }

    public interface IPaymentDataContext { }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials { }
    public interface IUser { }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message);
        bool? ShowYesNoCancelPopup(string title, string message);
    }
}
