/*
 * Builds the XML body for an SBP QR code request: reqn, sign and posid at the root, plus a
 * generate_qr_code element with its own posid, order id, amount, fixed payment type and expiry.
 * The root posid comes from the terminalId argument and the nested one always from settings, so
 * they match only when the caller passes the configured value.
 */
using System;
using System.Xml.Serialization;

namespace LormeDor.Front.Plugin.SbpPayMaster.Models.PayMaster.DTOs {
    [XmlRoot(ElementName = "w3s.request")]
    public class GenerateQRRequest {

        [XmlElement(ElementName = "reqn")]
        public string Reqn { get; set; }

        [XmlElement(ElementName = "sign")]
        public string Sign { get; set; }

        [XmlElement(ElementName = "posid")]
        public string Posid { get; set; }

        [XmlElement(ElementName = "generate_qr_code")]
        public GenerateQrCode GenerateQrCode { get; set; }

        public GenerateQRRequest() { }

        public GenerateQRRequest(string reqn, string sign, string terminalId, long orderNumber, decimal sum) {
            Reqn = reqn;
            Sign = sign;
            Posid = terminalId;
            GenerateQrCode = new GenerateQrCode(orderNumber, sum);
        }
    }

    [XmlRoot(ElementName = "generate_qr_code")]
    public class GenerateQrCode {

        [XmlElement(ElementName = "posid")]
        public string Posid { get; set; }

        [XmlElement(ElementName = "orderid")]
        public long Orderid { get; set; }

        [XmlElement(ElementName = "amount")]
        public decimal Amount { get; set; }

        [XmlElement(ElementName = "ptype")]
        public string Ptype { get; set; }

        [XmlElement(ElementName = "dateexp")]
        public string Dateexp { get; set; }

        public GenerateQrCode() { }

        public GenerateQrCode(long orderNumber, decimal sum) {
            Posid = Properties.Settings.Default.posId;
            Orderid = orderNumber;
            Amount = sum;
            // Keep this literal as "sbp": the client's signature hashes the same text, so changing
            // only one side breaks the sign.
            Ptype = "sbp";
            // Expiry is five hours after the local clock time, written as year, month and day,
            // then a 24-hour time with seconds.
            Dateexp = DateTime.Now.AddHours(5).ToString("yyyyMMdd HH:mm:ss");

        }
    }
}
