/*
 * Supplies the named screen list and the primary and selected screens, and raises an event when
 * the monitor selection changes.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Com.Jalsarix.KxGui
{
    interface IMonitorDisplayerModel
    {
        List<ScreenWithName> GetScreens();

        Screen GetPrimaryScreen();

        Screen GetSelectedScreen();

        event MonitorDisplayer.MonitorSelectionChanged MonitorSelectionChangedEvent;
    }
}
