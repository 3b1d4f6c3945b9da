using System;

namespace SharpGL.Enumerations
{
	/// <summary>
	/// AttributeMask - This is a bunch of existing constants for
	/// attribute flags. The flags can be combined to write
	/// things in more general ways. This is much like combining
	/// ModifierKeys in the .Net framework.
	/// </summary>
	[Flags]
	public enum AttributeMask : uint
	{
		/// <summary>
		/// None
		/// </summary>
		None = 0,
		/// <summary>
		/// Current
		/// </summary>
		Current			=				0x00000001,
		/// <summary>
		/// Point
		/// </summary>
		Point			=				0x00000002,
		/// <summary>
		/// Line
		/// </summary>
		Line			=				0x00000004,
		/// <summary>
		/// Polygon
		/// </summary>
		Polygon			=				0x00000008,
		/// <summary>
		/// PolygonStipple
		/// </summary>
		PolygonStipple	=				0x00000010,
		/// <summary>
		/// PixelMode
		/// </summary>
		PixelMode		=				0x00000020,
		/// <summary>
		/// Lighting
		/// </summary>
		Lighting		=				0x00000040,
		/// <summary>
		/// Fog
		/// </summary>
		Fog				=				0x00000080,
		/// <summary>
		/// Depth buffer
		/// </summary>
		DepthBuffer		=				0x00000100,
		/// <summary>
		/// Accumulation buffer 
		/// </summary>
		AccumBuffer		=				0x00000200,
		/// <summary>
		/// Stencil buffer
		/// </summary>
		StencilBuffer	=				0x00000400,
		/// <summary>
		/// Viewport
		/// </summary>
		Viewport		=				0x00000800,
		/// <summary>
		/// Transform
		/// </summary>
		Transform		=				0x00001000,
		/// <summary>
		/// Enable
		/// </summary>
		Enable			=				0x00002000,
		/// <summary>
		/// Color buffer
		/// </summary>
		ColorBuffer		=				0x00004000,
		/// <summary>
		/// Hint
		/// </summary>
		Hint			=				0x00008000,
		/// <summary>
		/// Eval
		/// </summary>
		Eval			=				0x00010000,
		/// <summary>
		/// List
		/// </summary>
		List			=				0x00020000,
		/// <summary>
		/// Texture
		/// </summary>
		Texture			=				0x00040000,
		/// <summary>
		/// Scissor
		/// </summary>
		Scissor			=				0x00080000,
		/// <summary>
		/// All of the buffers.
		/// </summary>
		All				=				0x000FFFFF
	};
}
