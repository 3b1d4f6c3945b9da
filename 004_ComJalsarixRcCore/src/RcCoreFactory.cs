using System.Drawing;
using System.Windows.Forms;
using log4net;
using Com.Jalsarix.RcCore.Impl;

namespace Com.Jalsarix.RcCore
{
    /// <summary>
    /// Factory for remote console classes.
    /// </summary>
    public static class RcCoreFactory
    {
        /// <summary>
        /// Loads a graphical remote console. The remote
        /// console will also offer KVM controls for the device.
        /// </summary>
        /// <param name="logger">Logger.</param>
        /// <param name="parentControl">Parent window that will hold the console.</param>
        /// <param name="kvmControl">Returns the control for drawing the UI of the KVM remote connection.</param>
        /// <returns>Interface for the remote console.</returns>
        public static RcCore LoadGraphicalRcCore(ILog logger, Control parentControl, out Control kvmControl)
        {
            // The overloads without initialResolution pass null. Per the parameter docs, this
            // leaves the starting resolution to the device.
            return RcCoreImpl.LoadGraphicalRcCore(logger, parentControl, null, out kvmControl);
        }

        /// <summary>
        /// Loads a graphical remote console. The remote
        /// console will also offer KVM controls for the device.
        /// </summary>
        /// <param name="logger">Logger.</param>
        /// <param name="parentControl">Parent window that will hold the console.</param>
        /// <param name="initialResolution">
        /// Specifies the initial resolution of the console. If null, the device will provide a default resolution.
        /// The user can change the resolution at any time later on.
        /// </param>
        /// <param name="kvmControl">Returns the control for drawing the UI of the KVM remote connection.</param>
        /// <returns>Interface for the remote console.</returns>
        public static RcCore LoadGraphicalRcCore(ILog logger, Control parentControl, Size? initialResolution, out Control kvmControl)
        {
            // Every method in this factory forwards its arguments unchanged to RcCoreImpl.
            // Argument checks, failures and the value returned in kvmControl all come from there.
            return RcCoreImpl.LoadGraphicalRcCore(logger, parentControl, initialResolution, out kvmControl);
        }

        /// <summary>
        /// Loads a graphical remote console with hardware acceleration. The remote
        /// console will also offer KVM controls for the device.
        /// </summary>
        /// <param name="logger">Logger.</param>
        /// <param name="parentControl">Parent window that will hold the console.</param>
        /// <param name="kvmControl">Returns the control for drawing the UI of the KVM remote connection.</param>
        /// <returns>Interface for the remote console.</returns>
        public static RcCore LoadAcceleratedGraphicalRcCore(ILog logger, Control parentControl, out Control kvmControl)
        {
            // Accelerated variant. It uses the same null-resolution default as the plain graphical
            // overload.
            return RcCoreImpl.LoadAcceleratedGraphicalRcCore(logger, parentControl, null, out kvmControl);
        }

        /// <summary>
        /// Loads a graphical remote console with hardware acceleration. The remote
        /// console will also offer KVM controls for the device.
        /// </summary>
        /// <param name="logger">Logger.</param>
        /// <param name="parentControl">Parent window that will hold the console.</param>
        /// <param name="initialResolution">
        /// Specifies the initial resolution of the console. If null, the device will provide a default resolution.
        /// The user can change the resolution at any time later on.
        /// </param>
        /// <param name="kvmControl">Returns the control for drawing the UI of the KVM remote connection.</param>
        /// <returns>Interface for the remote console.</returns>
        public static RcCore LoadAcceleratedGraphicalRcCore(ILog logger, Control parentControl, Size? initialResolution, out Control kvmControl)
        {
            // Same arguments as the plain graphical overload. Only the RcCoreImpl entry point
            // differs.
            return RcCoreImpl.LoadAcceleratedGraphicalRcCore(logger, parentControl, initialResolution, out kvmControl);
        }

