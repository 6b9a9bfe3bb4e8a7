/*
 * Turns objects into XML text with XmlSerializer and back again. Serialize uses the value's
 * runtime type and Deserialize uses the requested type T.
 */
using System.IO;
using System.Xml.Serialization;

namespace Core
{
    public static class Common
    {
        public static string Serialize(object value)
        {
            using (StringWriter writer = new StringWriter())
            {
                // Calls GetType() on the value, so a null value throws before anything is written.
                new XmlSerializer(value.GetType()).Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T Deserialize<T>(string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
