/*
 * Polls the payment service on a timer for the status of invoices tied to tracked POS orders, and
 * applies each result to its order. StartTimer creates the timer. Each tick reads the tracked
 * order list, fetches the status of all their invoices in one call, and walks the returned
 * invoices. A paid invoice puts its amount on the order as a payment. The order is then either
 * paid, or, for a courier delivery with delivery closing on, marked delivered and closed through
 * the transport API client. A signed invoice only ends tracking. The static fields are shared by
 * every tick, and _isWorking makes a tick return at once while another is running.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Timers;
using LormeDor.Front.Plugin.SbpPayMaster.Models.PayMaster.DTOs;
using LormeDor.Front.Plugin.SbpPayMaster.Models.Transport.DTOs;
using LormeDor.Front.Plugin.SbpPayMaster.Models.Transport.DTOs.Requests;
using LormeDor.Front.Plugin.SbpPayMaster.Models.Transport.DTOs.Responses;
using LormeDor.Front.Plugin.SbpPayMaster.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Extensions;
using Settings = LormeDor.Front.Plugin.SbpPayMaster.Properties.Settings;

namespace LormeDor.Front.Plugin.SbpPayMaster.Models
{
    public class CheckInvoicesStatusTimer
    {
        /// <summary>
        /// Created in StartTimer only when the closeDeliveryOrder setting is on. Its only use,
        /// closing courier deliveries, sits behind the same setting, so it stays null otherwise.
        /// Constructing it fetches a token at once, so a failure there throws out of StartTimer
        /// before the timer is created.
        /// </summary>
        private static TransportApiClient _transportApiClient;

        private static System.Timers.Timer _timer;

        /// <summary>
        /// Set for the whole of a tick and cleared in the handler's finally block. A tick that
        /// fires while the previous one is still running therefore returns without processing the
        /// same orders again.
        /// </summary>
        public static bool _isWorking = false;

        /// <summary>
        /// Authenticated once, by the user PIN from settings, when the class is first used. Every
        /// payment change, pay call and edit-session submit in the handler runs under these
        /// credentials.
        /// </summary>
        private static ICredentials _credentials = PluginContext.Operations.AuthenticateByPin(Settings.Default.iikoUserPin);

        /// <summary>
        /// Call this to begin polling. Without a SynchronizingObject, the Elapsed event runs on a
        /// thread-pool thread, so the handler works off the POS UI thread and its Thread.Sleep
        /// pauses block only that thread.
        /// </summary>
        public static void StartTimer()
        {
            if (Settings.Default.closeDeliveryOrder) _transportApiClient = new TransportApiClient();
            // The setting is in seconds and the timer takes milliseconds: a value of 30 gives
            // 30000 ms. AutoReset fires again even if the previous tick is still running; such a
            // tick is skipped while _isWorking is set.
            _timer = new System.Timers.Timer(Settings.Default.requestsTimeOut * 1000);
            _timer.Elapsed += OnTimedEvent;
            _timer.AutoReset = true;
            _timer.Enabled = true;
            PluginContext.Log.Info("!!!! ------ Check transactions timer started ------ !!!!");
        }

        /// <summary>
        /// Runs one polling pass. A failure for a single invoice is caught inside the per-invoice
        /// loop, shown in the POS and logged, and the remaining invoices are still processed. Only
        /// failures that escape that loop reach the outer catch, such as loading the list or
        /// fetching the statuses.
        /// </summary>
        private static void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // A tick that finds the flag set does nothing at all. The orders are picked up by the
            // first tick after the running one finishes.
            if (_isWorking)
                return;
            _isWorking = true;
            try
            {
                // A null or empty list ends the tick early. The return still passes through
                // finally, so _isWorking is cleared.
                var ordersToCheck = OrderExternalDataHelper.GetOrdersToCheckList();
                if (ordersToCheck == null || ordersToCheck.Count() < 1)
                    return;

                PluginContext.Log.Info($"Trying to check invoces...");
                // One request covers every tracked invoice number. Each returned invoice is
                // matched back to its tracked order by comparing the invoice's OrderId with the
                // tracked InvoiceNumber.
                var invoices =
                    SbpPayMasterPlugin.PayMasterClient.GetInvocesStatus(ordersToCheck.Select(x => x.InvoiceNumber)
                        .ToList());

                // Each invoice is tried up to 5 times while the POS reports the edit session objects
                // as locked; a later tick tries again. The 3-second pause runs only between
                // attempts, never before the first.
                foreach (var invoice in invoices)
                {
                    // Declared outside the retry loop so the catch block can name the order in its
                    // messages. orderNumber stays 0 if the lookup of the tracked order throws on
                    // the first attempt. orderId stays Guid.Empty unless a paid order was loaded.
                    Guid orderId = Guid.Empty;
                    long orderNumber = 0;
                    string responseError = string.Empty;
                    int attempt = 0;
                    do
                    {
                        if (attempt != 0)
                        {
                            Thread.Sleep(3000);
                        }

                        attempt++;
                        try
                        {
                            // Cleared at the start of every attempt so the loop condition sees
                            // only the latest attempt's error. A success after a locked attempt
                            // therefore ends the retries.
                            responseError = string.Empty;
                            // First throws when no tracked order carries this invoice number. The
                            // inner catch then shows that message, and since it is not the lock
                            // message, no retry follows.
                            var orderToCheck = ordersToCheck.First(x => x.InvoiceNumber == invoice.OrderId);
                            orderNumber = orderToCheck.OrderNumber;
                            PluginContext.Log.Info(
                                $@"Invoce {invoice.OrderId} ({orderToCheck.OrderNumber}) has status {invoice.StateStr}({invoice.State})");
                            IOrder order;
                            // Only PAID and SIGNED are acted on. Any other state leaves the order
                            // tracked, so it is checked again on the next tick.
                            switch (invoice.State)
                            {
                                case (int) Invoce.InvoceStates.PAID:
                                {
                                    // A missing order is only logged. Its external data is kept,
                                    // so the invoice comes up again on every tick.
                                    order = PluginContext.Operations.TryGetOrderById(orderToCheck.OrderId);
                                    if (order == null)
                                    {
                                        PluginContext.Log.Info(
                                            $"There is no order with number {orderToCheck.OrderNumber}('{orderToCheck.OrderId}').");
                                        break;
                                    }

                                    orderId = order.Id;

                                    // A deleted or closed order takes no payment, and removing its
                                    // external data stops further checks of this invoice. This is
                                    // also where an order paid on an earlier tick stops being
                                    // tracked, once its status reads Closed.
                                    if (order.Status == OrderStatus.Deleted)
                                    {
                                        PluginContext.Log.Info(
                                            "The order was previously deleted. Deleting order external data.");
                                        OrderExternalDataHelper.DeleteOrderInfo(orderId);
                                        break;
                                    }

                                    if (order.Status == OrderStatus.Closed)
                                    {
                                        PluginContext.Log.Info(
                                            "The order was previously closed. Deleting order external data.");
                                        OrderExternalDataHelper.DeleteOrderInfo(orderId);
                                        break;
                                    }


                                    // The payment is booked for the amount the payment service
                                    // reports, not for the order total.
                                    decimal newSum = invoice.Amount;
                                    // Payments of the forced payment types are left out, so they
                                    // are neither deleted nor chosen as the payment to edit. When
                                    // Payments is null the list is null, and the branches below
                                    // treat that like an empty list.
                                    var orderPayments = order.Payments
                                        ?.Where(x => !SbpPayMasterPlugin.ForcedPaymentTypesIds.Contains(x.Type.Id))
                                        .ToList();

                                    // Both branches follow the same steps. A delivery order gets a
                                    // preliminary payment item, while any other order gets a
                                    // regular payment item.
                                    switch (order)
                                    {
                                        case IDeliveryOrder deliveryOrder:
                                        {
                                            // With RemovePrepays set and other payments present,
                                            // all of them are removed first and one payment of the
                                            // invoice amount replaces them. Example: prepayments
                                            // of 300 and 700 with an invoice of 1000 end as a
                                            // single payment of 1000.
                                            if (orderPayments != null && orderPayments.Count > 0 &&
                                                SbpPayMasterPlugin.RemovePrepays)
                                            {
                                                PluginContext.Log.Info(
                                                    $"Deleting order payments({orderPayments.Count})");
                                                foreach (var payment in orderPayments)
                                                {
                                                    try
                                                    {
                                                        // The delete call is chosen by the kind of payment.
                                                        // An external payment not yet processed or
                                                        // fiscalized externally comes first, then a
                                                        // preliminary payment, and anything else is an
                                                        // ordinary payment item.
                                                        if (payment.IsExternal && !payment.IsProcessedExternally &&
                                                            !payment.IsFiscalizedExternally)
                                                        {
                                                            PluginContext.Operations.DeleteExternalPaymentItem(payment,
                                                                order, _credentials);
                                                        }
                                                        else if (payment.IsPreliminary)
                                                        {
                                                            PluginContext.Operations
                                                                .DeletePreliminaryPaymentItem(payment,
                                                                    order as IDeliveryOrder, _credentials);
                                                        }
                                                        else
                                                        {
                                                            PluginContext.Operations.DeletePaymentItem(payment, order,
                                                                _credentials);
                                                        }

                                                        // The order is reloaded after each deletion, so the
                                                        // next delete and the final add work on its current
                                                        // state rather than on the order object read before
                                                        // the change.
                                                        order = PluginContext.Operations.GetOrderById(order.Id);
                                                        PluginContext.Log.Info(
                                                            $"Deleted payment {payment.Sum} ({payment.Type.Name})");
                                                    }
                                                    catch (Exception exception)
                                                    {
                                                        // The lock error is rethrown so it escapes this
                                                        // per-payment catch and reaches the per-invoice
                                                        // catch, which retries the whole invoice.
                                                        if (exception.Message.Contains(
                                                            "One or more objects used in edit session are already in use"))
                                                        {
                                                            throw new Exception(exception.Message);
                                                        }

                                                        // Any other failure is logged and shown as an error
                                                        // naming the order, and the loop moves on to the
                                                        // next payment. The new payment is still added
                                                        // afterwards.
                                                        PluginContext.Log.Error(
                                                            $"Can not delete payment {payment.Sum} ({payment.Type.Name}) - {exception}");
                                                        PluginContext.Operations.AddErrorMessage(
                                                            string.Format("В заказе №{0} содержится проведенная оплата",
                                                                order.Number), "SBPPayMaster");
                                                    }
                                                }

                                                // Added even when a deletion above failed, so the
                                                // order can then carry both the undeleted payment
                                                // and this new one.
                                                PluginContext.Operations.AddPreliminaryPaymentItem(
                                                    newSum, null, SbpPayMasterPlugin.PayMasterPaymentType,
                                                    order as IDeliveryOrder, _credentials);
                                                PluginContext.Log.Info(
                                                    $"Payment added  {newSum} ({SbpPayMasterPlugin.PayMasterPaymentType.Name})");
                                            }
                                            else
                                            {
                                                // Without RemovePrepays, an existing payment of the
                                                // PayMaster type is reused. It is compared with the
                                                // order total, not with the invoice amount. Example:
                                                // a total of 1000 with a payment of 800 sets the
                                                // payment to the invoice amount, while a payment
                                                // already at 1000 is left as it is.
                                                var editedPayment = orderPayments?.FirstOrDefault(p =>
                                                    p.Type.Id == SbpPayMasterPlugin.PayMasterPaymentType.Id);
                                                if (editedPayment != null)
                                                {
                                                    if (order.ResultSum == editedPayment.Sum)
                                                    {
                                                        PluginContext.Log.Info(
                                                            $"Payment \"{SbpPayMasterPlugin.PayMasterPaymentType.Name}\" sum =  order.ResultSum");
                                                    }
                                                    else
                                                    {
                                                        // The existing payment is set to the invoice amount,
                                                        // so a paid sum is never booked twice.
                                                        PluginContext.Operations.ChangePaymentItemSum(
                                                            newSum,
                                                            editedPayment: editedPayment,
                                                            baseOrder: order,
                                                            credentials: _credentials);
                                                        PluginContext.Log.Info(
                                                            $"Payment \"{SbpPayMasterPlugin.PayMasterPaymentType.Name}\" changed sum to {newSum}");
                                                    }
                                                }
                                                else
                                                {
                                                    // With no payment of this type yet, a new
                                                    // preliminary payment of the invoice amount is
                                                    // added.
                                                    PluginContext.Operations.AddPreliminaryPaymentItem(newSum, null,
                                                        SbpPayMasterPlugin.PayMasterPaymentType,
                                                        order as IDeliveryOrder, _credentials);
                                                    PluginContext.Log.Info(
                                                        $"Payment added  {newSum} ({SbpPayMasterPlugin.PayMasterPaymentType.Name})");
                                                }
                                            }

                                            break;
                                        }
                                        // Same flow as the delivery branch, except that the
                                        // replacement or new payment is added with AddPaymentItem
                                        // on the order itself.
                                        default:
                                        {
                                            if (orderPayments != null && orderPayments.Count > 0 &&
                                                SbpPayMasterPlugin.RemovePrepays)
                                            {
                                                PluginContext.Log.Info(
                                                    $"Deleting order payments({orderPayments.Count})");
                                                foreach (var payment in orderPayments)
                                                {
                                                    try
                                                    {
                                                        if (payment.IsExternal && !payment.IsProcessedExternally &&
                                                            !payment.IsFiscalizedExternally)
                                                        {
                                                            PluginContext.Operations.DeleteExternalPaymentItem(payment,
                                                                order, _credentials);
                                                        }
                                                        else if (payment.IsPreliminary)
                                                        {
                                                            PluginContext.Operations
                                                                .DeletePreliminaryPaymentItem(payment,
                                                                    order as IDeliveryOrder, _credentials);
                                                        }
                                                        else
                                                        {
                                                            PluginContext.Operations.DeletePaymentItem(payment, order,
                                                                _credentials);
                                                        }

                                                        order = PluginContext.Operations.GetOrderById(order.Id);
                                                        PluginContext.Log.Info(
                                                            $"Deleted payment {payment.Sum} ({payment.Type.Name})");
                                                    }
                                                    catch (Exception exception)
                                                    {
                                                        if (exception.Message.Contains(
                                                            "One or more objects used in edit session are already in use"))
                                                        {
                                                            throw new Exception(exception.Message);
                                                        }

                                                        PluginContext.Log.Error(
                                                            $"Can not delete payment {payment.Sum} ({payment.Type.Name})\n{exception}");
                                                        PluginContext.Operations.AddErrorMessage(
                                                            string.Format("В заказе №{0} содержится проведенная оплата",
                                                                order.Number), "SBPPayMaster");
                                                    }
                                                }

                                                PluginContext.Operations.AddPaymentItem(newSum, null,
                                                    SbpPayMasterPlugin.PayMasterPaymentType, order, _credentials);
                                                PluginContext.Log.Info(
                                                    $"Payment added  {newSum} ({SbpPayMasterPlugin.PayMasterPaymentType.Name})");
                                            }
                                            else
                                            {
                                                var editedPayment = orderPayments?.FirstOrDefault(p =>
                                                    p.Type.Id == SbpPayMasterPlugin.PayMasterPaymentType.Id);
                                                if (editedPayment != null)
                                                {
                                                    if (order.ResultSum == editedPayment.Sum)
                                                    {
                                                        PluginContext.Log.Info(
                                                            $"Payment \"{SbpPayMasterPlugin.PayMasterPaymentType.Name}\" sum =  order.ResultSum");
                                                    }
                                                    else
                                                    {
                                                        PluginContext.Operations.ChangePaymentItemSum(
                                                            newSum,
                                                            editedPayment: editedPayment,
                                                            baseOrder: order,
                                                            credentials: _credentials);
                                                        PluginContext.Log.Info(
                                                            $"Payment \"{SbpPayMasterPlugin.PayMasterPaymentType.Name}\" changed sum to {newSum}");
                                                    }
                                                }
                                                else
                                                {
                                                    PluginContext.Operations.AddPaymentItem(newSum, null,
                                                        SbpPayMasterPlugin.PayMasterPaymentType, order, _credentials);
                                                    PluginContext.Log.Info(
                                                        $"Payment added  {newSum} ({SbpPayMasterPlugin.PayMasterPaymentType.Name})");
                                                }
                                            }

                                            break;
                                        }
                                    }

                                    // Reloaded by the id saved above after the payment changes, so
                                    // the delivery status checks and the pay call see the updated
                                    // order.
                                    order = PluginContext.Operations.GetOrderById(orderId);
                                    var delivery = order as IDeliveryOrder;
                                    // A courier delivery with closeDeliveryOrder on is finished by
                                    // a status change and the transport API. Every other order is
                                    // paid in the POS in the else branch.
                                    if (delivery != null && order.OrderType.OrderServiceType ==
                                        Resto.Front.Api.Data.Organization.OrderServiceTypes.DeliveryCourier &&
                                        Settings.Default.closeDeliveryOrder)
                                    {
                                        // These comparisons rely on the order of the
                                        // DeliveryStatus values. Before ON_WAY there is only a
                                        // warning asking for the order to be sent; the order stays
                                        // tracked and is tried again on the next tick. A status
                                        // equal to DELIVERED matches no branch.
                                        if (delivery.DeliveryStatus < DeliveryStatus.ON_WAY)
                                        {
                                            PluginContext.Operations.AddWarningMessage(
                                                string.Format(
                                                    "Не могу перевести заказ №{0} в статус \"Доставлен\"\nПереведите заказ в статус \"Отправлен\"",
                                                    order.Number), "SBPPayMaster");
                                        }
                                        else if (delivery.DeliveryStatus == DeliveryStatus.ON_WAY)
                                        {
                                            // Marks the delivery delivered and stamps its actual
                                            // delivery time with the current local time. Both
                                            // changes go in one edit session, submitted under the
                                            // plugin credentials.
                                            var editSession = PluginContext.Operations.CreateEditSession();
                                            editSession.SetDeliveryDelivered(delivery);
                                            editSession.ChangeDeliveryActualDeliverTime(DateTime.Now.ToLocalTime(),
                                                delivery);
                                            PluginContext.Operations.SubmitChanges(_credentials, editSession);
                                            PluginContext.Log.Info("Order responseTransaction changed to delivered");
                                        }
                                        else if (delivery.DeliveryStatus > DeliveryStatus.DELIVERED)
                                        {
                                            // Past DELIVERED the order can no longer be moved, so
                                            // after the warning its external data is removed and
                                            // it is not checked again.
                                            PluginContext.Operations.AddWarningMessage(
                                                string.Format(
                                                    "Не могу перевести заказ №{0} в статус \"Доставлен\".\nЗаказ закрыт или отменен",
                                                    order.Number), "SBPPayMaster");
                                            PluginContext.Log.Info(
                                                $"Deleting order #{orderNumber} external data. Order status = {delivery.DeliveryStatus}");
                                            OrderExternalDataHelper.DeleteOrderInfo(orderId);
                                        }
                                    }
                                    else
                                    {
                                        // Pays the order as just reloaded. A lock error is
                                        // rethrown to the per-invoice catch for a retry. Any other
                                        // failure is only logged, and the order stays tracked.
                                        order = PluginContext.Operations.GetOrderById(orderId);
                                        try
                                        {
                                            PluginContext.Operations.PayOrder(_credentials, order, null);
                                            PluginContext.Log.Info("Order is paied");
                                        }
                                        catch (Exception ex)
                                        {
                                            if (ex.Message.Contains(
                                                "One or more objects used in edit session are already in use"))
                                            {
                                                throw new Exception(ex.Message);
                                            }

                                            PluginContext.Log.Error($"{ex}");
                                        }
                                    }

                                    // Runs for every courier delivery while closing is enabled,
                                    // whichever delivery status branch was taken above. The
                                    // transport API is asked to close the delivery by its
                                    // DeliveryId.
                                    if (order is IDeliveryOrder &&
                                        order.OrderType.OrderServiceType ==
                                        Resto.Front.Api.Data.Organization.OrderServiceTypes.DeliveryCourier &&
                                        Settings.Default.closeDeliveryOrder)
                                    {
                                        PluginContext.Log.Info("Closing order by apiTransport.");
                                        var response =
                                            _transportApiClient.CloseDeliveryOrderByID(
                                                (order as IDeliveryOrder).DeliveryId);
                                        // A null response means the close request did not return
                                        // OK, and the client has already logged the body. No
                                        // polling happens then.
                                        if (response != null)
                                        {
                                            // Closing runs as a command whose returned correlation
                                            // id is polled up to 10 times. InProgress waits one
                                            // second and polls again. Error ends the loop with a
                                            // warning, and any other state ends it as closed.
                                            int tries = 0;
                                            do
                                            {
                                                tries++;
                                                var responseStatus =
                                                    _transportApiClient.CheckOrdersStatus(response.CorrelationId);
                                                if (responseStatus == null)
                                                {
                                                    PluginContext.Log.Warn(
                                                        $"Cannot close order - check status return null");
                                                    // continue jumps to the while condition, so a null
                                                    // status still uses up one of the 10 tries, with no
                                                    // pause before the next.
                                                    continue;
                                                }

                                                if (responseStatus.State == "Error")
                                                {
                                                    PluginContext.Log.Warn(
                                                        $"Cannot close order - {responseStatus.Exception.Message}");

                                                    break;
                                                }
                                                else if (responseStatus.State == "InProgress")
                                                {
                                                    PluginContext.Log.Warn("Operations statis is inProgress - " +
                                                                           JsonConvert.SerializeObject(
                                                                               responseStatus));
                                                    Thread.Sleep(1000);
                                                }
                                                else
                                                {
                                                    PluginContext.Log.Info($"Closed.");
                                                    break;
                                                }
                                            } while (tries < 10);
                                        }
                                    }

                                    break;
                                }
                                // A signed invoice only ends tracking of the order; no payment is
                                // added.
                                case (int) Invoce.InvoceStates.SIGNED:
                                {
                                    PluginContext.Log.Info(
                                        $"Deleting order #{orderNumber} external data.");
                                    OrderExternalDataHelper.DeleteOrderInfo(orderToCheck.OrderId);
                                    break;
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            // Known messages become specific POS error messages: a delivery not
                            // yet on its way, no open personal shift for the configured PIN user,
                            // or objects held by another edit session. Anything else is shown as
                            // is. Every error is also logged.
                            responseError = exception.Message;
                            if (responseError.Contains("Can deliver only if delivery is OnWay"))
                            {
                                PluginContext.Operations.AddErrorMessage(
                                    string.Format(
                                        "Не могу добавить внешний платеж СБП, необходимо сменить статус заказа №{0} на \"Отправлен\"",
                                        orderNumber), "SBPPayMaster");
                            }
                            else if (responseError.Contains("У Вас не открыта личная смена."))
                            {
                                PluginContext.Operations.AddErrorMessage(
                                    "Необходимо открыть личную смену у пользователя с пинкодом '" +
                                    Settings.Default.iikoUserPin + "'", "SBPPayMaster");
                            }
                            else if (responseError.Contains(
                                "One or more objects used in edit session are already in use"))
                            {
                                PluginContext.Operations.AddErrorMessage(
                                    $"Не могу добавить внешний платеж СБП, необходимо выйти из-за заказа №{orderNumber}",
                                    "SBPPayMaster");
                            }
                            else
                            {
                                PluginContext.Operations.AddErrorMessage(responseError, "SBPPayMaster");
                            }

                            PluginContext.Log.Error($"{exception}");
                        }
                    } while (responseError.Contains("One or more objects used in edit session are already in use") && attempt < 5);
                }
            }
            catch (Exception exception)
            {
                // Reached when loading the tracked orders or the invoice statuses fails, or the
                // invoice loop itself throws. The error is logged and the tick ends.
                PluginContext.Log.Error($"{exception}");
            }
            finally
            {
                // Cleared on every exit path, the early return included, so later ticks are not
                // blocked.
                _isWorking = false;
            }
        }
    }
}
