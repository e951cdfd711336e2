/*
 * Implements a payment processor that accepts payments silently without any gateway call, while
 * refunds go through the PayMaster client using the invoice number stored for the order. Both
 * return entry points check the order id and then hand off to Return. Return looks up the order,
 * reads its invoice number and polls TryRefundOrderPayment while the gateway reports the refund as
 * in process. Yes/No/Cancel popups let the cashier keep trying, refund only in the front, or
 * cancel, which throws OperationCanceledException. Orders that leave Return normally are added to
 * SbpPayMasterPlugin.StornedOrders.
 */
using System;

using LormeDor.Front.Plugin.SbpPayMaster.Models;

using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;



namespace LormeDor.Front.Plugin.SbpPayMaster
{
    public class PaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        #region IPaymentProcessor members


        public string PaymentSystemKey => "SPB PayMaster";

        public string PaymentSystemName => "SPB PayMaster API";

        /// <summary>
        /// Returns true for every sum, order and payment type; the interactive Pay below throws,
        /// and PaySilently does nothing.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return true;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void Dispose()
        {
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            
        }

        /// <summary>
        /// Returns false for every order and payment item, and no editing is done here.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            throw new NotImplementedException("Cannot paid by this method");
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Without an order id there is no invoice number to look up, so the refund is left to
            // the cashier. The method returns without calling Return or touching StornedOrders.
            if (!orderId.HasValue)
            {
                PluginContext.Log.Info("Order without id returned only in IIKO.");
                viewManager.ShowOkPopup("СПБ PayMaster", "Ошибка при возврате оплаты по заказу. Необходимо вручную произвести возврат средств в личном кабинете PayMaster.");
                return;
            }

