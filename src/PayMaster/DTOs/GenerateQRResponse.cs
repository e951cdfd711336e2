/*
 * Maps service replies. Response holds the reqn, retval and retdesc fields that every reply type
 * here extends. GenerateQRResponse adds the generate_qr_code element, whose qr string the client
 * returns.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.Plugin.SbpPayMaster.Models.PayMaster.DTOs {
    [XmlRoot(ElementName = "w3s.response")]
    public class Response {

        [XmlElement(ElementName = "reqn")]
        public string Reqn { get; set; }

        [XmlElement(ElementName = "retval")]
        public string Retval { get; set; }

        [XmlElement(ElementName = "retdesc")]
        public string Retdesc { get; set; }
    }

    [XmlRoot(ElementName = "w3s.response")]
    public class GenerateQRResponse : Response {

        [XmlElement(ElementName = "generate_qr_code")]
        public GeneratedQrCode GenerateQrCode { get; set; }
    }

    [XmlRoot(ElementName = "generate_qr_code")]
    public class GeneratedQrCode {

        [XmlElement(ElementName = "qr")]
        public string Qr { get; set; }

        /// <summary>
        /// The order id is read as text here, unlike the long ids sent in requests.
        /// </summary>
        [XmlElement(ElementName = "orderid")]
        public string OrderId { get; set; }

        [XmlElement(ElementName = "dateexp")]
        public string Dateexp { get; set; }
    }
}
