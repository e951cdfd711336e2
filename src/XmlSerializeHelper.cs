/*
 * Converts objects to and from XML strings with XmlSerializer. Serializing uses the object's
 * runtime type, an empty namespace map that drops the xsi and xsd declarations, and no XML
 * declaration. The result is loaded into an XmlDocument and returned as its OuterXml.
 * Deserializing uses the declared type T.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace LormeDor.Front.Plugin.SbpPayMaster.Models
{
    public static class XmlSerializeHelper
    {
        public static string SerializeRequest<T>(T objToSerialize)
        {
            XmlDocument result = new XmlDocument();

            using (MemoryStream ms = new MemoryStream())
            {
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                ns.Add("", "");
                XmlSerializer serializer = new XmlSerializer(objToSerialize.GetType());

                XmlWriterSettings xws = new XmlWriterSettings() {Indent = true, OmitXmlDeclaration = true};

                using (XmlWriter w = XmlWriter.Create(ms, xws))
                {
                    serializer.Serialize(w, objToSerialize, ns);
                }

                // Rewinds after writing so Load reads the stream from the start.
                if (ms.Position > 0)
                    ms.Position = 0;
                result.Load(ms);
            }

            return result.OuterXml;
        }

        public static T DeserializeResponse<T>(string rawResponse)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (StringReader reader = new StringReader(rawResponse))
            {
                return (T) serializer.Deserialize(reader);
            }
        }
    }
}
