/*
 * Renders the console through OpenGL. The back buffer holds the frame as a texture, and each
 * changed rectangle is passed on to it. Each paint draws one textured quad over the viewport, then
 * the on-screen display if it is due, and counts a frame. LoadDependencies keeps typed references
 * to the buffer and the display alongside the base class fields, for the OpenGL-only calls.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using log4net;
using SharpGL;

namespace Com.Jalsarix.RcCore.Impl.Render {
/// <summary>
/// The accelerated renderer: the frame is a texture, drawn as one quad, with the on-screen display
/// blended over it.
/// </summary>
internal class RemoteConsoleRendererOpenGL : RemoteConsoleRendererGraphical {
    private readonly OpenGL gl = new OpenGL();
    private BitmapBackBufferOpenGL bmpBuffer;
    private RemoteConsoleOsdOpenGL osd;

    public RemoteConsoleRendererOpenGL(ILog logger, RcCoreImpl rcCoreImpl) : base(logger, rcCoreImpl) {
    }

    /// <summary>True when OpenGL takes a texture here.</summary>
    public static bool Supported(Control parent, ILog logger) {
        try {
            // Generating one texture is the probe; any exception means no OpenGL and is logged
            // rather than thrown.
            new OpenGL().GenTextures(1, new uint[1]);
            return true;
        } catch (Exception e) {
            logger.Info("OpenGL rendering not supported: " + e.Message);
            return false;
        }
    }

    protected override void LoadDependencies() {
        _bmpBuffer = bmpBuffer = new BitmapBackBufferOpenGL(this, logger);
        _osd = osd = new RemoteConsoleOsdOpenGL(this);
    }

    public override bool IsAccelerated { get { return true; } }

    public override string GetRendererType() {
        return "OpenGL";
    }

    public override int[] FramebufferImageMemory { get { return bmpBuffer.FramebufferImageMemory; } }

    protected override void DrawRemoteConsoleDataLocked(Rectangle dataRect, Rectangle changedRect, int[] videoData) {
        base.DrawRemoteConsoleDataLocked(dataRect, changedRect, videoData);
        // After the base copy, tells the OpenGL buffer which part of the frame changed.
        bmpBuffer.Invalidate(changedRect);
    }

    protected override void Render(PaintEventArgs e) {
        TextureDescriptor texture = bmpBuffer.GetTextureDescriptor(gl);
        // With no texture yet, the paint leaves only OnPaint's black fill.
        if (texture == null) {
            return;
        }
        gl.MatrixMode(OpenGL.GL_PROJECTION);
        gl.LoadIdentity();
        // The unit square maps onto the viewport, so the quad (0,0)-(1,1) fills it. Texture t = 0
        // is placed at the top edge and t = 1 at the bottom.
        gl.Ortho(0.0, 1.0, 0.0, 1.0, 0.0, 1.0);
        gl.MatrixMode(OpenGL.GL_MODELVIEW);
        gl.LoadIdentity();
        gl.Enable(OpenGL.GL_TEXTURE_2D);
        gl.BindTexture(OpenGL.GL_TEXTURE_2D, texture.Textures[0]);
        gl.Begin(OpenGL.GL_QUADS);
        gl.TexCoord(0.0f, 1.0f);
        gl.Vertex(0.0f, 0.0f);
        gl.TexCoord(1.0f, 1.0f);
        gl.Vertex(1.0f, 0.0f);
        gl.TexCoord(1.0f, 0.0f);
        gl.Vertex(1.0f, 1.0f);
        gl.TexCoord(0.0f, 0.0f);
        gl.Vertex(0.0f, 1.0f);
        gl.End();
        gl.Disable(OpenGL.GL_TEXTURE_2D);
        if (osd.OsdShow()) {
            osd.RenderOsd(gl, Size);
        }
        // Counted only when the frame was drawn, and not on an early return.
        IncreaseFps();
    }

    protected override void Dispose(bool disposing) {
        if (disposing) {
            bmpBuffer.Dispose(gl);
            osd.Dispose(gl);
        }
        base.Dispose(disposing);
    }
}
}
