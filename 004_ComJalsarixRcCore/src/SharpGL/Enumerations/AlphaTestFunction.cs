namespace SharpGL.Enumerations
{
	/// <summary>
	/// AlphaTestFunction
	/// </summary>
	public enum AlphaTestFunction : uint
	{
		/// <summary>
		///  GL_NEVER
		/// </summary>
		Never						= 0x0200,

		/// <summary>
		///  GL_LESS
		/// </summary>
		Less						= 0x0201,

		/// <summary>
		///  GL_EQUAL
		/// </summary>
		Equal						= 0x0202,

		/// <summary>
		///  GL_LEQUAL
		/// </summary>
		LessThanOrEqual				= 0x0203,

		/// <summary>
		///  GL_GREATER
		/// </summary>
		Great						= 0x0204,

		/// <summary>
		///  GL_NOTEQUAL
		/// </summary>
		NotEqual					= 0x0205,

		/// <summary>
		///  GL_GEQUAL
		/// </summary>
		GreaterThanOrEqual			= 0x0206,

		/// <summary>
		///  GL_ALWAYS
		/// </summary>
		Always						= 0x0207
	}
}
