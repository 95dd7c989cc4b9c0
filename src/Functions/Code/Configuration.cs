/*
 * Holds a list of configuration items and converts it to and from UTF-8 XML text with
 * XmlSerializer, so Deserialize and Serialize round-trip the same shape.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Functions.Code
{
    [XmlRoot]
    public class Configuration
    {
        [XmlArray]
        public List<ConfigurationItem> Items;

        public Configuration()
        {
            // Items starts as an empty list, so code adding to a new instance need not check for
            // null.
            Items = new List<ConfigurationItem>();
        }

        public static Configuration Deserialize(string xml)
        {
            using (MemoryStream s = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                XmlSerializer x = new XmlSerializer(typeof(Configuration));
                return (Configuration)x.Deserialize(s);
            }
        }
        public string Serialize()
        {
            Encoding encoding = Encoding.UTF8;
            using (MemoryStream s = new MemoryStream())
            {
                XmlSerializer x = new XmlSerializer(typeof(Configuration));
                using (XmlTextWriter w = new XmlTextWriter(s, encoding))
                {
                    // The writer is disposed before ToArray so that its buffered output is flushed
                    // into the stream.
                    x.Serialize(w, this);
                }
                return encoding.GetString(s.ToArray());
            }
        }
    }
}
