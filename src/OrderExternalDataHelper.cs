/*
 * Stores and reads one OrderToCheck record per order, serialized with Json.NET into the order's
 * external data under the key SbpPayMasterPlugin.PluginName. Reads find the order by id, fetch
 * that key and deserialize it; a missing order or empty data yields null rather than an exception.
 * Every write or delete opens its own edit session, queues one change and submits it with
 * credentials from Authenticate. GetOrdersToCheckList collects the records of the orders returned
 * by GetOrders(false, false) for the plug-in's checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LormeDor.Front.Plugin.SbpPayMaster.Properties;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

namespace LormeDor.Front.Plugin.SbpPayMaster.Models
{
    /// <summary>
    /// Keeps one invoice record per order, as JSON in the order's external data under the
    /// plug-in's name.
    /// </summary>
    public static class OrderExternalDataHelper
    {
        /// <summary>
        /// Returns null both when no order has this id and when the order holds no record.
        /// </summary>
        public static OrderToCheck GetOrderToCheck(Guid orderId)
        {
            var order = PluginContext.Operations.TryGetOrderById(orderId);
            return order == null ? null : GetOrderToCheck(order);
        }

        private static OrderToCheck GetOrderToCheck(IOrder order)
        {
            var data = PluginContext.Operations.TryGetOrderExternalDataByKey(order, SbpPayMasterPlugin.PluginName);
            return string.IsNullOrEmpty(data) ? null : JsonConvert.DeserializeObject<OrderToCheck>(data);
        }

        /// <summary>
        /// Serializes the whole record each time and writes it under the same key that
        /// GetOrderToCheck reads.
        /// </summary>
        public static void TryAddOrUpdate(IOrder order, OrderToCheck orderToCheck)
        {
            var editSession = PluginContext.Operations.CreateEditSession();
            editSession.AddOrderExternalData(SbpPayMasterPlugin.PluginName, JsonConvert.SerializeObject(orderToCheck), order);
            PluginContext.Operations.SubmitChanges(Authenticate(), editSession);
        }

        public static void DeleteOrderInfo(Guid orderId)
        {
            var order = PluginContext.Operations.TryGetOrderById(orderId);
            // Deletes only when a record exists, so orders without one need no edit session and no
            // PIN check.
            if (order == null || GetOrderToCheck(order) == null)
            {
                return;
            }

            var editSession = PluginContext.Operations.CreateEditSession();
            editSession.DeleteOrderExternalData(SbpPayMasterPlugin.PluginName, order);
            PluginContext.Operations.SubmitChanges(Authenticate(), editSession);
        }

        public static long GetOrderInvoiceNumber(Guid orderId)
        {
            // 0 means there is no order or no record. A number set by the OrderToCheck constructor
            // is never below 10000000000000, so 0 cannot be mistaken for one.
            return GetOrderToCheck(orderId)?.InvoiceNumber ?? 0;
        }

        /// <summary>
        /// Records of the open orders only; a closed order keeps its record for a refund.
        /// </summary>
        public static List<OrderToCheck> GetOrdersToCheckList()
        {
            // Drops orders without a record, so the list may be empty but never holds null.
            return PluginContext.Operations.GetOrders(false, false)
                .Select(GetOrderToCheck)
                .Where(x => x != null)
                .ToList();
        }

        /// <summary>
        /// Called once for each submit; credentials are not kept between calls.
        /// </summary>
        private static Resto.Front.Api.Data.Security.ICredentials Authenticate()
        {
            return PluginContext.Operations.AuthenticateByPin(Settings.Default.iikoUserPin);
        }
    }
}
