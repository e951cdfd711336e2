/*
 * Models the XML body of a cancel-order call: a w3s.request root with reqn and sign, and a
 * cancelorder element with posid and orderid. The request's constructor builds the nested element,
 * which reads posid from application settings instead of taking a terminal argument.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.Plugin.SbpPayMaster.Models.PayMaster.DTOs {
    [XmlRoot(ElementName = "w3s.request")]
    public class CancelOrderRequest {

        [XmlElement(ElementName = "reqn")]
        public string Reqn { get; set; }

        [XmlElement(ElementName = "sign")]
        public string Sign { get; set; }

        [XmlElement(ElementName = "cancelorder")]
        public CancelOrder CancelOrder { get; set; }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to handle this type.
        /// </summary>
        public CancelOrderRequest() { }

        public CancelOrderRequest(string reqn, string sign, long orderNumber) {
            Reqn = reqn;
            Sign = sign;
            CancelOrder = new CancelOrder(orderNumber);
        }
    }

    [XmlRoot(ElementName = "cancelorder")]
    public class CancelOrder {

        [XmlElement(ElementName = "posid")]
        public string Posid { get; set; }

        [XmlElement(ElementName = "orderid")]
        public long Orderid { get; set; }

        public CancelOrder() { }

        public CancelOrder(long orderNumber) {
            Posid = Properties.Settings.Default.posId;
            Orderid = orderNumber;
        }
    }

}
