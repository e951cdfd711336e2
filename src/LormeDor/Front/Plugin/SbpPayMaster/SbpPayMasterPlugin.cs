/*
 * Adds a PayMaster SBP payment QR code to delivery bill cheques in the Resto Front host and cleans
 * up stored invoice data when orders close. The constructor subscribes to host notifications. On
 * the main terminal only, it also registers the payment processor. It then loads the configured
 * forced payment type ids into a shared static list and calls Start, which reads the QR settings,
 * resolves the PayMaster payment type and starts the invoice status timer. When a bill cheque
 * prints, BillChequePrinting checks the order, creates or updates its OrderToCheck through
 * OrderExternalDataHelper, and AddQrToBillCheque gets QR text from PayMasterClient, which
 * CreateXElementQR wraps in cheque markup.
 */
using LormeDor.Front.Plugin.SbpPayMaster.Models;
using LormeDor.Front.Plugin.SbpPayMaster.Models.PayMaster;
using LormeDor.Front.Plugin.SbpPayMaster.Properties;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace LormeDor.Front.Plugin.SbpPayMaster
{
    /// <summary>
    /// Плагин реализует интеграцию проекта Resto.Front.Main и платежной системы PayMaster через СБП
    /// </summary>
    [PluginLicenseModuleId(21016318)]
    public class SbpPayMasterPlugin : IFrontPlugin
    {
        /// <summary>
        /// Set in Start, on the main terminal only, to the first active payment type bound to
        /// _paymentProcessor. OrderClosed compares payment types against its Id, and OrderClosed is
        /// subscribed only on that same terminal.
        /// </summary>
        public static IPaymentType PayMasterPaymentType;

        /// <summary>
        /// Shared client that AddQrToBillCheque asks for the QR text of an invoice.
        /// </summary>
        public static PayMasterApiClient PayMasterClient = new PayMasterApiClient();

        /// <summary>
        /// Read once from settings. When true, the order sum subtracts only payments of the forced
        /// types, and positive payments do not by themselves block the QR. When false, any
        /// non-deleted positive payment blocks the QR, and every payment is subtracted.
        /// </summary>
        public static readonly bool RemovePrepays = Settings.Default.removePrepays;
        /// <summary>
        /// Static defaults, replaced in Start only when the matching setting is one of the allowed
        /// values; CreateXElementQR writes them as qrcode attributes.
        /// </summary>
        private static string _qrSize = "small";
        private static string _qrCorrection = "medium";

        private PaymentProcessor _paymentProcessor;
        public const string PluginName = "PayMaster";

        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        /// <summary>
        /// Matched by exact name in AddQrToBillCheque; any value other than BeforeHeader,
        /// AfterHeader or BeforeFooter places the QR after the footer.
        /// </summary>
        private readonly string _qrLocation = Settings.Default.qrLocation;
        /// <summary>
        /// Evaluated once at construction; it decides whether the order-closed subscription,
        /// payment processor, payment type lookup and status timer are set up.
        /// </summary>
        private readonly bool _isMainTerminal = PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal;
        /// <summary>
        /// Replaced with a fresh cheque at the start of every BillChequePrinting call, so a QR
        /// built for one order is never returned for another.
        /// </summary>
        private BillCheque _billCheque = new BillCheque();
        /// <summary>
        /// Re-entry guard for OrderClosed; Guid.Empty means no order is being handled.
        /// </summary>
        private Guid _processingClosedOrderId = Guid.Empty;

        /// <summary>
        /// Orders in this list get no QR in BillChequePrinting; the list is emptied when the cafe
        /// session closes.
        /// </summary>
        public static List<Guid> StornedOrders = new List<Guid>();
        /// <summary>
        /// Filled by the constructor with configured ids that parse and match an existing payment
        /// type; used by both sum calculations when RemovePrepays is true.
        /// </summary>
        public static List<Guid> ForcedPaymentTypesIds = new List<Guid>();

        public SbpPayMasterPlugin()
        {
            try
            {
                // The global handlers only log and tag the exception's Data; Dispose removes them.
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

                // These two subscriptions are made on every terminal, main or not.
                _subscriptions.Add(PluginContext.Notifications.BillChequePrinting.Subscribe(BillChequePrinting));
                _subscriptions.Add(PluginContext.Notifications.CafeSessionClosing.Subscribe(CafeSessionClosing));

                if (_isMainTerminal)
                {
                    // Every change notification for a closed or deleted order passes this filter,
                    // so the same order can arrive repeatedly; OrderClosed guards against that.
                    _subscriptions.Add(PluginContext.Notifications.OrderChanged
                        .Where(e => e.Entity.Status == OrderStatus.Closed || e.Entity.Status == OrderStatus.Deleted)
                        .Select(x => x.Entity)
                        .Subscribe(OrderClosed));

                    _paymentProcessor = new PaymentProcessor();
                    // The returned IDisposable is kept in _subscriptions so that Dispose
                    // unregisters the payment system.
                    _subscriptions.Add(PluginContext.Operations.RegisterPaymentSystem(_paymentProcessor, false));
                }

                var paymentTypes = PluginContext.Operations.GetPaymentTypes();

                PluginContext.Log.Info("======= PaymentTypes =======\n" + string.Join("\n", paymentTypes.Select(x => $"{x.Id} - {x.Name}")));

                // Each id is checked on its own. Guid.Parse throws on malformed text, and an id
                // with no matching payment type throws too; both show an error message and skip
                // only that id. Guid.Empty is skipped silently.
                foreach (var forcedPaymentTypeId in Settings.Default.forcedPaymentsTypesIds)
                {
                    try
                    {
                        var paymentTypeId = Guid.Parse(forcedPaymentTypeId);
                        if (paymentTypeId == Guid.Empty)
                        {
                            continue;
                        }

                        if(!paymentTypes.Any(x => x.Id == paymentTypeId))
                        {
                            throw new Exception("Не удалось найти активный тип оплаты.");
                        }

                        ForcedPaymentTypesIds.Add(paymentTypeId);
                    }
                    catch (Exception ex)
                    {
                        PluginContext.Operations.AddErrorMessage("Ошибка при попытке проверить тип оплаты по Id(" + forcedPaymentTypeId + ").\n" + ex.Message, PluginName);
                        PluginContext.Log.Error($"{ex}");
                    }
                }

                // Start runs after _paymentProcessor has been created, because it looks up the
                // payment types bound to that processor.
                Start();
            }
            catch (Exception ex)
            {
                // A failure here is only logged, so subscriptions made before it stay active and
                // Start may never have run.
                PluginContext.Log.Error($"{ex}");
            }
        }

        private void CafeSessionClosing((IReceiptPrinter receiptPrinter, IViewManager viewManager) tuple)
        {
            StornedOrders.Clear();
        }

        /// <summary>
        /// Gives the stored invoice a new number when the amount left to pay differs from the saved
        /// one, so the next QR is requested under a different invoice number. The sum is computed
        /// exactly as in BillChequePrinting.
        /// </summary>
        private void CheckToUpdateOrderInvoiceNumber(OrderToCheck orderToCheck, IOrder order)
        {
            var orderResultSum = RemovePrepays ? order.ResultSum - order.Payments.Where(x=>ForcedPaymentTypesIds.Contains(x.Type.Id)).Sum(x=>x.Sum) : order.ResultSum - order.Payments.Sum(x=>x.Sum);
            if (orderToCheck.OrderResultSum != orderResultSum)
            {
                PluginContext.Log.Info($"For order №{orderToCheck.OrderNumber}(order sum:{orderToCheck.OrderResultSum}) order sum is changed to {orderResultSum}, change invoice number({orderToCheck.InvoiceNumber}).");
                orderToCheck.OrderResultSum = orderResultSum;
                // Worked example: invoice 12345678 does not start with 55, so it becomes
                // 550012345678. A second change reads the prefix 5500 and increments it, giving
                // 550112345678. After prefix 5599, the prefix becomes 5600, which no longer starts
                // with 55, so a further change prefixes 5500 to the whole number.
                string num = "5500";
                string invoiceLeft = orderToCheck.InvoiceNumber.ToString();
                //если инвойс начинается на 55, берем первые 4 цифры и прибавляем 1
                if (invoiceLeft.Substring(0, 2) == "55")
                {
                    num = (int.Parse(invoiceLeft.Substring(0, 4)) + 1).ToString();
                    invoiceLeft = invoiceLeft.Substring(4);
                }
                orderToCheck.InvoiceNumber = long.Parse(num + invoiceLeft);
                // Persists both the new sum and the new invoice number into the order's external
                // data.
                OrderExternalDataHelper.TryAddOrUpdate(order, orderToCheck);
                PluginContext.Log.Info($"For order №{orderToCheck.OrderNumber} changed invoce number to {orderToCheck.InvoiceNumber}.");
            }
        }

        /// <summary>
        /// Called by the host for each bill cheque print. It returns an empty cheque for storned
        /// orders, for orders whose payments block a QR, for non-delivery orders, and after an
        /// exception. Otherwise it returns a cheque that carries the QR.
        /// </summary>
        private BillCheque BillChequePrinting(Guid orderId)
        {
            try
            {
                _billCheque = new BillCheque();
                // The local empty cheque is what every early exit returns.
                var billCheque = new BillCheque();
                var order = PluginContext.Operations.GetOrderById(orderId);
                if (StornedOrders.Contains(orderId))
                {
                    PluginContext.Operations.AddWarningMessage("Невозможно сгенерировать QR для сторнированного заказа", PluginName);
                    PluginContext.Log.Warn($"Order #{order.Number} ({order.Id}) not cheked. Order was storned earlier");
                    return billCheque;
                }

                // With RemovePrepays true, positive payments pass the first check. Payments that
                // are processed or fiscalized externally, are a prepay, or are already processed
                // still block the QR.
                foreach (var payment in order.Payments.Where(x => x.Status != PaymentStatus.Deleted))
                {
                    if (!RemovePrepays && payment.Sum > 0)
                    {
                        PluginContext.Operations.AddWarningMessage($"В заказе #{order.Number} присутсвуют платежи\nQR-код на оплату не будет сгенерирован", PluginName);
                        PluginContext.Log.Warn($"Order #{order.Number} ({order.Id}) not cheked. Order has payments and is configured without the ability to delete them");
                        return billCheque;
                    }

                    if (payment.IsProcessedExternally ||
                        payment.IsFiscalizedExternally ||
                        payment.IsPrepay ||
                        payment.Status == PaymentStatus.Processed
                        )
                    {
                        PluginContext.Operations.AddWarningMessage($"В заказе #{order.Number} присутсвуют проведенные платежи\nQR-код на оплату не будет сгенерирован", PluginName);
                        PluginContext.Log.Warn($"Order #{order.Number} ({order.Id}) not cheked. Because order has payment \"{payment.Type.Name}\" processed externaly({payment.IsProcessedExternally}), fiscalized extarnaly({payment.IsFiscalizedExternally}), is prepay({payment.IsPrepay})");
                        return billCheque;
                    }
                }

                // Only delivery service and delivery courier orders get a QR. Other types return
                // the empty field cheque without any operator warning.
                if (order.OrderType.OrderServiceType != OrderServiceTypes.DeliveryService &&
                    order.OrderType.OrderServiceType != OrderServiceTypes.DeliveryCourier)
                {
                    PluginContext.Log.Warn($"Order #{order.Number} ({order.Id}) not cheked. Status \"{order.Status}\", type \"{order.OrderType.Name}\" ({order.OrderType.OrderServiceType})");
                    return _billCheque;
                }

                PluginContext.Log.Info($"Order №{order.Number} ({order.Id}) in status \"{order.Status}\". Type \"{order.OrderType.Name}\" ({order.OrderType.OrderServiceType})");

                // The first print stores a new OrderToCheck holding the amount left to pay. A
                // reprint reuses the stored one and renumbers the invoice only if that amount has
                // changed.
                var orderToCheck = OrderExternalDataHelper.GetOrderToCheck(order.Id);
                if (orderToCheck == null)
                {
                    // Example: ResultSum 1500, with a 500 payment of a forced type and a 200
                    // payment of another type, gives 1000 when RemovePrepays is true. When it is
                    // false, all payments are subtracted, but the loop above has already returned
                    // for any positive non-deleted payment.
                    var orderResultSum = RemovePrepays ? order.ResultSum - order.Payments.Where(x => ForcedPaymentTypesIds.Contains(x.Type.Id)).Sum(x => x.Sum) : order.ResultSum - order.Payments.Sum(x => x.Sum);
                    orderToCheck = new OrderToCheck(order.Id, order.Number, orderResultSum);
                    OrderExternalDataHelper.TryAddOrUpdate(order, orderToCheck);

                }
                else
                {
                    CheckToUpdateOrderInvoiceNumber(orderToCheck, order);
                }

                _billCheque = AddQrToBillCheque(_billCheque, orderToCheck);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{ex}");
            }

            return _billCheque;
        }

        /// <summary>
        /// Fills the passed cheque and returns it. If the client returns null or empty text, or
        /// throws, the cheque comes back without a QR. On a throw, the operator sees an error that
        /// either asks for a reprint or reports a storned order, when that text appears in the
        /// exception or its inner exception.
        /// </summary>
        private BillCheque AddQrToBillCheque(BillCheque billCheque, OrderToCheck orderToCheck)
        {
            try
            {
                PluginContext.Log.Info($"Try generate QR for order #{orderToCheck.OrderNumber}({orderToCheck.InvoiceNumber}) for the sum {orderToCheck.OrderResultSum}");
                string qr = PayMasterClient.GenerateQrCode(orderToCheck.InvoiceNumber, orderToCheck.OrderNumber, orderToCheck.OrderResultSum);
                if (!string.IsNullOrEmpty(qr))
                {
                    switch (_qrLocation)
                    {
                        case "BeforeHeader":
                            billCheque.BeforeHeader = CreateXElementQR(qr);
                            break;
                        case "AfterHeader":
                            billCheque.AfterHeader = CreateXElementQR(qr);
                            break;
                        case "BeforeFooter":
                            billCheque.BeforeFooter = CreateXElementQR(qr);
                            break;
                        case "AfterFooter":
                        // The AfterFooter case falls through to default, so unknown locations
                        // share its placement.
                        default:
                            billCheque.AfterFooter = CreateXElementQR(qr);
                            break;
                    }
                }
                PluginContext.Log.Info($"QR for order #{orderToCheck.OrderNumber}({orderToCheck.InvoiceNumber}) for the sum {orderToCheck.OrderResultSum} printed.");

            }
            catch (Exception ex)
            {
                var additionalMessage = "Повторите печать накладной.";
                if(ex.Message.Contains("Try get QR for storned order") || ex.InnerException != null && ex.InnerException.Message.Contains("Try get QR for storned order"))
                {
                    additionalMessage = "Невозможно сгенерировать QR для сторнированного заказа.";
                }
                PluginContext.Operations.AddErrorMessage("Не удалось сгенерировать QR.\n" + additionalMessage, "SBPPayMaster");
                PluginContext.Log.Error("Exception in generating QR:\n" + (ex.InnerException != null ? ex.InnerException.Message : ex.Message));
            }

            return billCheque;
        }

        /// <summary>
        /// Builds cheque markup with, in order: the caption from settings centered in f1, an np
        /// element, the QR text in a centered qrcode element using the current size and correction,
        /// and another np.
        /// </summary>
        public static XElement CreateXElementQR(string qr)
        {
            XElement docElem = new XElement("doc");
            XElement npElem = new XElement("np");
            docElem.Add(new XElement("center", new XElement("f1", Settings.Default.qrCaption)));
            docElem.Add(npElem);
            docElem.Add(new XElement("center", new XElement("qrcode", new XAttribute("size", _qrSize), new XAttribute("correction", _qrCorrection), qr)));
            // npElem already has a parent here, so LINQ to XML adds a copy, and the document ends
            // up with two separate np elements.
            docElem.Add(npElem);
            return docElem;
        }

        /// <summary>
        /// Runs on the main terminal for closed or deleted orders. When the order has no positive
        /// PayMaster payment but does have external data stored under PluginName, the stored
        /// invoice info is deleted.
        /// </summary>
        private void OrderClosed(IOrder order)
        {
            // Re-reads the order to get its current payments; null means the order no longer
            // exists, and nothing is done.
            order = PluginContext.Operations.TryGetOrderById(order.Id);

            if (order == null)
            {
                return;
            }

            // The guard holds a single id, so it only skips repeats of the order currently
            // recorded, not of earlier ones.
            if (_processingClosedOrderId == order.Id)
            {
                return;
            }
            _processingClosedOrderId = order.Id;

            // Blocks the notification thread for five seconds before the payments are read.
            Thread.Sleep(5000);

            try
            {
                PluginContext.Log.Info($"Order {order.Number}('{order.Id}') was closed");

                // Returning here skips the reset at the end of the method, so the field keeps this
                // order's id, and later notifications for the same order are skipped until a
                // different order passes through.
                if (order.Payments.Any(x => x.Type.Id == PayMasterPaymentType.Id && x.Sum > 0))
                {
                    return;
                }

                var orderInvoice = PluginContext.Operations.TryGetOrderExternalDataByKey(order, PluginName);
                if (!string.IsNullOrEmpty(orderInvoice))
                {
                    PluginContext.Log.Info("Order closed not through paymaster");
                    OrderExternalDataHelper.DeleteOrderInfo(order.Id);
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{ex}");
            }

            // Reached after the external data check, including when an exception was caught above.
            _processingClosedOrderId = Guid.Empty;
        }

        private void Start()
        {
            try
            {
                PluginContext.Log.Info("======= Is " + (_isMainTerminal ? "" : "NOT ") + "Main Terminal =======");

                // Listing open orders is diagnostic only. A failure while formatting one order is
                // logged, and the loop moves on to the next.
                var openOrders = PluginContext.Operations.GetOrders(false, false);
                var openOrdersMessage = "Open orders:";
                var openOrdersCount = 0;
                if (openOrders != null && openOrders.Count() > 0)
                {
                    foreach (var openOrder in openOrders)
                    {
                        try
                        {
                            openOrdersCount++;
                            var orderType = (openOrder is IDeliveryOrder) ? "Delivery order" : "Table order";
                            var deliveryId = (openOrder is IDeliveryOrder) ? "(" + (openOrder as IDeliveryOrder).DeliveryId + ")" : "";
                            openOrdersMessage += string.Format("\n{0}.{1}#{2} ({3}){4} - status \"{5}\", type \"{6}\" ({7})",
                                openOrdersCount, orderType, openOrder?.Number, openOrder?.Id, deliveryId, openOrder.Status,
                                    openOrder.OrderType?.Name, openOrder.OrderType?.OrderServiceType);
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Error($"{ex}");
                        }
                    }
                    PluginContext.Log.Info(openOrdersMessage);
                }
                else
                {
                    PluginContext.Log.Info("Cannot find open orders.");
                }

                PluginContext.Log.Info("Setting QR size and correction...");

                try
                {
                    // The setting is trimmed and lowercased before matching, so " Large " is
                    // accepted. An unmatched value keeps the default.
                    string qrSizeSetting = new List<string> { "tiny", "small", "normal", "large", "extralarge" }.FirstOrDefault(x => x == Settings.Default.qrSize.Trim().ToLower());
                    if (string.IsNullOrEmpty(qrSizeSetting))
                    {
                        PluginContext.Log.Info("Set to default, size can be one of the following: \"tiny\", \"small\", \"normal\", \"large\", \"extralarge\".");
                    }
                    else
                    {
                        _qrSize = qrSizeSetting;
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn($"{ex}");
                }

                try
                {
                    // Same rule as the size: trimmed, lowercased, matched against the allowed
                    // list, otherwise the default is kept.
                    string qrCorrectionSetting = new List<string> { "low", "medium", "high", "ultra" }.FirstOrDefault(x => x == Settings.Default.qrCorrection.Trim().ToLower());
                    if (string.IsNullOrEmpty(qrCorrectionSetting))
                    {
                        PluginContext.Log.Info("Set to default, correction can be one of the following: \"low\", \"medium\", \"high\", \"ultra\".");
                    }
                    else
                    {
                        _qrCorrection = qrCorrectionSetting;
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Warn($"{ex}");
                }

                PluginContext.Log.Info("qrSize = " + _qrSize + "  |  qrCorrection = " + _qrCorrection);

                if (_isMainTerminal)
                {
                    try
                    {
                        // Takes the first active payment type bound to the processor. If there is
                        // none, or the lookup throws, an error is shown and the host is asked to
                        // shut the plugin down.
                        PayMasterPaymentType = PluginContext.Operations.GetActivePaymentTypes(_paymentProcessor).FirstOrDefault();
                        if (PayMasterPaymentType == null)
                        {
                            PluginContext.Log.Error("It is necessary to set up an external payment type with the type \"" + _paymentProcessor.PaymentSystemName + "\"");
                            PluginContext.Operations.AddErrorMessage("Необходимо настроить внешний тип оплаты с типом \"" + _paymentProcessor.PaymentSystemName + "\". Плагин остановлен..", PluginName);
                            PluginContext.Shutdown("Plugin is not configured.");
                        }
                    }
                    catch (Exception)
                    {
                        PluginContext.Log.Error("Cannot find payment type with type \"" + _paymentProcessor.PaymentSystemName + "\"");
                        PluginContext.Operations.AddErrorMessage("Не найдень внешний тип оплаты с типом \"" + _paymentProcessor.PaymentSystemName + "\". Плагин остановлен..", PluginName);
                        PluginContext.Shutdown("Plugin is not configured.");
                    }
                    PluginContext.Log.Info("Used payment type: \"" + PayMasterPaymentType.Name + "\"");

                    // The invoice status timer is started only on the main terminal, after the
                    // payment type lookup.
                    CheckInvoicesStatusTimer.StartTimer();
                }

                // This notification is shown on every terminal once Start completes without an
                // exception.
                PluginContext.Operations.AddNotificationMessage("PayMaster плагин запущен!", PluginName);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{ex}");
            }
        }

        /// <summary>
        /// Logs the exception and attaches the restaurant's company name and the terminal group's
        /// name and id to its Data dictionary; nothing here marks the task exception observed.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            PluginContext.Log.Error("Unobserver exception in task scheduler", e.Exception);
            e.Exception.Data.Add("CompanyName", PluginContext.Operations.GetHostRestaurant().CompanyName);
            e.Exception.Data.Add("TerminalsGroupName", PluginContext.Operations.GetHostTerminalsGroup().Name);
            e.Exception.Data.Add("TerminalsGroupID", PluginContext.Operations.GetHostTerminalsGroup().Id);
            e.Exception.Data.Add("ExceptionType", "TaskScheduler_UnobservedTaskException");
        }

        /// <summary>
        /// Same tagging as the task handler, applied to the app domain's exception object, which is
        /// cast to Exception.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            PluginContext.Log.Error("Unhandled exception in app domain", (Exception)e.ExceptionObject);
            ((Exception)e.ExceptionObject).Data.Add("CompanyName", PluginContext.Operations.GetHostRestaurant().CompanyName);
            ((Exception)e.ExceptionObject).Data.Add("TerminalsGroupName", PluginContext.Operations.GetHostTerminalsGroup().Name);
            ((Exception)e.ExceptionObject).Data.Add("TerminalsGroupID", PluginContext.Operations.GetHostTerminalsGroup().Id);
            ((Exception)e.ExceptionObject).Data.Add("ExceptionType", "CurrentDomain_UnhandledException");
        }

        /// <summary>
        /// Выполняет действия по очистке плагина
        /// </summary>
        public void Dispose()
        {
            // Removes the global handlers first, then disposes every notification subscription and
            // the payment system registration kept in _subscriptions.
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException;
            foreach (var subscription in _subscriptions)
            {
                subscription.Dispose();
            }
        }

    }
}
