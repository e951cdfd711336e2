using System;

namespace LormeDor.Front.Plugin.SbpPayMaster.Models
{
    /// <summary>
    /// The invoice record of an order, kept in the order's external data.
    /// </summary>
    public class OrderToCheck
    {
        public Guid OrderId { get; set; }

        public int OrderNumber { get; set; }

        public decimal OrderResultSum { get; set; }

        /// <summary>
        /// The order id the gateway knows the invoice by: 14 digits taken from the order id, so
        /// a "55xx" prefix still fits in a long.
        /// </summary>
        public long InvoiceNumber { get; set; }

        public OrderToCheck(Guid orderId, int orderNumber, decimal orderResultSum)
        {
            OrderId = orderId;
            OrderNumber = orderNumber;
            OrderResultSum = orderResultSum;
            InvoiceNumber = 10000000000000L + (long)(BitConverter.ToUInt64(orderId.ToByteArray(), 0) % 10000000000000UL);
        }
    }
}
