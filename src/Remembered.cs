using System.IO;
using System.Xml;

namespace NUtility
{
    /// <summary>
    /// Reads the choices the user last made, kept in remembered.xml in the per-user folder as one
    /// element per name under a Remembered root, e.g. &lt;Skin&gt;Blue&lt;/Skin&gt;.
    /// </summary>
    public class Remembered
    {
        /// <summary>
        /// Returns the element's text, or defaultValue when the file or the element is missing.
        /// </summary>
        public static string GetValue(string name, string defaultValue, string directory)
        {
            string filename = Path.Combine(directory, "remembered.xml");
            if (!File.Exists(filename))
                return defaultValue;

            XmlDocument doc = new XmlDocument();
            doc.Load(filename);
            XmlNode node = doc.SelectSingleNode("/Remembered/" + name);
            if (node != null)
                return node.InnerText;

            return defaultValue;
        }
    }
}
