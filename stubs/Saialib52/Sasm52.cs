// Stand-in for the maker's shared library Saialib52 (class Sasm52): only the member that
// SymReader calls, written from its caller.
using System.Globalization;
using System.Text;

namespace Saialib52
{
	/// <summary>
	/// Stand-in for the maker's assembler helpers
	/// </summary>
	public static class Sasm52
	{
		#region method PcdIEEEFloatToA
		/// <summary>
		/// Writes the text of an IEEE float into sb in place of what it held
		/// </summary>
		public static void PcdIEEEFloatToA(float Value, StringBuilder sb)
		{
			sb.Length = 0;
			sb.Append(Value.ToString(CultureInfo.InvariantCulture));
		}
		#endregion
	}
}
