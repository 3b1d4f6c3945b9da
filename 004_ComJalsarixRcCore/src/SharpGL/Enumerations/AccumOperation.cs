namespace SharpGL.Enumerations
{
	/// <summary>
	/// AccumOperation
	/// </summary>
	public enum AccumOperation : uint
	{
		/// <summary>
		///  accum
		/// </summary>
		Accum						= 0x0100,
							
		/// <summary>
		///  load
		/// </summary>
		Load						= 0x0101,
							
		/// <summary>
		///  return
		/// </summary>
		Return						= 0x0102,
							
		/// <summary>
		///  mult
		/// </summary>
		Multiple					= 0x0103,
							
		/// <summary>
		///  add
		/// </summary>
		Add							= 0x0104
	}
}
