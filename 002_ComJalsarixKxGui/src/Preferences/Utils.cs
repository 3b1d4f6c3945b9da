using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Xsl;
using log4net;

namespace Com.Jalsarix.KxGui.Preferences
{
    /// <summary>
    /// Where the client keeps its files, and the XML helpers of the stored preferences: they are
    /// kept in the preferences layout (preferences/root/node/map/entry), which the XSLT files
    /// beside the program turn into the shapes of the XmlSerializer classes and back.
    /// </summary>
    public static class Utils
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(Utils));

        /// <summary>
        /// The client's folder for its log and preference files: the setting JALSARIX_HOME, or
        /// Jalsarix in the user's application data; it is created when missing.
        /// </summary>
        public static readonly string HOME_DIR = CreateHomeDir();

        /// <summary>The folder of the XSLT files and templates: the program's own.</summary>
        private static readonly string DataDir = Path.Combine(Path.GetDirectoryName(typeof(Utils).Assembly.Location), "Preferences");

        private static string CreateHomeDir()
        {
            string dir = Environment.GetEnvironmentVariable("JALSARIX_HOME");
            if (string.IsNullOrEmpty(dir))
            {
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jalsarix");
            }
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The document of the file, or null when it is missing or no XML.</summary>
        public static XmlDocument GetXmlDocument(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(path);
                return doc;
            }
            catch (Exception e)
            {
                Logger.Warn("Could not read " + path, e);
                return null;
            }
        }

        /// <summary>A fresh copy of an empty preferences document of the program.</summary>
        public static XmlDocument GetPrefernecesTemplate(string name)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.Combine(DataDir, name));
            return doc;
        }

        public static string GetTransformedXml(string xsltName, string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return GetTransformedXml(xsltName, doc);
        }

        /// <summary>The document transformed by the program's XSLT file, as text.</summary>
        public static string GetTransformedXml(string xsltName, XmlDocument xml)
        {
            XslCompiledTransform xslt = new XslCompiledTransform();
            xslt.Load(Path.Combine(DataDir, xsltName));
            using (StringWriter result = new StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(result, xslt.OutputSettings))
                {
                    xslt.Transform(xml, writer);
                }
                return result.ToString();
            }
        }

        public static string Serialize(object o)
        {
            using (StringWriter result = new StringWriter())
            {
                new XmlSerializer(o.GetType()).Serialize(result, o);
                return result.ToString();
            }
        }
    }
}
