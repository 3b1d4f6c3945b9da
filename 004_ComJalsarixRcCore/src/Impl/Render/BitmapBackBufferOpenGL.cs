/*
 * Holds the remote screen in CPU memory for an OpenGL renderer, either as one padded ARGB int
 * array or as three YCbCr byte planes, and uploads it to textures on demand. Decoders write into
 * the exposed buffers or pass pixel rows to DrawImageData, and report changed areas through
 * Invalidate, which accumulates one bounding rectangle. GetTextureDescriptor, called with the GL
 * context, creates textures if needed. It then uploads either the whole image, after a resize or
 * color-space change, or only the invalidated region. Changing ColorSpace or calling DoCreateImage
 * reallocates the buffers and forces a full re-upload.
 */
using SharpGL;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.RcCore.Impl.Rfb.Encodings;
using Com.Jalsarix.Core;
using log4net;

namespace Com.Jalsarix.RcCore.Impl.Render {
internal class BitmapBackBufferOpenGL : BitmapBackBuffer {

    private readonly RemoteConsoleRenderer renderer;
    private readonly ILog logger;

    /// <summary>
    /// Visible size versus padded buffer size: textures are created at the visible size, while
    /// buffer rows are framebufferImageWidth entries apart.
    /// </summary>
    private int framebufferWidth;
    private int framebufferHeight;
    private int framebufferImageWidth;
    private int framebufferImageHeight;

    /// <summary>
    /// Only one representation is live at a time: ARGB32 allocates this array and leaves the planes
    /// null, while the YCbCr formats allocate the planes and set this array to null.
    /// </summary>
    private int[] frameBufferImageMemory;
    private byte[] frameBufferYDirectByteBuffer;
    private byte[] frameBufferCbDirectByteBuffer;
    private byte[] frameBufferCrDirectByteBuffer;

    /// <summary>
    /// One ARGB texture name, plus three plane textures in Y, Cb, Cr order. Both sets stay
    /// allocated across color-space switches until Dispose.
    /// </summary>
    private uint[] textures;
    private uint[] ycbcrTextures;

    /// <summary>
    /// Set whenever the buffers are reallocated, so the next upload uses TexImage2D for the full
    /// image rather than a sub-image update.
    /// </summary>
    private bool needCreateTexture = true;
    /// <summary>
    /// Union of the rectangles passed to Invalidate since the last successful upload, clipped at
    /// the right and bottom to the visible size.
    /// </summary>
    private Rectangle invalidated;

    public override RendererColorSpace ColorSpace {
        set {
            // Assigning the current color space again is a no-op and keeps the buffer contents.
            if (this._colorSpace != value) {
                this._colorSpace = value;
                this.SetColorSpace(value);
            }
        }
        get {
            return this._colorSpace;
        }
    }
    private RendererColorSpace _colorSpace;

    public int[] FramebufferImageMemory {
        get { return this.frameBufferImageMemory; }
    }

    public byte[] FramebufferYDirectByteBuffer {
        get { return this.frameBufferYDirectByteBuffer; }
    }

    public byte[] FramebufferCbDirectByteBuffer {
        get { return this.frameBufferCbDirectByteBuffer; }
    }

    public byte[] FramebufferCrDirectByteBuffer {
        get { return this.frameBufferCrDirectByteBuffer; }
    }

    public int FramebufferWidth {
        get { return this.framebufferWidth; }
    }

    public int FramebufferHeight {
        get { return this.framebufferHeight; }
    }

    public int FramebufferImageWidth {
        get { return this.framebufferImageWidth; }
    }

    public int FramebufferImageHeight {
        get { return this.framebufferImageHeight; }
    }

    public BitmapBackBufferOpenGL(RemoteConsoleRenderer renderer, ILog logger) {
        this.renderer = renderer;
        this.logger = logger;

    }

