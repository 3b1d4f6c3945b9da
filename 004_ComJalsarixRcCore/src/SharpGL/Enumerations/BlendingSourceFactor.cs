namespace SharpGL.Enumerations
{
    /// <summary>
    /// BlendingSourceFactor
    /// </summary>
    public enum BlendingSourceFactor : uint
    {
        /// <summary>
        /// GL_DST_COLOR
        /// </summary>
        DestinationColor			=				0x0306,

        /// <summary>
        /// GL_ONE_MINUS_DST_COLOR
        /// </summary>
        OneMinusDestinationColor	=				0x0307,

        /// <summary>
        /// GL_SRC_ALPHA_SATURATE
        /// </summary>
        SourceAlphaSaturate			=				0x0308,

        /// <summary>
        /// GL_SRC_ALPHA refactored for users' convenience.
        /// </summary>
        SourceAlpha					=				0x0302
    }
}
