/*
 * Shows message boxes and common dialogs, owned by owner when one is given and ownerless when it
 * is null.
 */
using System.Windows.Forms;

namespace Com.Jalsarix.KxGui.Dialogs
{
    /// <summary>
    /// Message boxes and file dialogs shown over their owner.
    /// </summary>
    public static class MsgBox
    {
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons)
        {
            // With no icon argument, MessageBoxIcon.None is used.
            return Show(owner, text, caption, buttons, MessageBoxIcon.None);
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return owner == null ? MessageBox.Show(text, caption, buttons, icon) : MessageBox.Show(owner, text, caption, buttons, icon);
        }

        public static DialogResult ShowDialog(CommonDialog dialog, IWin32Window owner)
        {
            // A null owner takes the ShowDialog overload that has no owner.
            return owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
        }
    }
}
