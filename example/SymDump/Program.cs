/*
 * Reads every file named on the command line with one reused SymReader, printing each item as its
 * line, type and fields, and each failure as its error line and message. The exit code is 1 if any
 * file failed to open or any item failed, else 0.
 */
using System;
using System.Collections;
using ElveRo.PG5.Build;

namespace SymDump
{
	/// <summary>
	/// Prints every item that SymReader reads from the files named on the command line
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			// Counts files that failed to open plus failed items.
			int nErrors = 0;
			SymReader reader = new SymReader();
			foreach (string sFile in args)
			{
				if (!reader.Open(sFile))
				{
					Console.WriteLine("{0}: cannot be read ({1})", sFile, reader.ErrorID);
					nErrors++;
					continue;
				}
				while (true)
				{
					SymReader.ItemType type;
					object item;
					// A failure is reported before the ENDOFFILE check, so an error that arrives
					// with the end of the file is still printed and counted.
					bool bOk = reader.GetNextItem(out type, out item);
					if (!bOk)
					{
						Console.WriteLine("{0,4} ERROR {1}", reader.ErrorLine, reader.sErrorMessage);
						nErrors++;
					}
					if (type == SymReader.ItemType.ENDOFFILE)
						break;
					if (bOk)
						Console.WriteLine("{0,4} {1,-11} {2}", reader.LineNumber, type, describe(item));
				}
				reader.Close();
			}
			return nErrors == 0 ? 0 : 1;
		}

		/// <summary>
		/// The fields of an item on one line
		/// </summary>
		static string describe(object item)
		{
			if (item is SymReader.SymDecl sym)
				return string.Format("{0} {1} [{2}] \"{3}\" {4}", sym.sName, sym.Type, sym.Flags, sym.sExpression, sym.sComment);
			if (item is SymReader.Group grp)
				return string.Format("{0} level {1} {2}", grp.sName, grp.Level, grp.sComment);
			if (item is SymReader.BlockDef block)
				return string.Format("{0} {1} {2}", block.Type, block.sName, block.sComment);
			if (item is SymReader.Directive dir)
				return string.Format("{0} \"{1}\" {2}", dir.sDirective, dir.sParams, dir.sComment);
			// sInitValues is an untyped list and is copied to a string array for joining; a DB
			// without values has null there and prints nothing.
			if (item is SymReader.DBDef db)
				return string.Format("{0} [{1}] {2}", db.sName, db.sSize, db.sInitValues == null ? "" : string.Join(" | ", (string[])db.sInitValues.ToArray(typeof(string))));
			if (item is SymReader.TextDef text)
				return string.Format("{0} [{1}] {2} {3}", text.sName, text.sSize, text.CharSet, text.sText.Replace("\n", "\\n"));
			return string.Format("\"{0}\"", item);
		}
	}
}
