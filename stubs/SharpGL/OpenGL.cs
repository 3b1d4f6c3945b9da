// Stand-in for SharpGL's OpenGL class (the SharpGL library can't be had here, and this machine has
// no OpenGL). It has the members that 004's OpenGL renderer calls, with the standard GL values of
// the constants; every call reports that OpenGL is not available, so the renderer reports itself
// unsupported and the GDI renderer is used.
using System;

namespace SharpGL
{
    public class OpenGL
    {
        public const uint GL_BGRA = 0x80E1;
        public const uint GL_BLEND = 0x0BE2;
        public const uint GL_CLAMP_TO_BORDER = 0x812D;
        public const uint GL_CULL_FACE = 0x0B44;
        public const uint GL_LINEAR = 0x2601;
        public const uint GL_LINEAR_MIPMAP_LINEAR = 0x2703;
        public const uint GL_LUMINANCE = 0x1909;
        public const uint GL_MODELVIEW = 0x1700;
        public const uint GL_ONE_MINUS_SRC_ALPHA = 0x0303;
        public const uint GL_PROJECTION = 0x1701;
        public const uint GL_QUADS = 0x0007;
        public const uint GL_REPLACE = 0x1E01;
        public const uint GL_RGBA = 0x1908;
        public const uint GL_SRC_ALPHA = 0x0302;
        public const uint GL_SRC_COLOR = 0x0300;
        public const uint GL_TEXTURE0 = 0x84C0;
        public const uint GL_TEXTURE_2D = 0x0DE1;
        public const uint GL_TEXTURE_ENV = 0x2300;
        public const uint GL_TEXTURE_ENV_MODE = 0x2200;
        public const uint GL_TEXTURE_MAG_FILTER = 0x2800;
        public const uint GL_TEXTURE_MIN_FILTER = 0x2801;
        public const uint GL_TEXTURE_WRAP_S = 0x2802;
        public const uint GL_TEXTURE_WRAP_T = 0x2803;
        public const uint GL_UNPACK_ALIGNMENT = 0x0CF5;
        public const uint GL_UNPACK_ROW_LENGTH = 0x0CF2;
        public const uint GL_UNSIGNED_BYTE = 0x1401;

        private static Exception NoGl()
        {
            return new NotSupportedException("OpenGL is not available");
        }

        /// <summary>
        /// SharpGL passes each of these calls on to the native OpenGL library; in this stub every
        /// call throws NotSupportedException instead.
        /// </summary>
        public void ActiveTexture(uint texture) { throw NoGl(); }
        public void Begin(uint mode) { throw NoGl(); }
        public void BindTexture(uint target, uint texture) { throw NoGl(); }
        public void BlendFunc(uint sfactor, uint dfactor) { throw NoGl(); }
        public void DeleteTextures(int n, uint[] textures) { throw NoGl(); }
        public void Disable(uint cap) { throw NoGl(); }
        public void Enable(uint cap) { throw NoGl(); }
        public void End() { throw NoGl(); }
        public void GenTextures(int n, uint[] textures) { throw NoGl(); }
        public void GenerateMipmapEXT(uint target) { throw NoGl(); }
        public void LoadIdentity() { throw NoGl(); }
        public void MatrixMode(uint mode) { throw NoGl(); }
        public void Ortho(double left, double right, double bottom, double top, double zNear, double zFar) { throw NoGl(); }
        public void PixelStore(uint pname, int param) { throw NoGl(); }
        public void TexCoord(float s, float t) { throw NoGl(); }
        public void TexEnv(uint target, uint pname, uint param) { throw NoGl(); }
        public void TexImage2D(uint target, int level, uint internalformat, int width, int height, int border, uint format, uint type, IntPtr pixels) { throw NoGl(); }
        public void TexImage2D(uint target, int level, uint internalformat, int width, int height, int border, uint format, uint type, byte[] pixels) { throw NoGl(); }
        public void TexParameter(uint target, uint pname, uint param) { throw NoGl(); }
        public void TexSubImage2D(uint target, int level, int xoffset, int yoffset, int width, int height, uint format, uint type, IntPtr pixels) { throw NoGl(); }
        public void TexSubImage2D(uint target, int level, int xoffset, int yoffset, int width, int height, uint format, uint type, byte[] pixels) { throw NoGl(); }
        public void Vertex(float x, float y) { throw NoGl(); }
    }
}