    /// <summary>
    /// Needs the GL context that owns the textures; deletion failures are swallowed so that
    /// teardown continues.
    /// </summary>
    public void Dispose(OpenGL gl) {
        base.Dispose();

        this.ClearYCbCrBuffers();

        this.frameBufferImageMemory = null;
        if (this.textures != null) {
            try {
                gl.DeleteTextures(this.textures.Length, this.textures);
            } catch { }
            this.textures = null;
        }

        if (this.ycbcrTextures != null) {
            foreach (uint ycbcrTexture in this.ycbcrTextures) {
                try {
                    gl.DeleteTextures(1, new uint[] {ycbcrTexture});
                } catch { }
            }
            this.ycbcrTextures = null;
        }
    }

    protected override void DoCreateImage(int framebufferWidth, int framebufferHeight, int framebufferWidthPadded, int framebufferHeightPadded) {
        this.framebufferWidth = framebufferWidth;
        this.framebufferHeight = framebufferHeight;
        this.framebufferImageWidth = framebufferWidthPadded;
        this.framebufferImageHeight = framebufferHeightPadded;

        // Uses the current color space, so every resize discards the old contents and resets them.
        this.DoCreateBuffers(this._colorSpace);

        this.needCreateTexture = true;
    }

    private void SetColorSpace(RendererColorSpace colorSpace) {
        this.DoCreateBuffers(colorSpace);
        this.needCreateTexture = true;
    }

    private void DoCreateBuffers(RendererColorSpace colorSpace) {
        this.ClearYCbCrBuffers();
        if (colorSpace == RendererColorSpace.ARGB32) {
            this.frameBufferImageMemory = new int[this.framebufferImageWidth * this.framebufferImageHeight];
            return;
        }

        int scalardH, scalardW;
        // Chroma subsampling divisors: 4:2:0 halves both directions, 4:2:2 halves the width only,
        // and 4:4:4 keeps full size. Example: a padded size of 1024x768 gives a Y plane of 786432
        // bytes and Cb/Cr planes of 196608 bytes each at 4:2:0.
        if(colorSpace == RendererColorSpace.YCBCR420) {
            scalardH = 2;
            scalardW = 2;
        } else if (colorSpace == RendererColorSpace.YCBCR422) {
            scalardH = 1;
            scalardW = 2;
        } else if (colorSpace == RendererColorSpace.YCBCR444) {
            scalardH = 1;
            scalardW = 1;
        } else {
            throw new NotSupportedException();
        }

        this.frameBufferYDirectByteBuffer = new Byte[this.framebufferImageWidth * this.framebufferImageHeight];
        this.frameBufferCbDirectByteBuffer = new Byte[this.framebufferImageWidth * this.framebufferImageHeight / scalardW / scalardH];
        this.frameBufferCrDirectByteBuffer = new Byte[this.framebufferImageWidth * this.framebufferImageHeight / scalardW / scalardH];
        // 128 is the zero-chroma midpoint for 8-bit Cb/Cr, so areas that only have luma data show
        // without a color cast.
        for (int i = 0; i < this.framebufferImageWidth * this.framebufferImageHeight / scalardW / scalardH; i++) {
            this.frameBufferCbDirectByteBuffer[i] = 128;
            this.frameBufferCrDirectByteBuffer[i] = 128;
        }

        this.frameBufferImageMemory = null;
    }

    public override unsafe Rectangle DrawImageData(Rectangle dataRect, Rectangle changedRect, int[] videoData) {
        // Skips the copy when the decoder already wrote in place. Otherwise it copies packed
        // source rows into rows framebufferImageWidth apart, starting at buffer index 0.
        if (videoData != null && videoData != this.frameBufferImageMemory) {
            int renderSrcY = 0, renderDstY = 0;
            for (int j = 0; j < dataRect.Height; j++) {
                Array.Copy(videoData, renderSrcY, this.frameBufferImageMemory, renderDstY, dataRect.Width);
                renderSrcY += dataRect.Width;
                renderDstY += this.framebufferImageWidth;
            }
        }

        if (Smoothing != RcCoreConstants.Smoothing.NONE) {
            fixed (int* frameBufferVector = this.frameBufferImageMemory) {
                changedRect = Smooth(changedRect, frameBufferVector, this.framebufferImageWidth, this.framebufferImageWidth, dataRect.Height);
            }
        }

        return changedRect;
    }

