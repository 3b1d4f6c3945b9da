/*
 * Sets up the renderer for a graphical session. When acceleration is requested, LoadRenderer tries
 * the OpenGL renderer first and falls back to the GDI scaler-thread renderer if OpenGL is
 * unsupported or anything in its setup throws. Otherwise it goes straight to the GDI renderer. In
 * both paths the optional initial resolution is copied onto the renderer before Init() runs, and
 * GetControl exposes the control of the renderer member inherited from RcCoreImpl.
 */
using Com.Jalsarix.Core;
using log4net;
using System.Drawing;
using System.Windows.Forms;
using Com.Jalsarix.RcCore.Impl.Render;
using System;

namespace Com.Jalsarix.RcCore.Impl {
    /// <summary>
    /// Graphical kvm session
    /// </summary>
    internal class RcCoreImplGraphical : RcCoreImpl {

        /// <summary>
        /// Fully qualified name resolved at run time with Type.GetType, so this renderer is found
        /// by name rather than referenced directly; Type.GetType returns null when the name cannot
        /// be resolved, which is turned into an RcException below.
        /// </summary>
        const string DirectXRendererClassName = "Com.Jalsarix.RcCore.Impl.Render.RemoteConsoleRendererDirect3D";

        /// <summary>
        /// Null means no initial resolution was requested; when set, it is handed to whichever
        /// renderer gets loaded.
        /// </summary>
        private Size? initialResolution;
        
        public RcCoreImplGraphical(log4net.ILog logger, Control parentControl, Size? initialResolution) : base(logger, parentControl) {
            this.initialResolution = initialResolution;
        }

        /// <summary>
        /// Try to load directX renderer
        /// </summary>
        /// <returns></returns>
        private RemoteConsoleRendererGraphical TryLoadDirectXRenderer() {
            Type directXRenderer = Type.GetType(DirectXRendererClassName);
            if(directXRenderer == null) {
                throw new RcException(T._("DirectX renderer not found"));
            }
            // Passes logger and this session as constructor arguments; the as cast yields null
            // rather than throwing if the created type is not a RemoteConsoleRendererGraphical.
            return Activator.CreateInstance(directXRenderer, logger, this) as RemoteConsoleRendererGraphical;
        }

        /// <summary>
        /// Try to load openGL renderer
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        private RemoteConsoleRendererGraphical TryLoadOpenGLRenderer(Control parent, ILog logger) {
            // Checks support up front so an unsupported system fails with an RcException, which
            // LoadRenderer catches and turns into the GDI fallback.
            if (!RemoteConsoleRendererOpenGL.Supported(parent, logger)) {
                throw new RcException(T._("OpenGL is not supported"));
            }

            return new RemoteConsoleRendererOpenGL(logger, this);
        }

        #region Implementation of abstract methods
        protected override RemoteConsoleRenderer LoadRenderer(Control parent) {
            // The parameterless override passes false, so this path loads the GDI scaler-thread
            // renderer.
            return LoadRenderer(parent, false);
        }

        protected RemoteConsoleRenderer LoadRenderer(Control parent, bool accelerated) {
            RemoteConsoleRendererGraphical renderer = null;
            logger.Info("Loading renderer - accelerated: " + accelerated);
            if (accelerated) {
                // load OpenGL renderer
                try {
                    // Any exception from the support check, the property setup or Init() lands in
                    // the catch below, so a failed OpenGL attempt falls through to the GDI
                    // renderer instead of aborting.
                    renderer = TryLoadOpenGLRenderer(parent, logger);
                    if (initialResolution != null)
                    {
                        renderer.InitialResolution = initialResolution.Value;
                    }
                    renderer.Init();
                    logger.Info("Using OpenGL renderer");
                    return renderer;
                }
                catch (Exception e)
                {
                    logger.Warn(T._("Could not initialize OpenGL renderer"), e);
                    // When the support check throws, renderer is still null; only a renderer that
                    // was constructed but failed during setup or Init() is disposed.
                    if (renderer != null)
                        renderer.Dispose();
                }
             }

            // load other renderer
            renderer = new RemoteConsoleRendererGdiScalerThread(logger, this);

            // Assigned before Init() so the value is already on the renderer when it initializes,
            // the same order as in the OpenGL path.
            if (initialResolution != null)
            {
                renderer.InitialResolution = initialResolution.Value;
            }
            renderer.Init();
            logger.Info("Using default renderer");
            return renderer;
        }

        public Control GetControl() {
            // Uses the renderer field inherited from RcCoreImpl, not the local of LoadRenderer, so
            // it returns the control of whatever renderer the base class currently holds.
            return renderer.GetControl();
        }
        #endregion
    }
}
