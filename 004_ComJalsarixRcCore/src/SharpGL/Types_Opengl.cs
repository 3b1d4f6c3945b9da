namespace SharpGL
{
	/// <summary>
	/// This enumeration is used by SharpGL as the means of drawing text.
	/// </summary>
	public enum FontOutlineFormat
	{
		/// <summary>
		/// Draw the font as lines.
		/// </summary>
		Lines,

		/// <summary>
		/// Draw the font as polygons.
		/// </summary>
		Polygons
	};

	/// <summary>
	/// POINTFLOAT is used by the system to hold floating-point coordinates.
	/// </summary>
	public struct POINTFLOAT 
	{
		/// <summary>
		/// Specifies the x-coordinate of a point.
		/// </summary>
		public float x;

		/// <summary>
		/// Specifies the y-coordinate of a point.
		/// </summary>
		public float y;
	} 

	/// <summary>
	/// GLYPHMETRICSFLOAT contains metrics for the ASCII character that it corresponds to
	/// </summary>
	public struct GLYPHMETRICSFLOAT 
	{
		/// <summary>
		/// gmfBlackBoxX is the width, in glyph coordinates, of the smallest rectangle that can be drawn around the glyph. The rectangle can be filled using a spot color from the current color palette.
		/// </summary>
		public float gmfBlackBoxX;

		/// <summary>
		/// gmfBlackBoxY is the height, in glyph coordinates, of the smallest rectangle that can be drawn around the glyph. The rectangle can be filled using a spot color from the current color palette.
		/// </summary>
		public float gmfBlackBoxY;

		/// <summary>
		/// gmfptGlyphOrigin is the position, in glyph coordinates, of the upper left corner of all smallest bounding rectangles of the glyph.
		/// </summary>
		public POINTFLOAT gmfptGlyphOrigin;

		/// <summary>
		/// gmfCellIncX is the horizontal distance, in glyph coordinates, from the origin of all glyph's smallest bounding rectangle to the origin of the subsequent glyph's smallest bounding rectangle when drawing a string of characters.
		/// </summary>
		public float gmfCellIncX;

		/// <summary>
		/// gmfCellIncY is the vertical distance, in glyph coordinates, from the origin of all glyph's smallest bounding rectangle to the origin of the subsequent glyph's smallest bounding rectangle when drawing a string of characters.
		/// </summary>
		public float gmfCellIncY;
	} 

	/// <summary>
	/// These are the different sorts of renderers that SharpGL uses.
	/// </summary>
	public enum RenderContextType
	{
		/// <summary>
		/// The DIBSection is a 'virtual' renderer which renders to a bitmap in memory. This is a more portable method of creating renderers.
		/// </summary>
		DIBSection,

		/// <summary>
		/// A Native Window context renderer creates a window in the Win32 api, which OpenGL renders to.
		/// </summary>
		NativeWindow,

		/// <summary>
		/// A Hidden Window context is the same as a native window, but it is not visible to the user.
		/// </summary>
		HiddenWindow,
		
		/// <summary>
		/// FBO is faster than DIBsection. Only works in OpenGL 2.0 or later.
		/// </summary>
		FBO
	};
}                       
