namespace SharpGL.Enumerations
{
	/// <summary>
	/// BeginMode
	/// </summary>
	public enum BeginMode : uint
	{
		/// <summary>
		/// GL_POINTS
		/// </summary>
		Points			=				0x0000,
		/// <summary>
		/// GL_LINES
		/// </summary>
		Lines			=				0x0001,
		/// <summary>
		/// GL_LINE_LOOP
		/// </summary>
		LineLoop		=				0x0002,
		/// <summary>
		/// GL_LINE_STRIP
		/// </summary>
		LineStrip		=				0x0003,
		/// <summary>
		/// GL_TRIANGLES
		/// </summary>
		Triangles		=				0x0004,
		/// <summary>
		/// GL_TRIANGLE_STRIP
		/// </summary>
		TriangleString	=				0x0005,
		/// <summary>
		/// GL_TRIANGLE_FAN
		/// </summary>
		TriangleFan		=				0x0006,
		/// <summary>
		/// GL_QUADS
		/// </summary>
		Quads			=				0x0007,
		/// <summary>
		/// GL_QUAD_STRIP
		/// </summary>
		QuadStrip		=				0x0008,
		/// <summary>
		/// GL_POLYGON
		/// </summary>
		Polygon			=				0x0009
	};
}