            Return(sum, orderId.Value, viewManager);
        }

        /// <summary>
        /// Same check and hand-off as ReturnPayment; the order id is still required even on this
        /// order-less path.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            if (!orderId.HasValue)
            {
                PluginContext.Log.Info("Order without id returned only in IIKO.");
                viewManager.ShowOkPopup("СПБ PayMaster", "Ошибка при возврате оплаты по заказу. Необходимо вручную произвести возврат средств в личном кабинете PayMaster.");
                return;
            }

            Return(sum, orderId.Value, viewManager);
        }
        #endregion

        /// <summary>
        /// Refunds sum through the gateway for the order's stored invoice number. It ends normally
        /// after a success, a declined refund, a missing invoice number or the cashier's No, and
        /// each of these adds the order to StornedOrders. A missing order returns early without
        /// adding it, and the cashier's Cancel throws OperationCanceledException.
        /// </summary>
        private void Return(decimal sum, Guid orderId, IViewManager viewManager)
        {
            // Nullable because it holds the popup answer: true repeats the outer loop and false
            // ends it. Null means cancel, and the loop check never sees it because that path
            // throws.
            bool? toRetry = false;

            do
            {
                try
                {
                    var order = PluginContext.Operations.TryGetOrderById(orderId);

                    if (order == null)
                    {
                        PluginContext.Log.Info("Order is null and returned only in IIKO.");
                        viewManager.ShowOkPopup("СПБ PayMaster", "Ошибка при возврате оплаты по заказу. Необходимо вручную произвести возврат средств в личном кабинете PayMaster.");
                        return;
                    }

                    PluginContext.Log.Info($"Returning payment ({order.Number})");

                    var refundStatus = String.Empty;
                    // Zero means no invoice number is stored for the order, so no gateway refund
                    // can be tried; break skips straight to StornedOrders.Add.
                    var paymentId = OrderExternalDataHelper.GetOrderInvoiceNumber(orderId);
                    if (paymentId == 0)
                    {
                        PluginContext.Log.Info($"Order ({order.Number}) returned only in IIKO.");
                        viewManager.ShowOkPopup("СПБ PayMaster", $"Ошибка при возврате оплаты по заказу({order.Number}). Необходимо вручную произвести возврат средств в личном кабинете PayMaster.");

                        break;
                    }

                    // Counts refund attempts in this polling round; the cashier is prompted on the
                    // tenth attempt.
                    var retry = 0;
                    toRetry = false;

                    do
                    {
                        ++retry;

                        refundStatus = String.Empty;

                        // The call sets refundStatus. On success the break ends polling, and
                        // because toRetry is false the outer loop ends too.
                        if (SbpPayMasterPlugin.PayMasterClient.TryRefundOrderPayment(paymentId, order.Number, sum, out refundStatus))
                        {
                            PluginContext.Log.Info($"Payment returned successfuly ({order.Number})");
                            break;
                        }

                        // Only an in-process status is polled again; any other failure status ends
                        // the gateway refund at once.
                        if (refundStatus != "RefundInProcess")
                        {
                            viewManager.ShowOkPopup("СПБ PayMaster", $"Возврат средств через СБП отменен. Необходимо вручную произвести возврат средств в личном кабинете PayMaster.");
                            PluginContext.Log.Warn($"Order ({order.Number}) returned only in IIKO.");

                            break;
                        }

                        // Timing example: attempts 1 to 9 each fail in process and sleep 2000 ms,
                        // so the prompt appears after about 18 seconds plus the time of ten
                        // gateway calls.
                        if (retry == 10)
                        {
                            toRetry = viewManager.ShowYesNoCancelPopup("СПБ PayMaster",
                                    $"Ошибка при возврате оплаты по заказу({order.Number}), статус операции \"{refundStatus}\". " +
                                    "Проверьте баланс в личном кабинете PayMaster и/или повторите попытку. " +
                                    "Повторить попытку?\n" +
                                    "\"Да\" - повторить попытку вернуть оплату через СБП;\n" +
                                    "\"Нет\" - произвести возврат только в iiko;\n" +
                                    "\"Отмена\" - отменить операцию возврата;");

                            // OperationCanceledException passes the catch filter below, so it
                            // leaves Return and skips StornedOrders.Add.
                            if (toRetry == null)
                            {
                                PluginContext.Log.Warn(string.Format("Order ({0}) payment is not returned.", order.Number));
                                throw new OperationCanceledException("Операция отменена");
                            }
                            if (toRetry.Value)
                            {
                                // Continue jumps to the while check. refundStatus is still
                                // "RefundInProcess" here, so polling restarts with a fresh count
                                // of 10; toRetry is reset so the outer loop ends with the polling.
                                retry = 0;
                                toRetry = false;

                                continue;
                            }

                            viewManager.ShowOkPopup("СПБ PayMaster", $"Возврат средств через СБП отменен. Необходимо вручную произвести возврат средств в личном кабинете PayMaster.");
                            PluginContext.Log.Warn($"Order ({order.Number}) returned only in IIKO.");
                            break;
                        }

                        // Waits between polls while the gateway still reports the refund as in
                        // process.
                        System.Threading.Thread.Sleep(2000);
                    }
                    while (refundStatus == "RefundInProcess");
                }
                catch (Exception exception) when (!(exception is OperationCanceledException))
                {
                    // Any failure but the cashier's cancel, including a missing gateway response,
                    // lets the cashier retry the whole lookup and refund.
                    toRetry = viewManager.ShowYesNoCancelPopup("СПБ PayMaster",
                              $"Ошибка при возврате оплаты по заказу, {exception.Message}. " +
                              "Повторить попытку?\n" +
                              "\"Да\" - повторить попытку вернуть оплату через СБП;\n" +
                              "\"Нет\" - произвести возврат только в iiko;\n" +
                              "\"Отмена\" - отменить операцию возврата;");

                    if (toRetry == null)
                    {
                        PluginContext.Log.Warn($"Order payment is not returned.\n {exception}");
                        throw new OperationCanceledException("Операция отменена");
                    }
                    // In a do-while, continue jumps to the while check, which now sees true and
                    // runs the order lookup and refund again from the start.
                    if (toRetry.Value)
                    {
                        continue;
                    }

                    // No: ends the loop and still adds the order to StornedOrders, though no
                    // gateway refund happened.
                    viewManager.ShowOkPopup("СПБ PayMaster", $"Возврат средств через СБП отменен. Необходимо вручную произвести возврат средств в личном кабинете PayMaster.");
                    PluginContext.Log.Warn("Order returned only in IIKO.");
                    break;
                }
            }
            while (toRetry.Value);


            // Reached after every normal exit from the loops, whether the gateway refund succeeded
            // or was left to the cashier.
            SbpPayMasterPlugin.StornedOrders.Add(orderId);
        }
    }
}
