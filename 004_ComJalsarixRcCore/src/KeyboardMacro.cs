using System.Collections.Generic;
using System.Windows.Forms;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.RcCore
{
    /// <summary>
    /// This class holds a name (optional) describing the macro and 
    /// set of key codes and key events needed to issue a macro.
    /// </summary>
    public class KeyboardMacro
    {
        /// <summary>Name of the macro.</summary>
        public string Name { get; set; }

        /// <summary>Code (e.g. accelerator) of the macro.</summary>
        public string Code { get; set; }

        /// <summary>Returns name, if set; code, otherwise.</summary>
        public string NameOrCode {
            // A null or empty Name both fall back to Code.
            get {
                return string.IsNullOrEmpty(Name) ? Code : Name;
            }
        }

        /// <summary>List of keycodes needed to issue the macro. Read-only!</summary>
        public KeySequence Keycodes { get; private set; }

        /// <summary>
        /// All public constructors end up here. name and code must not be null, because string.Copy
        /// throws ArgumentNullException on null.
        /// </summary>
        private KeyboardMacro(
            string name,
            string code,
            List<KeyEvent> keycodes
        )
        {
            // string.Copy gives the macro its own string instances, separate from the caller's.
            this.Name = string.Copy( name );
            this.Code = string.Copy( code );

            // Keycodes is only ever assigned through CopyKeycodes, so each macro owns a separate
            // KeySequence.
            CopyKeycodes( keycodes );
        }

        /// <summary>
        /// Constructs a keyboard macro.
        /// </summary>
        /// <param name="name">The name of the macro.</param>
        /// <param name="code">The code (accelerator) of the macro.</param>
        public KeyboardMacro(
            string name,
            string code
        )
        : this( name, code, null )
        {
        }

        /// <summary>
        /// Constructs a keyboard macro.
        /// </summary>
        /// <param name="name">The name of the macro.</param>
        public KeyboardMacro(
            string name
        )
        : this( name, "", null )
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="macro">The keyboard macro to copy.</param>
        public KeyboardMacro(KeyboardMacro macro)
        {
            // Throws if the source macro's Name or Code has since been set to null, because
            // string.Copy rejects null.
            this.Name = string.Copy( macro.Name );
            this.Code = string.Copy( macro.Code );

            // The copy gets its own KeySequence. Adding to or clearing either macro afterwards
            // leaves the other's sequence unchanged.
            CopyKeycodes( macro.Keycodes );
        }

        /// <summary>
        /// Appends a key event.
        /// </summary>
        /// <param name="code">Key event to add to the sequence.</param>
        public void Add(KeyEvent code)
        {
            // Stores a copy of the event, so later changes to the caller's KeyEvent don't alter
            // the macro.
            Keycodes.Add( new KeyEvent( code ) );
        }

        /// <summary>
        /// Appends raw key code with one key event (press, release).
        /// </summary>
        /// <param name="code">Raw key code to add to the sequence.</param>
        /// <param name="press">Press (true) or release (false) key event.</param>
        public void Add(int code, bool press)
        {
            Keycodes.Add( new KeyEvent( code, press ) );
        }

        /// <summary>
        /// Appends raw key code with both key events (press and release).
        /// </summary>
        /// <param name="code">Raw key code to add to the sequence.</param>
        public void Add(int code)
        {
            // Press is appended before release. Swapping the two lines would put the release first
            // in the sequence.
            Keycodes.Add( new KeyEvent( code, true  ) );
            Keycodes.Add( new KeyEvent( code, false ) );
        }

        /// <summary>
        /// Appends a Windows Forms key code with one key event (press, release).
        /// </summary>
        /// <param name="key">Windows Forms key code to add to the sequence.</param>
        /// <param name="press">Press (true) or release (false) key event.</param>
        public void Add(Keys key, bool press)
        {
            Keycodes.Add( new KeyEvent( key, press ) );
        }

        /// <summary>
        /// Appends a Windows Forms key code with both key events (press and release).
        /// </summary>
        /// <param name="key">Windows Forms key code to add to the sequence.</param>
        public void Add(Keys key)
        {
            // Same press-then-release order as the raw-code overload.
            Keycodes.Add( new KeyEvent( key, true  ) );
            Keycodes.Add( new KeyEvent( key, false ) );
        }

        /// <summary>
        /// Appends a sequence of key events.
        /// </summary>
        /// <param name="keys">Sequence of key events to add.</param>
        public void Add(IEnumerable<KeyEvent> keys)
        {
            this.Keycodes.Add( keys );
        }

        /// <summary>
        /// Appends a given keycode sequence.
        /// </summary>
        /// <param name="sequence">Sequence of keycodes to add.</param>
        public void Add(KeySequence sequence)
        {
            this.Keycodes.Add( sequence );
        }

        /// <summary>
        /// Appends a character.
        /// </summary>
        /// <param name="c">Character to add.</param>
        public void Add(char c)
        {
            this.Keycodes.Add( new KeySequence( c ) );
        }

        /// <summary>
        /// Appends a text by converting it to the corresponding key code sequence.
        /// </summary>
        /// <param name="t">Text to add.</param>
        public void Add(string t)
        {
            this.Keycodes.Add( new KeySequence( t ) );
        }

        /// <summary>
        /// Appends a delay in the sequence.
        /// </summary>
        /// <param name="delay">Number of milliseconds to delay.</param>
        public void AddDelay( int delay )
        {
            // A delay is stored as a KeyEvent in the same sequence, so it keeps its position
            // between the surrounding key events.
            Keycodes.Add( new KeyEvent( true, delay ) );
        }

        /// <summary>
        /// Clears the whole key sequence list.
        /// </summary>
        public void Clear()
        {
            this.Keycodes.Clear();
        }

        /// <summary>
        /// Always replaces Keycodes with a new list before copying, so the source sequence object
        /// is never shared.
        /// </summary>
        private void CopyKeycodes(IEnumerable<KeyEvent> codes)
        {
            this.Keycodes = new KeySequence();
            this.Keycodes.Add( codes );
        }

        /// <summary>
        /// Returns NameOrCode and Keycodes as string.
        /// </summary>
        /// <returns>String with NameOrCode - Keycodes.</returns>
        public override string ToString()
        {
            // The ?. operator turns a null Keycodes into an empty suffix instead of throwing.
            return NameOrCode + " - " + Keycodes?.ToString();
        }
    }
}
