namespace ElveRo.PG5.Build
{
	#region enum DataType
	/// <summary>
	/// Data and block types. I to IST are the symbol types (up to LAST); DBX is a block kind only.
	/// </summary>
	public enum DataType
	{
		NONE = 0,
		INVALID,
		I,
		O,
		F,
		T,
		C,
		R,
		K,
		DB,
		TEXT,
		SEMA,
		COB,
		XOB,
		PB,
		FB,
		SB,
		ST,
		TR,
		IST,
		LAST,
		DBX
	};
	#endregion

	#region enum DataUnits
	/// <summary>
	/// Units in which FormatValue writes a value
	/// </summary>
	public enum DataUnits
	{
		DEC = 0,
		BIN,
		HEX,
		CHAR,
		FFP,
		IEEE,
		TIME_S,
		TIME_MS
	};
	#endregion

	#region enum BuildError
	/// <summary>
	/// Build errors. Each number is the number of its message in the catalog Sbuild52.
	/// </summary>
	public enum BuildError
	{
		NONE = 0,
		FILEREAD = 1,
		SYNTAX = 2,
		FATAL = 3,
		INVALIDSYMBOL = 4,
		RESERVEDWORD = 5,
		INVALIDSUBTYPE = 6,
		GROUPNESTING = 7,
		ENDGROUPWITHOUTGROUP = 8,
		WRONGENDGROUPNAME = 9,
		EXPECTEDDATATYPE = 10,
		INVALIDDATATYPE = 11,
		EXPECTEDSIZE = 12,
		UNEXPECTEDENDOFDB = 13,
		TOOMANYINITVALUES = 14,
		UNEXPECTEDENDOFTEXT = 15,
		MISSINGENDOFBLOCK = 16,
		UNEXPECTEDENDOFBLOCK = 17,
		WRONGENDOFBLOCK = 18
	};
	#endregion
}
