using System.Windows.Forms;

namespace Com.Jalsarix.KxGui
{
    /// <summary>
    /// Pairs a Screen with the short label drawn on its rectangle.
    /// </summary>
    internal class ScreenWithName
    {
        private readonly Screen _screen;
        private readonly string _displayName;
        public ScreenWithName(Screen screen, string displayName)
        {
            _screen = screen;
            _displayName = displayName;
        }

        public string DisplayName
        {
            get { return _displayName; }
        }

        public Screen GetScreen
        {
            get { return _screen; }
        }
    }
}
