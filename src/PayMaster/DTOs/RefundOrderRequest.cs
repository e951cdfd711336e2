/*
 * Builds the XML body for refunding an order payment: reqn and sign at the root, and a refundorder
 * element with posid, order id and amount. Unlike the cancel request, the nested posid comes from
 * the terminalId argument, not from settings.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.Plugin.SbpPayMaster.Models.PayMaster.DTOs {
    [XmlRoot(ElementName = "w3s.request")]
    public class RefundOrderRequest {

        [XmlElement(ElementName = "reqn")]
        public string Reqn { get; set; }

        [XmlElement(ElementName = "sign")]
        public string Sign { get; set; }

        [XmlElement(ElementName = "refundorder")]
        public Refundorder Refundorder { get; set; }

        public RefundOrderRequest() { }

        public RefundOrderRequest(string reqn, string sign, string terminalId, long orderNumber, decimal amount) {
            Reqn = reqn;
            Sign = sign;
            Refundorder = new Refundorder(terminalId, orderNumber, amount);
        }
    }

    [XmlRoot(ElementName = "refundorder")]
    public class Refundorder {

        [XmlElement(ElementName = "posid")]
        public string Posid { get; set; }

        [XmlElement(ElementName = "orderid")]
        public long Orderid { get; set; }

        /// <summary>
        /// The amount is passed straight through. The client's signature covers posid, order id and
        /// reqn, but not this amount.
        /// </summary>
        [XmlElement(ElementName = "amount")]
        public decimal Amount { get; set; }

        public Refundorder() { }
        public Refundorder(string terminalId, long orderNumber, decimal amount) {
            Posid = terminalId;
            Orderid = orderNumber;
            Amount = amount;
        }
    }
}