    private void CreateArgbTexture(OpenGL gl) {
        if (this.textures == null) {
            this.textures = new uint[1];
            gl.GenTextures(1, this.textures);
        }
    }

    private void CreateYCbCr4xxTextures(OpenGL gl) {
        // The three plane names are generated once and reused on later calls.
        if (this.ycbcrTextures == null) {
            this.ycbcrTextures = new uint[3];
            uint[] textureObject = new uint[1];
            for (int i = 0; i < this.ycbcrTextures.Length; i++) {
                gl.GenTextures(1, textureObject);
                this.ycbcrTextures[i] = textureObject[0];
            }
        }
    }

    /// <summary>
    /// Only the texture set for the current color space is created; the other set is left as it is.
    /// </summary>
    private void CreateTextures(OpenGL gl) {
        if (this._colorSpace == RendererColorSpace.ARGB32) {
            if (this.textures == null) {
                this.CreateArgbTexture(gl);
            }
        } else if (this._colorSpace == RendererColorSpace.YCBCR420 || this._colorSpace == RendererColorSpace.YCBCR422 || this._colorSpace == RendererColorSpace.YCBCR444) {
            if (this.ycbcrTextures == null) {
                this.CreateYCbCr4xxTextures(gl);
            }
        }
    }

    private unsafe void UpdateArgbTexture(OpenGL gl, bool createTexture, Rectangle rect) {
        // ROW_LENGTH gives GL the padded row width, so a sub-rectangle can be uploaded straight
        // from the full buffer. Both settings are reset to their defaults at the end.
        gl.PixelStore(OpenGL.GL_UNPACK_ROW_LENGTH, this.framebufferImageWidth);
        gl.PixelStore(OpenGL.GL_UNPACK_ALIGNMENT, 4);
        gl.BindTexture(OpenGL.GL_TEXTURE_2D, this.textures[0]);
        // An invalidation that covers the whole visible image is treated like creation and
        // uploaded with TexImage2D.
        if (createTexture || (rect.Width == this.framebufferWidth && rect.Height == this.framebufferHeight && rect.X == 0 && rect.Y == 0)) {
            fixed (int* frameBufferVector = this.frameBufferImageMemory) {
                gl.TexImage2D(OpenGL.GL_TEXTURE_2D, 0 /*level*/, OpenGL.GL_RGBA /*internalformat*/, this.framebufferWidth /*width*/, this.framebufferHeight /*height*/, 0 /*border*/, OpenGL.GL_BGRA /*format*/, OpenGL.GL_UNSIGNED_BYTE /*type*/, (IntPtr)frameBufferVector);
            }
        } else {
            fixed (int* frameBufferVector = this.frameBufferImageMemory) {
                // Offset of the rectangle's top-left pixel inside the padded buffer. Example: rect
                // at (10,20) with 1040-pixel rows starts at int 20810.
                gl.TexSubImage2D(OpenGL.GL_TEXTURE_2D, 0 /*level*/, rect.X, rect.Y, rect.Width, rect.Height, OpenGL.GL_BGRA /*format*/, OpenGL.GL_UNSIGNED_BYTE /*type*/, (IntPtr)(frameBufferVector + this.framebufferImageWidth * rect.Y + rect.X));
            }
        }
        try {
            // If mipmap generation fails, the failure is logged and the texture is still used.
            gl.GenerateMipmapEXT(OpenGL.GL_TEXTURE_2D);
        } catch(Exception e) {
            logger.Warn("Could not generate mipmap", e);
        }
        gl.BindTexture(OpenGL.GL_TEXTURE_2D, 0);
        gl.PixelStore(OpenGL.GL_UNPACK_ALIGNMENT, 1);
        gl.PixelStore(OpenGL.GL_UNPACK_ROW_LENGTH, 0);

    }

