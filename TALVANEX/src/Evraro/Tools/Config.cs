using System;
using System.IO;
using System.Xml;

namespace Evraro.Tools
{
    /// <summary>
    /// 配置文件
    /// </summary>
    public static class Config
    {
        private static XmlDocument document = new XmlDocument();
        private static String xmlPath;

        /// <summary>
        /// Path of the XML file; setting it loads that file when it exists.
        /// </summary>
        public static String XmlPath
        {
            get { return xmlPath; }
            set
            {
                xmlPath = value;
                if (File.Exists(value))
                    document.Load(value);
            }
        }

        /// <summary>
        /// Replaces the document with the given XML text.
        /// </summary>
        public static void LoadXml(String xml)
        {
            document.LoadXml(xml);
        }

        /// <summary>
        /// Writes the document to XmlPath.
        /// </summary>
        public static void Save()
        {
            document.Save(xmlPath);
        }

        /// <summary>
        /// Returns the node that the XPath selects, or null.
        /// </summary>
        public static XmlNode GetNode(String xpath)
        {
            return document.SelectSingleNode(xpath);
        }
    }
}
