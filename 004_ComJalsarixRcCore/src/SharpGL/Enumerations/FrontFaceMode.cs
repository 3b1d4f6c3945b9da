namespace SharpGL.Enumerations
{
	/// <summary>
	/// FrontFaceMode
	/// </summary>
	public enum FrontFaceMode : uint
	{
		/// <summary>
		/// GL_CW
		/// </summary>
		ClockWise				=				0x0900,

		/// <summary>
		/// GL_CCW
		/// </summary>
		CounterClockWise		=				0x0901
	}
}
