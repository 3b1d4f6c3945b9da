namespace SharpGL.Enumerations
{
	/// <summary>
	/// FeedbackToken
	/// </summary>
	public enum FeedbackToken : uint
	{
		/// <summary>
		/// GL_PASS_THROUGH_TOKEN
		/// </summary>
		PassThroughToken		=				0x0700,

		/// <summary>
		/// GL_POINT_TOKEN
		/// </summary>
		PointToken				=				0x0701,

		/// <summary>
		/// GL_LINE_TOKEN
		/// </summary>
		LineToken				=				0x0702,

		/// <summary>
		/// GL_POLYGON_TOKEN
		/// </summary>
		PolygonToken			=				0x0703,

		/// <summary>
		/// GL_BITMAP_TOKEN
		/// </summary>
		BitmapToken				=				0x0704,

		/// <summary>
		/// GL_DRAW_PIXEL_TOKEN
		/// </summary>
		DrawPixelToken			=				0x0705,

		/// <summary>
		/// GL_COPY_PIXEL_TOKEN
		/// </summary>
		CopyPixelToken			=				0x0706,

		/// <summary>
		/// GL_LINE_RESET_TOKEN
		/// </summary>
		LineResetToken			=				0x0707
	}
}
