using System.Xml.Serialization;

namespace Com.Jalsarix.KxGui.Preferences
{
    /// <summary>
    /// Wrapper so a list of macros can be serialized with XmlSerializer under a "KeyboardMacros"
    /// element.
    /// </summary>
    [XmlRoot]
    public class KeyboardMacroArray
    {
        [XmlArray("KeyboardMacros")]
        public KeyboardMacro[] KeyboardMacros { get; set; }
    }
}
