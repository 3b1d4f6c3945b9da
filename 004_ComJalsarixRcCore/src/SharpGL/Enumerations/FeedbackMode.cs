namespace SharpGL.Enumerations
{
	/// <summary>
	/// FeedbackMode
	/// </summary>
	public enum FeedbackMode : uint
	{
		/// <summary>
		/// 2D
		/// </summary>
		TwoD					=				0x0600,

		/// <summary>
		/// 3D
		/// </summary>
		ThreeD					=				0x0601,

		/// <summary>
		/// 4D
		/// </summary>
		FourD					=				0x0602,

		/// <summary>
		/// 3D with color &amp; texture
		/// </summary>
		ThreeDColorTexture		=				0x0603,

		/// <summary>
		/// 4D with color &amp; texture
		/// </summary>
		FourDColorTexture		=				0x0604
	}
}
