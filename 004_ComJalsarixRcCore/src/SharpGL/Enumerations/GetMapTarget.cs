namespace SharpGL.Enumerations
{
	/// <summary>
	/// GetMapTarget
	/// </summary>
	public enum GetMapTarget : uint
	{
		/// <summary>
		/// GL_COEFF
		/// </summary>
		Coeff				=					0x0A00,

		/// <summary>
		/// GL_ORDER
		/// </summary>
		Order				=					0x0A01,

		/// <summary>
		/// GL_DOMAIN
		/// </summary>
		Domain				=					0x0A02
	}
}
