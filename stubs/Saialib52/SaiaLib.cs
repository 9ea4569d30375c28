// Stand-in for the maker's shared library Saialib52 (class SaiaLib): only the members that
// SymReader calls, written from their callers.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Saialib52
{
	/// <summary>
	/// Stand-in for the maker's shared helpers: text trimming, message catalogs and FFP values
	/// </summary>
	public static class SaiaLib
	{
		#region method TrimRight
		/// <summary>
		/// Drops trailing blanks (space, tab, CR, LF)
		/// </summary>
		public static void TrimRight(ref StringBuilder sb)
		{
			int n = sb.Length;
			while (n > 0 && (sb[n - 1] == ' ' || sb[n - 1] == '\t' || sb[n - 1] == '\r' || sb[n - 1] == '\n'))
				n--;
			sb.Length = n;
		}
		#endregion

		#region method GetSaiatextMessage
		/// <summary>
		/// The text of a message from the catalog sFile.txt beside the program, whose lines read
		/// "&lt;type&gt;&lt;number&gt;=&lt;text&gt;"
		/// </summary>
		/// <returns>the text, or type and number where the catalog has none</returns>
		public static string GetSaiatextMessage(string sFile, string sType, int nNumber)
		{
			string sKey = sType + nNumber + "=";
			string sPath = Path.Combine(AppContext.BaseDirectory, sFile + ".txt");
			if (File.Exists(sPath))
			{
				foreach (string sLine in File.ReadLines(sPath))
				{
					if (sLine.StartsWith(sKey, StringComparison.Ordinal))
						return sLine.Substring(sKey.Length);
				}
			}
			return sType + nNumber;
		}
		#endregion

		#region method PcdFFPToA
		/// <summary>
		/// Text of a 32-bit Fast Floating Point value: mantissa in bits 31-8, sign in bit 7,
		/// exponent in bits 6-0 (excess 64). A value that is not negative starts with ' '.
		/// </summary>
		public static string PcdFFPToA(uint Value)
		{
			uint mantissa = Value >> 8;
			int exponent = (int)(Value & 0x7F) - 64;
			float f = (float)(mantissa * Math.Pow(2, exponent - 24));
			if ((Value & 0x80) != 0 && mantissa != 0)
				return (-f).ToString(CultureInfo.InvariantCulture);
			return " " + f.ToString(CultureInfo.InvariantCulture);
		}
		#endregion
	}
}
