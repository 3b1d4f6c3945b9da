/*
 * Draws the base class's on-screen display image as a blended OpenGL quad over the console view.
 * GenerateOsdImage marks the texture stale under osdMtx. RenderOsd, holding the same lock,
 * re-uploads from osdImage when the texture is stale before drawing, so the image and its texture
 * stay in step. The quad covers the whole viewport in a 0..1 orthographic projection, and
 * osdPosition decides which texture coordinates map onto it.
 */
using SharpGL;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Com.Jalsarix.Core;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.RcCore.Impl.Rfb.Encodings;

namespace Com.Jalsarix.RcCore.Impl.Render {
internal class RemoteConsoleOsdOpenGL : RemoteConsoleOsd {

    /// <summary>
    /// A single texture name, created on the first upload and kept until Dispose(gl).
    /// </summary>
    private uint[] textures;

    private bool needCreateTexture = true;


    public RemoteConsoleOsdOpenGL(RemoteConsoleRendererGraphical renderer) : base(renderer) {
    }

    public void Dispose(OpenGL gl) {
        base.Dispose();
        if (this.textures != null) {
            try {
                gl.DeleteTextures(this.textures.Length, this.textures);
            } catch { }
            this.textures = null;
        }
    }

    /// <summary>
    /// Copies the OSD bitmap row by row into a packed int array, dropping the stride padding, and
    /// then uploads it as a full texture with TexImage2D.
    /// </summary>
    private unsafe void CreateTexture(OpenGL gl) {
        if (this.textures == null) {
            this.textures = new uint[1];
            gl.GenTextures(1, this.textures);
        }

        /* color format is ARGB so we use the OpenGL RGBA extension and then switch to BGRA input. */
        /* this way we get BGRA -> ARGB conversion for free */

        BitmapData data = this.osdImage.LockBits(new Rectangle(0, 0, this.osdImage.Width, this.osdImage.Height), ImageLockMode.ReadOnly, this.osdImage.PixelFormat);
        int[] imgData = new int[this.osdImage.Width * this.osdImage.Height];
        int* dataVector = (int*)data.Scan0;
        int renderSrcY = 0;
        for (int j = 0; j < this.osdImage.Height; j++) {
            System.Runtime.InteropServices.Marshal.Copy((IntPtr)dataVector, imgData, renderSrcY, this.osdImage.Width);
            dataVector += data.Stride / 4;
            renderSrcY += this.osdImage.Width;
        }
        this.osdImage.UnlockBits(data);

        int w = this.osdImage.Width;
        int h = this.osdImage.Height;

        gl.PixelStore(OpenGL.GL_UNPACK_ROW_LENGTH, w);
        gl.PixelStore(OpenGL.GL_UNPACK_ALIGNMENT, 4);
        gl.BindTexture(OpenGL.GL_TEXTURE_2D, this.textures[0]);
        fixed (int* imgDataVector = imgData) {
            gl.TexImage2D(OpenGL.GL_TEXTURE_2D, 0 /*level*/, OpenGL.GL_RGBA /*internalformat*/, w /*width*/, h /*height*/, 0 /*border*/, OpenGL.GL_BGRA /*format*/, OpenGL.GL_UNSIGNED_BYTE /*type*/, (IntPtr)imgDataVector);
        }

        try {
            gl.GenerateMipmapEXT(OpenGL.GL_TEXTURE_2D);
        } catch { }

        gl.BindTexture(OpenGL.GL_TEXTURE_2D, 0);
        gl.PixelStore(OpenGL.GL_UNPACK_ALIGNMENT, 1);
        gl.PixelStore(OpenGL.GL_UNPACK_ROW_LENGTH, 0);

    }

