using System;

using System.Windows;
using System.Xml;

using MovieMaker.Common.Utls;
using System.IO;

namespace MovieMaker.Bll.Services
{
    /// <summary>
    /// User-defined Preferences
    /// Save to Xml file for later read
    /// </summary>
    public class UserPreferencesService
    {
        /// <summary>
        /// One document is shared by the whole process; Read and Update both work on this in-memory
        /// copy and Update writes it back to disk.
        /// </summary>
        private static XmlDocument xmlDoc = new XmlDocument();

        static UserPreferencesService()
        {
            // Defaults to true, and stays true when the file cannot be loaded or its value does
            // not parse.
            showAd = true;
            try
            {
                if (!File.Exists(PathUtils.UserPreferencesCachePath))
                {
                    CreateUserPreferences();
                }
                xmlDoc.Load(PathUtils.UserPreferencesCachePath);
                string value = Read("/UserPreferences/ShowAD", "Value");
                bool parsed;
                if (!string.IsNullOrWhiteSpace(value) && bool.TryParse(value, out parsed))
                {
                    showAd = parsed;
                }
            }
            catch (Exception)
            {
                // A file that cannot be written or loaded leaves the defaults in memory, and they
                // are written over a corrupt file, so later updates find their node.
                xmlDoc.RemoveAll();
                try
                {
                    CreateUserPreferences();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Setting the property saves to disk at once; if saving fails, the in-memory value still
        /// changes.
        /// </summary>
        public static bool ShowAD { get { return showAd; } set { showAd = value; Update("/UserPreferences/ShowAD", "Value", value.ToString()); } }
        private static bool showAd;

        /// <summary>
        /// create xml config file.
        /// </summary>
        private static void CreateUserPreferences()
        {
            XmlDeclaration xmldecl;
            xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement root = xmlDoc.DocumentElement;
            xmlDoc.InsertBefore(xmldecl, root);

            XmlElement xmlElem = xmlDoc.CreateElement("UserPreferences");
            xmlDoc.AppendChild(xmlElem);

            XmlElement xmlElem1 = xmlDoc.CreateElement("ShowAD");
            xmlElem1.SetAttribute("Value", "True");
            xmlElem1.SetAttribute("ValidUntil", "");
            xmlElem.AppendChild(xmlElem1);

            xmlDoc.Save(PathUtils.UserPreferencesCachePath);
        }

        /// <summary>
        /// Gets the specified node attribute value (or innerText value).
        /// </summary>
        /// <returns>The value.</returns>
        /// <param name="node">Node.</param>
        /// <param name="attribute">Attribute.</param>
        public static string Read(string node, string attribute)
        {
            string value = "";
            try
            {
                XmlNode xn = xmlDoc.SelectSingleNode(node);
                if (xn != null)
                {
                    // An empty attribute name reads the node's inner text instead; a missing
                    // attribute gives an empty string.
                    value = attribute.Equals("") ? xn.InnerText : xn.Attributes[attribute].Value;
                }
            }
            catch
            {
            }
            return value;
        }

        /// <summary>
        /// Update the specified node attribute value(Or innerText value).
        /// </summary>
        /// <param name="node">Node.</param>
        /// <param name="attribute">Attribute.</param>
        /// <param name="value">Value.</param>
        public static void Update(string node, string attribute, string value)
        {
            try
            {
                XmlElement xe = (XmlElement)xmlDoc.SelectSingleNode(node);
                if (attribute.Equals(""))
                {
                    if(xe != null)
                        xe.InnerText = value;
                }
                else
                {
                    if(xe != null)
                        xe.SetAttribute(attribute, value);//update
                }
                // The document is saved even when the node is not found, so a failed lookup still
                // rewrites the file unchanged.
                xmlDoc.Save(PathUtils.UserPreferencesCachePath);
            }
            catch
            {
            }
        }
    }
}
