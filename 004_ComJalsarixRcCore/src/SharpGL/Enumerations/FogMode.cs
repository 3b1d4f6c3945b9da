namespace SharpGL.Enumerations
{
	/// <summary>
	/// FogMode
	/// </summary>
	public enum FogMode : uint
	{
		/// <summary>
		/// GL_EXP
		/// </summary>
		Exp						=				0x0800,
		
		/// <summary>
		/// GL_EXP2
		/// </summary>
		Exp2					=				0x0801
	}
}
