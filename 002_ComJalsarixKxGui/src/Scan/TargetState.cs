/*
 * Four states a scan target can be in, starting with CONNECTED.
 */
namespace Com.Jalsarix.KxGui.Scan
{
    public enum TargetState { CONNECTED, DOWN, BUSY, INACTIVE }
}
