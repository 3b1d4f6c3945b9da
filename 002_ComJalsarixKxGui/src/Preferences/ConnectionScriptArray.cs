/*
 * A root wrapper that lets XmlSerializer read and write scripts under a ConnectionScripts element.
 */
using System.Xml.Serialization;

namespace Com.Jalsarix.KxGui.Preferences
{
    [XmlRoot]
    public class ConnectionScriptArray
    {
        [XmlArray("ConnectionScripts")]
        public ConnectionScript[] ConnectionScripts { get; set; }
    }
}
