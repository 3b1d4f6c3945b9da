namespace SharpGL.Enumerations
{
	/// <summary>
	/// FaceMode
	/// </summary>
	public enum FaceMode : uint 
	{
		/// <summary>
		/// GL_FRONT
		/// </summary>
		Front					=				0x0404,

		/// <summary>
		/// GL_FRONT_AND_BACK
		/// </summary>
		FrontAndBack			=				0x0408,

		/// <summary>
		/// GL_BACK
		/// </summary>
		Back					=				0x0405
	}
}
