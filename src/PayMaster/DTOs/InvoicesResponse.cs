/*
 * Reads the reply to an invoice-status query: the shared response fields plus repeated invoices
 * elements. Each element is deserialized into one Invoices item with ids, state, amount and
 * payment type.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace LormeDor.Front.Plugin.SbpPayMaster.Models.PayMaster.DTOs {
    [XmlRoot(ElementName = "w3s.response")]
    public class InvoicesResponse : Response {

        [XmlElement(ElementName = "invoices")]
        public List<Invoices> Invoices { get; set; }
    }

    [XmlRoot(ElementName = "invoices")]
    public class Invoices {

        [XmlElement(ElementName = "invoiceid")]
        public long InvoiceId { get; set; }

        /// <summary>
        /// The state arrives both as this number and as text in StateStr.
        /// </summary>
        [XmlElement(ElementName = "state")]
        public long State { get; set; }

        [XmlElement(ElementName = "statestr")]
        public string StateStr { get; set; }

        /// <summary>
        /// Typed as object, so the serializer keeps this content without a specific type. WmId is
        /// handled the same way.
        /// </summary>
        [XmlElement(ElementName = "slip")]
        public object Slip { get; set; }

        [XmlElement(ElementName = "orderid")]
        public long OrderId { get; set; }

        [XmlElement(ElementName = "wmid")]
        public object WmId { get; set; }

        [XmlElement(ElementName = "internalorderid")]
        public long InternalorderId { get; set; }

        [XmlElement(ElementName = "amount")]
        public decimal Amount { get; set; }

        [XmlElement(ElementName = "ptype")]
        public string PType { get; set; }
    }
}