    private unsafe void UpdateYCbCr4xxTextures(OpenGL gl, bool createTexture, Rectangle rect, RendererColorSpace colorSpace) {
        int scalardH, scalardW;
        if(colorSpace == RendererColorSpace.YCBCR420) {
            scalardH = 2;
            scalardW = 2;
        } else if (colorSpace == RendererColorSpace.YCBCR422) {
            scalardH = 1;
            scalardW = 2;
        } else if (colorSpace == RendererColorSpace.YCBCR444) {
            scalardH = 1;
            scalardW = 1;
        } else {
            throw new NotSupportedException();
        }

        for (int i = 0; i < this.ycbcrTextures.Length; i++) {
            byte[] frameBufferDirectByteBuffer = null;
            switch (i) {
                case 0: frameBufferDirectByteBuffer = this.frameBufferYDirectByteBuffer; break;
                case 1: frameBufferDirectByteBuffer = this.frameBufferCbDirectByteBuffer; break;
                case 2: frameBufferDirectByteBuffer = this.frameBufferCrDirectByteBuffer; break;
            }

            if (frameBufferDirectByteBuffer == null) {
                // A missing plane ends the whole update at once, leaving the remaining planes as
                // they were.
                return;
            }

            // Plane 0 is luma at full size, and planes 1 and 2 are chroma divided by the
            // subsampling factors. Example: 1024x768 with a padded width of 1024 at 4:2:0 gives
            // 512x384 chroma textures with 512-byte rows.
            var scalardedW = (i == 0) ? this.framebufferWidth : this.framebufferWidth / scalardW;
            var scalardedH = (i == 0) ? this.framebufferHeight : this.framebufferHeight / scalardH;
            var scalardedFbW = (i == 0) ? this.framebufferImageWidth : this.framebufferImageWidth / scalardW;

            gl.PixelStore(OpenGL.GL_UNPACK_ROW_LENGTH, scalardedFbW);

            gl.BindTexture(OpenGL.GL_TEXTURE_2D, this.ycbcrTextures[i]);

            // If a plane is shorter than its padded rows times its visible height, the upload is
            // abandoned with a warning.
            if (frameBufferDirectByteBuffer.Length < scalardedFbW * scalardedH) {
                logger.Warn("OpenGL buffer underrun detected!");
                return;
            }

            if (createTexture || (rect.Width == this.framebufferWidth && rect.Height == this.framebufferHeight && rect.X == 0 && rect.Y == 0)) {
                gl.TexImage2D(OpenGL.GL_TEXTURE_2D, 0 /*level*/, OpenGL.GL_LUMINANCE /*internalformat*/, scalardedW /*width*/, scalardedH /*height*/, 0 /*border*/, OpenGL.GL_LUMINANCE /*format*/, OpenGL.GL_UNSIGNED_BYTE /*type*/, frameBufferDirectByteBuffer);
            } else {
                try {
                    // The chroma sub-rectangle is the luma one divided by the factors with
                    // truncation. Example: rect (11,7,6,5) at 4:2:0 becomes (5,3,3,2).
                    Rectangle screct = (i == 0 ) ? rect : new Rectangle(rect.X / scalardW, rect.Y / scalardH, rect.Width / scalardW, rect.Height / scalardH);
                    fixed(byte* frameBufferVector = frameBufferDirectByteBuffer) {
                        gl.TexSubImage2D(OpenGL.GL_TEXTURE_2D, 0 /*level*/, screct.X, screct.Y, screct.Width, screct.Height, OpenGL.GL_LUMINANCE /*format*/, OpenGL.GL_UNSIGNED_BYTE /*type*/,  (IntPtr)(frameBufferVector + scalardedFbW * screct.Y + screct.X));
                    }
                } catch(Exception ex) {
                    // Any failure of the partial upload falls back to a full TexImage2D of that
                    // plane.
                    logger.Info("Could not partially render textures, performing full update", ex);
                    gl.TexImage2D(OpenGL.GL_TEXTURE_2D, 0 /*level*/, OpenGL.GL_LUMINANCE /*internalformat*/, scalardedW /*width*/, scalardedH /*height*/, 0 /*border*/, OpenGL.GL_LUMINANCE /*format*/, OpenGL.GL_UNSIGNED_BYTE /*type*/, frameBufferDirectByteBuffer);
                }
            }

            try {
                gl.GenerateMipmapEXT(OpenGL.GL_TEXTURE_2D);
            } catch(Exception e) {
                logger.Warn("Could not generate mipmap", e);
            }
        }
        gl.BindTexture(OpenGL.GL_TEXTURE_2D, 0);

        gl.PixelStore(OpenGL.GL_UNPACK_ROW_LENGTH, 0);

    }