        /// <summary>
        /// Loads a graphical remote console in readonly mode. This can NOT be used to control the device.
        /// </summary>
        /// <param name="logger">Logger.</param>
        /// <param name="parentControl">Parent window that will hold the console.</param>
        /// <param name="kvmControl">Returns the control for drawing the UI of the KVM remote connection.</param>
        /// <returns>Interface for the remote console.</returns>
        public static RcCore LoadGraphicalReadOnlyRcCore(ILog logger, Control parentControl, out Control kvmControl)
        {
            // The read-only variants take the same arguments as the controlling ones. The
            // documented difference is that the returned console cannot be used to control the
            // device.
            return RcCoreImpl.LoadGraphicalReadOnlyRcCore(logger, parentControl, null, out kvmControl);
        }

        /// <summary>
        /// Loads a graphical remote console in readonly mode. This can NOT be used to control the device.
        /// </summary>
        /// <param name="logger">Logger.</param>
        /// <param name="parentControl">Parent window that will hold the console.</param>
        /// <param name="initialResolution">
        /// Specifies the initial resolution of the console. If null, the device will provide a default resolution.
        /// The user can change the resolution at any time later on.
        /// </param>
        /// <param name="kvmControl">Returns the control for drawing the UI of the KVM remote connection.</param>
        /// <returns>Interface for the remote console.</returns>
        public static RcCore LoadGraphicalReadOnlyRcCore(ILog logger, Control parentControl, Size? initialResolution, out Control kvmControl)
        {
            // initialResolution is passed through as given, including null.
            return RcCoreImpl.LoadGraphicalReadOnlyRcCore(logger, parentControl, initialResolution, out kvmControl);
        }

        /// <summary>
        /// Loads a graphical remote console with hardware acceleration in readonly mode. This can NOT be used to control the device.
        /// </summary>
        /// <param name="logger">Logger.</param>
        /// <param name="parentControl">Parent window that will hold the console.</param>
        /// <param name="kvmControl">Returns the control for drawing the UI of the KVM remote connection.</param>
        /// <returns>Interface for the remote console.</returns>
        public static RcCore LoadAcceleratedGraphicalReadOnlyRcCore(ILog logger, Control parentControl, out Control kvmControl)
        {
            // Combines the accelerated and read-only behaviour. Like the other short overloads, it
            // passes a null resolution.
            return RcCoreImpl.LoadAcceleratedGraphicalReadOnlyRcCore(logger, parentControl, null, out kvmControl);
        }

        /// <summary>
        /// Loads a graphical remote console with hardware acceleration in readonly mode. This can NOT be used to control the device.
        /// </summary>
        /// <param name="logger">Logger.</param>
        /// <param name="parentControl">Parent window that will hold the console.</param>
        /// <param name="initialResolution">
        /// Specifies the initial resolution of the console. If null, the device will provide a default resolution.
        /// The user can change the resolution at any time later on.
        /// </param>
        /// <param name="kvmControl">Returns the control for drawing the UI of the KVM remote connection.</param>
        /// <returns>Interface for the remote console.</returns>
        public static RcCore LoadAcceleratedGraphicalReadOnlyRcCore(ILog logger, Control parentControl, Size? initialResolution, out Control kvmControl)
        {
            // initialResolution is passed through as given, including null.
            return RcCoreImpl.LoadAcceleratedGraphicalReadOnlyRcCore(logger, parentControl, initialResolution, out kvmControl);
        }

        /// <summary>
        /// Loads a simple remote console. The created console does
        /// not open a KVM console. Instead this is sufficent for conversing
        /// with the device through RPC calls.
        /// </summary>
        /// <param name="logger">Logger.</param>
        /// <param name="parentControl">Parent window that will hold the console.</param>
        /// <returns>Interface for the remote console.</returns>
        public static RcCore LoadSimpleRcCore(ILog logger, Control parentControl)
        {
            // This is the only entry point without kvmControl or initialResolution. It opens no
            // KVM view, so there is nothing to hand back or to size.
            return RcCoreImpl.LoadSimpleRcCore(logger, parentControl);
        }
    }
}
