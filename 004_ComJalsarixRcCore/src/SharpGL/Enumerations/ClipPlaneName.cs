namespace SharpGL.Enumerations
{
	/// <summary>
	/// ClipPlaneName
	/// </summary>
	public enum ClipPlaneName : uint
	{
		/// <summary>
		/// GL_CLIP_PLANE0
		/// </summary>
		ClipPlane0	=				0x3000,

		/// <summary>
		/// GL_CLIP_PLANE1
		/// </summary>
		ClipPlane1	=				0x3001,

		/// <summary>
		/// GL_CLIP_PLANE2
		/// </summary>
		ClipPlane2	=				0x3002,

		/// <summary>
		/// GL_CLIP_PLANE3
		/// </summary>
		ClipPlane3  =				0x3003,

		/// <summary>
		/// GL_CLIP_PLANE4
		/// </summary>
		ClipPlane4  =				0x3004,

		/// <summary>
		/// GL_CLIP_PLANE5
		/// </summary>
		ClipPlane5  =				0x3005
	}
}
