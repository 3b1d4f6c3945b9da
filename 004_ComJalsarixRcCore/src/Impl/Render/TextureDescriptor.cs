namespace Com.Jalsarix.RcCore.Impl.Render {
    /// <summary>
    /// Encapsulates all information about Texture used for efficient Rendering.
    /// </summary>
    class TextureDescriptor {
        /// <summary>
        /// Texture color space mode.
        /// </summary>
        public RendererColorSpace ColorSpace {
            // Chooses how the texture data is laid out.
            get;
            set;
        }

        /// <summary>
        /// Texture unique id.
        /// </summary>
        public uint[] Textures {
            // Holds an array of texture ids, so one descriptor can carry several textures.
            get;
            set;
        }
    } // end of class TextureDescriptor
}
