using System;

namespace SharpGL.Enumerations
{
	/// <summary>
	/// DataType
	/// </summary>
	public enum DataType : uint
	{
		/// <summary>
		/// GL_BYTE
		/// </summary>
		Byte					=				0x1400,

		/// <summary>
		/// GL_UNSIGNED_BYTE
		/// </summary>
		UnsignedByte			=				0x1401,

		/// <summary>
		/// GL_SHORT
		/// </summary>
		Short					=				0x1402,

		/// <summary>
		/// GL_UNSIGNED_SHORT
		/// </summary>
		UnsignedShort			=				0x1403,

		/// <summary>
		/// GL_INT
		/// </summary>
		Int						=				0x1404,

		/// <summary>
		/// GL_UNSIGNED_INT
		/// </summary>
		UnsignedInt				=				0x1405,

		/// <summary>
		/// GL_FLOAT
		/// </summary>
		Float					=				0x1406,

		/// <summary>
		/// GL_2_BYTES
		/// </summary>
		TwoBytes				=				0x1407,

		/// <summary>
		/// GL_3_BYTES
		/// </summary>
		ThreeBytes				=				0x1408,

		/// <summary>
		/// GL_4_BYTES
		/// </summary>
		FourBytes				=				0x1409,

		/// <summary>
		/// GL_DOUBLE
		/// </summary>
		Double					=				0x140A
	}
}
