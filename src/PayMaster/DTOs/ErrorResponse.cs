/*
 * Reads a w3s.response carrying dev_message besides the shared reqn, retval and retdesc fields.
 */
using System.Xml.Serialization;

namespace LormeDor.Front.Plugin.SbpPayMaster.Models.PayMaster.DTOs {
    [XmlRoot(ElementName = "w3s.response")]
    public class ErrorResponse : Response {

        [XmlElement(ElementName = "dev_message")]
        public string DevMessage { get; set; }
    }
}
