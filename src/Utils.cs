using System;

namespace ElveRo.PG5.Build
{
	/// <summary>
	/// Helpers for symbol names and data types
	/// </summary>
	public static class Utils
	{
		#region constants
		const int MAXSYMBOLLEN = 80; // including '\0'

		/// <summary>
		/// The keywords the reader recognises itself
		/// </summary>
		static readonly string[] s_reservedWords =
		{
			"PUBL", "EXTN", "DOC", "TEXT", "ETEXT", "DB", "EDB",
			"EQU", "PEQU", "LEQU", "TEQU", "XEQU", "OEQU", "GEQU",
			"COB", "ECOB", "XOB", "EXOB", "PB", "EPB", "FB", "EFB", "SB", "ESB",
			"ST", "EST", "TR", "ETR", "IST", "DBX", "EDBX"
		};
		#endregion

		#region method IsIdentChar
		/// <summary>
		/// A letter, digit, '_' or '.'; with bFirst, a letter, '_' or '.'
		/// </summary>
		public static bool IsIdentChar(char c, bool bFirst)
		{
			return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '_' || c == '.' || (!bFirst && c >= '0' && c <= '9');
		}
		#endregion

		#region method IsValidSymbol
		/// <summary>
		/// A letter, '_' or '.' first, then letters, digits, '_' or '.', at most MAXSYMBOLLEN - 1 characters
		/// </summary>
		public static bool IsValidSymbol(string sSymbol)
		{
			if (string.IsNullOrEmpty(sSymbol) || sSymbol.Length >= MAXSYMBOLLEN)
				return false;
			for (int i = 0; i < sSymbol.Length; i++)
			{
				if (!IsIdentChar(sSymbol[i], i == 0))
					return false;
			}
			return true;
		}
		#endregion

		#region method IsReservedWord
		/// <summary>
		/// True if the symbol is one of the reader's keywords, ignoring case
		/// </summary>
		public static bool IsReservedWord(string sSymbol)
		{
			foreach (string sWord in s_reservedWords)
			{
				if (string.Equals(sWord, sSymbol, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}
		#endregion

		#region method GetDataTypeString
		/// <summary>
		/// The keyword of a data type, e.g. "COB"
		/// </summary>
		public static string GetDataTypeString(DataType Type)
		{
			return Type.ToString();
		}
		#endregion
	}
}
