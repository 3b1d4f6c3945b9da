namespace SharpGL.Enumerations
{
	/// <summary>
	/// DrawBufferMode
	/// </summary>
	public enum DrawBufferMode : uint
	{
		/// <summary>
		/// No buffers are enabled for color writing
		/// </summary>
		None			= 0,

		/// <summary>
		/// GL_FRONT_LEFT
		/// </summary>
		FrontLeft		=				0x0400,

		/// <summary>
		/// GL_FRONT_RIGHT
		/// </summary>
		FrontRight		=				0x0401,

		/// <summary>
		/// GL_BACK_LEFT
		/// </summary>
		BackLeft		=				0x0402,

		/// <summary>
		/// GL_BACK_RIGHT
		/// </summary>
		BackRight		=				0x0403,
			
		/// <summary>
		/// GL_FRONT
		/// </summary>
		Front			=				0x0404,

		/// <summary>
		/// GL_BACK
		/// </summary>
		Back			=				0x0405,

		/// <summary>
		/// GL_LEFT
		/// </summary>
		Left			=				0x0406,

		/// <summary>
		/// GL_RIGHT
		/// </summary>
		Right			=				0x0407,

		/// <summary>
		/// GL_FRONT_AND_BACK
		/// </summary>
		FrontAndBack	=				0x0408,

		/// <summary>
		/// GL_AUXS
		/// </summary>
		Auxilliary0		=				0x0409,
		
		/// <summary>
		/// RENAMED
		/// </summary>
		Auxilliary1		=				0x040A,

		/// <summary>
		/// RENAMED
		/// </summary>
		Auxilliary2		=				0x040B,

		/// <summary>
		/// RENAMED
		/// </summary>
		Auxilliary3		=				0x040C
	}
}
