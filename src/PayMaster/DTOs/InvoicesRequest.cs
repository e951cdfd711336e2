/*
 * Builds the XML body that asks for the state of several orders: reqn, sign and posid at the root,
 * and an outinvoices element holding one order entry per id. The constructor turns the id list
 * into Order objects in input order.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace LormeDor.Front.Plugin.SbpPayMaster.Models.PayMaster.DTOs {
    [XmlRoot(ElementName = "w3s.request")]
    public class InvoicesRequest {

        [XmlElement(ElementName = "reqn")]
        public string Reqn { get; set; }

        [XmlElement(ElementName = "sign")]
        public string Sign { get; set; }

        [XmlElement(ElementName = "posid")]
        public string Posid { get; set; }

        [XmlElement(ElementName = "outinvoices")]
        public Outinvoices Outinvoices { get; set; }

        public InvoicesRequest() { }

        public InvoicesRequest(string reqn, string sign, string terminalId, List<long> ordersNumbers) {
            Reqn = reqn;
            Sign = sign;
            Posid = terminalId;
            Outinvoices = new Outinvoices(ordersNumbers);
        }
    }

    [XmlRoot(ElementName = "outinvoices")]
    public class Outinvoices {

        /// <summary>
        /// XmlElement on a list writes each Order as a repeated order element directly inside
        /// outinvoices, with no extra wrapper. An empty list writes none.
        /// </summary>
        [XmlElement(ElementName = "order")]
        public List<Order> Orders { get; set; }

        public Outinvoices() { }
        public Outinvoices(List<long> ordersNumbers) {
            // A null id list makes the foreach throw a NullReferenceException.
            Orders = new List<Order>();
            foreach (var id in ordersNumbers) {
                Orders.Add(new Order(id));
            }
        }
    }

    [XmlRoot(ElementName = "order")]
    public class Order {

        [XmlElement(ElementName = "orderid")]
        public long Orderid { get; set; }

        public Order() { }
        public Order(long orderNumber) => Orderid = orderNumber;
    }
}
