namespace SharpGL.Enumerations
{
	/// <summary>
	/// DepthFunction
	/// </summary>
	public enum DepthFunction : uint
	{
		/// <summary>
		/// Never
		/// </summary>
		Never						=			0x0200,
			
		/// <summary>
		/// Less
		/// </summary>
		Less						=			0x0201,

		/// <summary>
		/// Equal
		/// </summary>
		Equal						=			0x0202,

		/// <summary>
        /// Less than or equal to
		/// </summary>
		LessThanOrEqual				=			0x0203,

		/// <summary>
		/// Great
		/// </summary>
		Great						=			0x0204,

		/// <summary>
		/// Not equal
		/// </summary>
		NotEqual					=			0x0205,

		/// <summary>
		/// Greater than or equal to
		/// </summary>
		GreaterThanOrEqual			=			0x0206,

		/// <summary>
		/// Always
		/// </summary>
		Always						=			0x0207
	}
}
