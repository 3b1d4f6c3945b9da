/*
 * Contract for a help window owner: it reports top-most changes and its disposal, and supplies the
 * control to position relative to.
 */
using Com.Jalsarix.RcCore;
using System;
using System.Windows.Forms;

namespace Com.Jalsarix.KxGui
{
    public delegate void TopMostChanged( bool topMost );

    public interface IHelpWindowOwner
    {
        event TopMostChanged TopMostChangedEvent;
        event EventHandler   Disposed;
        Control              GetControlToPositionRelativeTo();
        bool                 IsTopMost();
    }
}