    /// <summary>
    /// Returns null when the current color space has no buffers yet. GetTextureDescriptor then
    /// keeps its pending state and retries on the next call.
    /// </summary>
    private TextureDescriptor UpdateTextures(OpenGL gl, bool forceRecreate) {
        TextureDescriptor texDesc = new TextureDescriptor();
        texDesc.ColorSpace = this._colorSpace;
        if (this._colorSpace == RendererColorSpace.ARGB32) {
            if (this.frameBufferImageMemory == null) {
                return null;
            }
            // With no recreate pending and no invalidated area, nothing is uploaded and the
            // existing textures are returned.
            if (forceRecreate || !this.invalidated.IsEmpty) {
                this.UpdateArgbTexture(gl, forceRecreate, this.invalidated);
            }
            texDesc.Textures = this.textures;
        } else if (this._colorSpace == RendererColorSpace.YCBCR420 || this._colorSpace == RendererColorSpace.YCBCR422 || this._colorSpace == RendererColorSpace.YCBCR444) {
            if (this.FramebufferYDirectByteBuffer == null) {
                return null;
            }
            if (forceRecreate || !this.invalidated.IsEmpty) {
                this.UpdateYCbCr4xxTextures(gl, forceRecreate, this.invalidated, this._colorSpace);
            }
            texDesc.Textures = this.ycbcrTextures;
        } else {
            return null;
        }
        return texDesc;
    }

    /// <summary>
    /// Creates textures before uploading. needCreateTexture and the invalidated area are cleared
    /// only after a descriptor is returned, so a call made before the buffers exist loses nothing.
    /// </summary>
    public TextureDescriptor GetTextureDescriptor(OpenGL gl) {
        this.CreateTextures(gl);
        TextureDescriptor texDesc = this.UpdateTextures(gl, this.needCreateTexture);
        if(texDesc != null) {
            this.needCreateTexture = false;
            this.invalidated = Rectangle.Empty;
        }
        return texDesc;
    }

    public void Invalidate(Rectangle rect) {
        // Only the right and bottom edges are clipped. Example: with width 1024, a union of
        // (1000,0,50,10) ends with width 24.
        this.invalidated = this.invalidated.IsEmpty ? rect : Rectangle.Union(this.invalidated, rect);
        if (this.invalidated.X + this.invalidated.Width > this.framebufferWidth) {
            this.invalidated.Width = this.framebufferWidth - this.invalidated.X;
        }
        if (this.invalidated.Y + this.invalidated.Height > this.framebufferHeight) {
            this.invalidated.Height = this.framebufferHeight - this.invalidated.Y;
        }
    }