    /// <summary>
    /// Resets both the projection and modelview matrices, so any code drawing afterwards must set
    /// up its own.
    /// </summary>
    private void RenderTexture(OpenGL gl, Size dim, Rectangle position) {
        gl.Disable(OpenGL.GL_CULL_FACE);
        gl.Enable(OpenGL.GL_BLEND);

        // usual transparency
        // OpenGL.GL_SRC_COLOR "should" be the right texture formular, but reality shows that only
        // OpenGL.GL_SRC_ALPHA works without producing black transparency(?)
        gl.BlendFunc(OpenGL.GL_SRC_ALPHA, OpenGL.GL_ONE_MINUS_SRC_ALPHA);

        gl.Enable(OpenGL.GL_TEXTURE_2D);
        gl.ActiveTexture(OpenGL.GL_TEXTURE0);
        gl.BindTexture(OpenGL.GL_TEXTURE_2D, this.textures[0]);
        gl.TexEnv(OpenGL.GL_TEXTURE_ENV, OpenGL.GL_TEXTURE_ENV_MODE, OpenGL.GL_REPLACE);
        gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_MAG_FILTER, OpenGL.GL_LINEAR);
        gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_MIN_FILTER, OpenGL.GL_LINEAR_MIPMAP_LINEAR);
        gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_WRAP_S, OpenGL.GL_CLAMP_TO_BORDER);
        gl.TexParameter(OpenGL.GL_TEXTURE_2D, OpenGL.GL_TEXTURE_WRAP_T, OpenGL.GL_CLAMP_TO_BORDER);

        gl.MatrixMode(OpenGL.GL_PROJECTION);
        gl.LoadIdentity();
        // Maps the viewport to 0..1 on both axes, so the quad's four vertices are the viewport
        // corners.
        gl.Ortho(0.0, 1.0, 0.0, 1.0, 0.0, 1.0);
        gl.MatrixMode(OpenGL.GL_MODELVIEW);
        gl.LoadIdentity();

        gl.Begin(OpenGL.GL_QUADS);

        // The texture spans 1/ny of the quad from the top, and the rest samples the clamped
        // border. Texture row 0 maps to vertex y 1, which is the top edge. Example: a 600-pixel
        // viewport and a 50-pixel OSD give ny 12, so the texture fills the top 50 pixels.
        if ((osdPosition == RcCoreConstants.OsdPosition.TOP_TEXT_WIDTH) || (osdPosition == RcCoreConstants.OsdPosition.TOP_FULL_WIDTH)) {
            float ny = (float)dim.Height / position.Height;
            gl.TexCoord(0.0f, ny);
            gl.Vertex(0.0f, 0.0f);
            gl.TexCoord(1.0f, ny);
            gl.Vertex(1.0f, 0.0f);
            gl.TexCoord(1.0f, 0.0f);
            gl.Vertex(1.0f, 1.0f);
            gl.TexCoord(0.0f, 0.0f);
            gl.Vertex(0.0f, 1.0f);
        } else if (osdPosition == RcCoreConstants.OsdPosition.BOTTOM_TEXT_WIDTH ||  (osdPosition == RcCoreConstants.OsdPosition.BOTTOM_FULL_WIDTH)) {
            // Mirrors the top case: t runs from 1 at the bottom edge to 1-ny at the top, so the
            // texture fills the bottom position.Height pixels upright.
            float ny = (float)dim.Height / position.Height;
            gl.TexCoord(0.0f, 1.0f);
            gl.Vertex(0.0f, 0.0f);
            gl.TexCoord(1.0f, 1.0f);
            gl.Vertex(1.0f, 0.0f);
            gl.TexCoord(1.0f, 1.0f - ny);
            gl.Vertex(1.0f, 1.0f);
            gl.TexCoord(0.0f, 1.0f - ny);
            gl.Vertex(0.0f, 1.0f);
        } else if (osdPosition == RcCoreConstants.OsdPosition.CENTER_TEXT_WIDTH || (osdPosition == RcCoreConstants.OsdPosition.CENTER_FULL_WIDTH )) {
            // nx and ny are half the viewport-to-OSD ratios, so the texture sits centered at its
            // own pixel size. Example: an 800-pixel viewport and a 400-pixel OSD give nx 1 and s
            // from -0.5 to 1.5, so the texture covers the middle 400 pixels.
            float nx = ((float)dim.Width / position.Width) / 2;
            float ny = ((float)dim.Height / position.Height) / 2;
            gl.TexCoord(0.5f - nx, 0.5f + ny);
            gl.Vertex(0.0f, 0.0f);
            gl.TexCoord(0.5f + nx, 0.5f + ny);
            gl.Vertex(1.0f, 0.0f);
            gl.TexCoord(0.5f + nx, 0.5f - ny);
            gl.Vertex(1.0f, 1.0f);
            gl.TexCoord(0.5f - nx, 0.5f - ny);
            gl.Vertex(0.0f, 1.0f);
        }

        gl.End();
        gl.BindTexture(OpenGL.GL_TEXTURE_2D, 0);
        gl.Disable(OpenGL.GL_TEXTURE_2D);
        gl.Disable(OpenGL.GL_BLEND);

    }

    public void RenderOsd(OpenGL gl, Size dim) {
        // Under osdMtx, re-uploads the texture when none exists or the image has changed, then
        // draws.
        lock (this.osdMtx) {
            Rectangle position = base.GetOsdRectangle(dim);
            if (this.textures == null || this.needCreateTexture) {
                this.CreateTexture(gl);
                this.needCreateTexture = false;
            }
            this.RenderTexture(gl, dim, position);
        }
    }

    protected override void GenerateOsdImage(int screenWidth) {
        lock (this.osdMtx) {
            base.GenerateOsdImage(screenWidth);
            // Set under the lock after the base regenerates osdImage, so the next RenderOsd
            // uploads the new image.
            this.needCreateTexture = true;
        }
    }

}
}
