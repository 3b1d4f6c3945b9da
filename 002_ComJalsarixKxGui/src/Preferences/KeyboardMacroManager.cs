/*
 * Loads and saves keyboard macros as an XML preferences file and keeps them in a Hashtable keyed
 * by macro name. Loading reads the file, reshapes it with an XSLT and deserializes an array,
 * keeping only the first macro for each name. When the file cannot be read or deserialized, the
 * result is an empty table with a logged warning. A fallback migrates connection scripts when no
 * macros are found. Saving serializes, transforms and inserts the macros into a preferences
 * template before writing.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;
using log4net;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace Com.Jalsarix.KxGui.Preferences
{
    public class KeyboardMacroManager
    {
        private static readonly string Filepath = Path.Combine(Utils.HOME_DIR, "AkcKeyboardMacros.xml");
        public Hashtable KeyboardMacros 
        { 
            get
            {
                // Hands out a shallow clone, so callers can add or remove entries without touching
                // the stored table, though the KeyboardMacro objects inside are shared.
                return (Hashtable)_keyboardMacros.Clone();
            }
            private set
            {
                this._keyboardMacros = value;
            }
        }

        private Hashtable _keyboardMacros = new Hashtable();
        private static readonly ILog Logger = LogManager.GetLogger(typeof(KeyboardMacroManager));

        public KeyboardMacroManager()
        {
            this.KeyboardMacros = LoadKeyboardMacros();
        }

        public static Hashtable LoadKeyboardMacros()
        {
            return LoadKeyboardMacros(KeyboardMacroManager.Filepath);
        }

        /// <summary>
        /// Create instances of KeyboardMacro from file content from the specified path
        /// </summary>
        /// <param name="filepath">path from which the old KeyboardMacro should be loaded</param>
        /// <returns>Hashtable of KeyboardMacros</returns>
        public static Hashtable LoadKeyboardMacros(string filepath)
        {
            Hashtable hashtable = new Hashtable();
            XmlDocument macroXml = Utils.GetXmlDocument(filepath);
            // A null document from Utils.GetXmlDocument yields an empty table rather than an
            // error.
            if (macroXml == null)
                return hashtable;

            string xml = Utils.GetTransformedXml("ToKeyboardMacro.xslt", macroXml);

            KeyboardMacroArray keyboardMacroArray;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(KeyboardMacroArray));
                keyboardMacroArray = (KeyboardMacroArray)serializer.Deserialize(new StringReader(xml));
            }
            catch (System.InvalidOperationException e)
            {
                // Only InvalidOperationException, which XmlSerializer throws for unreadable input,
                // is caught. The whole load then returns empty, so one bad document loses every
                // macro in it.
                Logger.Warn("Error Reading KeyboardMacros", e);
                return hashtable;
            }

            if (keyboardMacroArray.KeyboardMacros != null)
            {
                foreach (KeyboardMacro macro in keyboardMacroArray.KeyboardMacros)
                {
                    // When a name repeats, the first entry wins and later ones are dropped.
                    if (!hashtable.Contains(macro.Name))
                        hashtable.Add(macro.Name, macro);
                }
            }
            return hashtable;
        }

        public static Hashtable LoadConnectionScripts(string filepath)
        {
            Hashtable hashtable = new Hashtable();

            XmlDocument csXml = Utils.GetXmlDocument(filepath);
            if (csXml == null)
                return hashtable;

            string xml = Utils.GetTransformedXml("ToConnectionScript.xslt", csXml);
            ConnectionScriptArray csa;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ConnectionScriptArray));
                csa = (ConnectionScriptArray)serializer.Deserialize(new StringReader(xml));
            }
            catch (System.InvalidOperationException e)
            {
                Logger.Warn("Error Reading ConnectionScripts", e);
                return hashtable;
            }

            //migrate into macros
            if (csa.ConnectionScripts != null)
            {
                foreach (ConnectionScript connectionScript in csa.ConnectionScripts)
                {
                    // Each script becomes a macro with hotkey -1 whose sequence text is parsed by
                    // the MacroSequence setter; the first script per name wins.
                    if (!hashtable.Contains(connectionScript.Name))
                        hashtable.Add(connectionScript.Name, new KeyboardMacro(connectionScript));
                }
            }

            return hashtable;
        }

        /// <summary>
        /// Try loading the KeyboardMacros. Try migrating ConnectionScripts if not found.
        /// </summary>
        /// <param name="filepath">Path to try to load the KeyboardMacros or migrate ConnectionScripts from</param>
        /// <returns>Hashtable containing KeyboardMacros</returns>
        public static Hashtable LoadKeyboardMacrosOrConnectionScripts(string filepath)
        {
            // Scripts are tried only when the macro load gives zero entries, so a file holding
            // both returns only its macros.
            Hashtable macros = KeyboardMacroManager.LoadKeyboardMacros(filepath);
            if (macros != null && macros.Count > 0)
                return macros;

            macros = KeyboardMacroManager.LoadConnectionScripts(filepath);
            if (macros != null && macros.Count > 0)
                return macros;

            return new Hashtable();
        }

        /// <summary>
        /// Create and persist a Xml document to store Keyboard Macros in
        /// </summary>
        /// <param name="macros">Hashtable of KeyboardMacros to persist</param>
        public void PersistKeyboardMacros(Hashtable macros)
        {
            // The in-memory copy is replaced before writing, so if Save throws, this manager
            // already holds the new set while the file keeps the old one.
            this.KeyboardMacros = (Hashtable)macros.Clone();
            PersistKeyboardMacros(macros, KeyboardMacroManager.Filepath);
        }

        /// <summary>
        /// Create and persist a Xml document to store Keyboard Macros in
        /// </summary>
        /// <param name="macros">Hashtable of KeyboardMacros to persist</param>
        /// <param name="filepath">File location which needs to be updated with KeyboardMacros</param>
        public static void PersistKeyboardMacros(Hashtable macros, string filepath)
        {
            XmlDocument xmlDoc = Utils.GetPrefernecesTemplate("KeyboardMacrosTemplate.xml");

            XPathNavigator nav = xmlDoc.CreateNavigator();
            // Macros go under the user node named AkcKeyboardMacros, so this XPath must match the
            // template's layout.
            XPathNavigator root = nav.SelectSingleNode("preferences/root[@type='user']/node[@name='AkcKeyboardMacros']");
            KeyboardMacroArray objSettings = new KeyboardMacroArray();
            KeyboardMacro[] keyboardMacros = new KeyboardMacro[macros.Count];
            // Values are copied in Hashtable order, which is not defined, so the order in the
            // saved file can vary.
            macros.Values.CopyTo(keyboardMacros, 0);
            objSettings.KeyboardMacros = keyboardMacros;
            string xml = Utils.Serialize(objSettings);
            // The serialized array passes through the FromKeyboardMacro transform, and the
            // resulting XML string is appended as children of the selected node.
            root.AppendChild(Utils.GetTransformedXml("FromKeyboardMacro.xslt", xml));

            try
            {
                xmlDoc.Save(filepath);
            }
            catch (Exception e)
            {
                // Save failures are logged and then rethrown, so callers must handle the
                // exception.
                Logger.Warn("Falied to persist " + filepath, e);
                throw;
            }
        }
    }
}