    /// <summary>
    /// Builds an unpadded ARGB bitmap of the visible area, converting YCbCr planes to ARGB first.
    /// It then crops to rectangle, where empty means the whole screen, into a new bitmap of the
    /// given format that the caller must dispose.
    /// </summary>
    public override unsafe Bitmap GetSnapshot(Rectangle rectangle, PixelFormat format) {
        Bitmap outImage = new Bitmap(framebufferWidth, framebufferHeight, PixelFormat.Format32bppPArgb);
        BitmapData data = outImage.LockBits(new Rectangle(0, 0, outImage.Width, outImage.Height), ImageLockMode.WriteOnly, outImage.PixelFormat);
        try {
            int[] imageData;
            if (this._colorSpace == RendererColorSpace.ARGB32) {
                if (this.frameBufferImageMemory == null) {
                    return null;
                }
                imageData = this.frameBufferImageMemory;
            } else {
                if (this.frameBufferYDirectByteBuffer == null) {
                    return null;
                }
                // The conversion fills a padded-size temporary array, so the row copy below can
                // step by framebufferImageWidth in either color space.
                imageData = new int[this.framebufferImageWidth * this.framebufferImageHeight];
                if (this._colorSpace == RendererColorSpace.YCBCR420) {
                    YCbCrRenderer.GetYCbCrRenderer(logger).DrawDataYCbCr420(imageData, this.framebufferImageWidth, this.framebufferImageHeight, 0, 0, this.framebufferImageWidth, this.framebufferImageHeight, this.framebufferImageWidth, this.frameBufferYDirectByteBuffer, this.FramebufferCbDirectByteBuffer, this.FramebufferCrDirectByteBuffer, null);
                } else if (this._colorSpace == RendererColorSpace.YCBCR422){
                    YCbCrRenderer.GetYCbCrRenderer(logger).DrawDataYCbCr422(imageData, this.framebufferImageWidth, this.framebufferImageHeight, 0, 0, this.framebufferImageWidth, this.framebufferImageHeight, this.framebufferImageWidth, this.frameBufferYDirectByteBuffer, this.FramebufferCbDirectByteBuffer, this.FramebufferCrDirectByteBuffer, null);
                } else if (this._colorSpace == RendererColorSpace.YCBCR444) {
                    YCbCrRenderer.GetYCbCrRenderer(logger).DrawDataYCbCr444(imageData, this.framebufferImageWidth, this.framebufferImageHeight, 0, 0, this.framebufferImageWidth, this.framebufferImageHeight, this.framebufferImageWidth, this.frameBufferYDirectByteBuffer, this.FramebufferCbDirectByteBuffer, this.FramebufferCrDirectByteBuffer, null);
                }
            }
            int renderSrcY = 0;
            int* dstPtr = (int*)data.Scan0;
            // Destination rows advance by framebufferWidth ints, which matches the locked bitmap's
            // stride because 32 bpp rows carry no padding.
            for (int j = 0; j < this.framebufferHeight; j++) {
                System.Runtime.InteropServices.Marshal.Copy(imageData, renderSrcY, (IntPtr)dstPtr, this.framebufferWidth);
                renderSrcY += this.framebufferImageWidth;
                dstPtr += this.framebufferWidth;
            }
            outImage.UnlockBits(data);
            Rectangle newRectangle = rectangle.IsEmpty ? new Rectangle(0, 0, this.framebufferWidth, this.framebufferHeight) : new Rectangle(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
            Bitmap bmp = new Bitmap(newRectangle.Width, newRectangle.Height, format);
            using (Graphics g = Graphics.FromImage(bmp)) {
                g.DrawImage(outImage, 0, 0, newRectangle, GraphicsUnit.Pixel);
            }
            outImage.Dispose();
            outImage = null;
            return bmp;
        } finally {
            // Unlocks the bits when an early return or an exception leaves outImage still set.
            if (outImage != null) {
                outImage.UnlockBits(data);
            }
        }

    }

    private void ClearYCbCrBuffers() {
        this.frameBufferYDirectByteBuffer = null;
        this.frameBufferCbDirectByteBuffer = null;
        this.frameBufferCrDirectByteBuffer = null;
    }

}

}
