namespace SharpGL.Enumerations
{
	/// <summary>
	/// BlendingDestinationFactor
	/// </summary>
	public enum BlendingDestinationFactor : uint
	{
		/// <summary>
		/// GL_ZERO
		/// </summary>
		Zero						=           0,

		/// <summary>
		/// GL_ONE
		/// </summary>
		One							=           1,

		/// <summary>
		/// GL_SRC_COLOR
		/// </summary>
		SourceColor					=			0x0300,

		/// <summary>
		/// GL_ONE_MINUS_SRC_COLOR
		/// </summary>
		OneMinusSourceColor			=			0x0301,

		/// <summary>
		/// GL_SRC_ALPHA
		/// </summary>
		SourceAlpha					=			0x0302,

		/// <summary>
		/// GL_ONE_MINUS_SRC_ALPHA
		/// </summary>
		OneMinusSourceAlpha			=			0x0303,

		/// <summary>
		/// GL_DST_ALPHA
		/// </summary>
		DestinationAlpha			=			0x0304,

		/// <summary>
		/// GL_ONE_MINUS_DST_ALPHA
		/// </summary>
		OneMinusDestinationAlpha	=			0x0305
		}
}
