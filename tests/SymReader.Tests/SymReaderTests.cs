/*
 * xUnit tests that run SymReader over files, streams and strings and check the items, flags and
 * errors it returns. Most tests pass a source to readString, which opens a new reader and collects
 * every GetNextItem result together with the reader's error id, error line and message, taken
 * right after each call. Assertions then index into that list, so they depend on which source
 * lines yield an item at all: $ATTR, PUBL, $CHARSET and lone labels yield none. File tests write
 * into a fresh folder under the temp path, and FormatValue is checked as a static call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ElveRo.PG5.Build;
using Xunit;
using ItemType = ElveRo.PG5.Build.SymReader.ItemType;
using SymDeclFlag = ElveRo.PG5.Build.SymReader.SymDeclFlag;

namespace ElveRo.PG5.Build.Tests
{
	public class SymReaderTests
	{
		#region helpers
		/// <summary>
		/// One result of GetNextItem
		/// </summary>
		class Read
		{
			public ItemType Type;
			public object Item;
			public bool bOk;
			/// <summary>
			/// These are copied right after each call because the next call replaces them; an item
			/// read without error has ErrorLine 0.
			/// </summary>
			public BuildError ErrorID;
			public int ErrorLine;
			public string sErrorMessage;

			/// <summary>
			/// A hard cast, so using Sym on a directive, comment or DB item throws
			/// InvalidCastException instead of giving null.
			/// </summary>
			public SymReader.SymDecl Sym { get { return (SymReader.SymDecl)Item; } }
		}

		/// <summary>
		/// Reads items up to ENDOFFILE, which is left out unless it comes with an error
		/// </summary>
		static List<Read> readAll(SymReader reader)
		{
			List<Read> list = new List<Read>();
			// The cap of 1000 reads stops a reader that never reaches ENDOFFILE from hanging the
			// test.
			while (list.Count < 1000)
			{
				Read read = new Read();
				read.bOk = reader.GetNextItem(out read.Type, out read.Item);
				read.ErrorID = reader.ErrorID;
				read.ErrorLine = reader.ErrorLine;
				read.sErrorMessage = reader.sErrorMessage;
				// A clean ENDOFFILE is dropped so indexes count only real items, but a failing one
				// is kept, because the fatal include test asserts on its error.
				if (read.Type != ItemType.ENDOFFILE || !read.bOk)
					list.Add(read);
				if (read.Type == ItemType.ENDOFFILE)
					break;
			}
			return list;
		}

		static List<Read> readString(string sSource)
		{
			SymReader reader = new SymReader();
			// Asserting here keeps a test from passing on an empty list from a reader that never
			// opened.
			Assert.True(reader.OpenString(sSource));
			return readAll(reader);
		}

		static string tempFolder()
		{
			// Each call gets its own GUID-named folder, so tests never share file names.
			string sFolder = Path.Combine(Path.GetTempPath(), "symreader-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(sFolder);
			return sFolder;
		}
		#endregion

		#region J1 reading a file by path, PUBL, include files
		[Fact]
		public void Open_PublInHideOrIfnincTurnsEquBeforeOrAfterIntoPequ()
		{
			string sFile = Path.Combine(tempFolder(), "main.src");
			// Before is declared ahead of its PUBL and After behind it, inside $HIDE and $IFNINC
			// sections. Both are expected as PEQU, so PUBL applies to a declaration on either side
			// of it, while Other keeps EQU.
			File.WriteAllText(sFile,
				"Before EQU F 1\n" +
				"$HIDE\n PUBL Before\n$ENDHIDE\n" +
				"$IFNINC\n PUBL After\n$ENDIF\n" +
				"After EQU F 2\n" +
				"Other EQU F 3\n");
			SymReader reader = new SymReader();
			Assert.True(reader.Open(sFile));
			List<Read> items = readAll(reader).FindAll(r => r.Type == ItemType.SYMBOL);
			Assert.True(reader.Close());

			Assert.Equal(new[] { "Before", "After", "Other" }, items.ConvertAll(r => r.Sym.sName));
			Assert.Equal(SymDeclFlag.PEQU, items[0].Sym.Flags);
			Assert.Equal(SymDeclFlag.PEQU, items[1].Sym.Flags);
			Assert.Equal(SymDeclFlag.EQU, items[2].Sym.Flags);

			// The same reader on a second file: PUBL inside a group in $HIDE
			File.WriteAllText(sFile, "$HIDE\n$GROUP G\nPUBL Y\n$ENDGROUP\n$ENDHIDE\n$GROUP G\nY EQU F 1\n$ENDGROUP\n");
			Assert.True(reader.Open(sFile));
			Assert.Equal(SymDeclFlag.PEQU, readAll(reader).Find(r => r.Type == ItemType.SYMBOL).Sym.Flags);
		}

		[Fact]
		public void Open_MissingFileFailsWithFileRead()
		{
			SymReader reader = new SymReader();
			Assert.False(reader.Open(Path.Combine(tempFolder(), "none.src")));
			Assert.Equal(BuildError.FILEREAD, reader.ErrorID);
			// A failed Open counts as one error in ErrorCount.
			Assert.Equal(1, reader.ErrorCount);
		}

		[Fact]
		public void Open_ReadsNestedIncludeFilesInPlaceRelativeToTheIncludingFile()
		{
			string sFolder = tempFolder();
			Directory.CreateDirectory(Path.Combine(sFolder, "sub"));
			// one.inc is found relative to main.src, and its own $INCLUDE two.inc relative to sub,
			// the folder of the including file. two.inc has no final newline, and its last line
			// must still be read.
			File.WriteAllText(Path.Combine(sFolder, "main.src"), "A EQU 1\n$INCLUDE \"sub/one.inc\" ; first\nD EQU 4\n");
			File.WriteAllText(Path.Combine(sFolder, "sub", "one.inc"), "$HIDE\nPUBL B\n$ENDHIDE\nB EQU 2\n$INCLUDE two.inc\n");
			File.WriteAllText(Path.Combine(sFolder, "sub", "two.inc"), "C EQU 3");
			SymReader reader = new SymReader();
			Assert.True(reader.Open(Path.Combine(sFolder, "main.src")));
			List<Read> items = readAll(reader);
			reader.Close();

			Assert.All(items, r => Assert.True(r.bOk));
			// A, B, C, D in this order shows each include's lines come exactly where its $INCLUDE
			// stands.
			Assert.Equal(new[] { "A", "B", "C", "D" }, items.FindAll(r => r.Type == ItemType.SYMBOL).ConvertAll(r => r.Sym.sName));
			// items[1] is the $INCLUDE directive; its sParams keep the quotes and stop before the
			// comment.
			Assert.Equal("\"sub/one.inc\"", ((SymReader.Directive)items[1].Item).sParams);
			// pass1 reads the include files too
			Assert.Equal(SymDeclFlag.PEQU, items.Find(r => r.Type == ItemType.SYMBOL && r.Sym.sName == "B").Sym.Flags);
		}

		[Fact]
		public void Include_MissingFileIsFatal()
		{
			string sFolder = tempFolder();
			File.WriteAllText(Path.Combine(sFolder, "main.src"), "A EQU 1\n$INCLUDE none.inc\nB EQU 2\n");
			SymReader reader = new SymReader();
			// Open itself already fails with FATAL on the missing include, before any item is
			// read.
			Assert.False(reader.Open(Path.Combine(sFolder, "main.src")));
			Assert.Equal(BuildError.FATAL, reader.ErrorID);

			// A string has no folder, so the include is given by full path, which Path.Combine
			// returns unchanged next to an empty folder. Here the failure only shows while
			// reading.
			List<Read> items = readString("$INCLUDE " + Path.Combine(sFolder, "none.inc") + "\nB EQU 2\n");
			// Just the directive and a failing ENDOFFILE: the fatal error ends the input, so B EQU
			// 2 is never read.
			Assert.Equal(2, items.Count);
			Assert.Equal(ItemType.DIRECTIVE, items[0].Type);
			Assert.False(items[1].bOk);
			Assert.Equal(ItemType.ENDOFFILE, items[1].Type);
			Assert.Equal(BuildError.FATAL, items[1].ErrorID);
			Assert.EndsWith(Path.Combine(sFolder, "none.inc"), items[1].sErrorMessage);
		}

		[Fact]
		public void Close_ClosesIncludeFilesStillOpen()
		{
			string sFolder = tempFolder();
			string sInclude = Path.Combine(sFolder, "one.inc");
			File.WriteAllText(Path.Combine(sFolder, "main.src"), "$INCLUDE one.inc\n");
			File.WriteAllText(sInclude, "A EQU 1\nB EQU 2\n");
			SymReader reader = new SymReader();
			Assert.True(reader.Open(Path.Combine(sFolder, "main.src")));
			SymReader.ItemType type;
			object item;
			// The first item is the $INCLUDE directive, the second A, which comes from inside the
			// include.
			reader.GetNextItem(out type, out item);
			reader.GetNextItem(out type, out item);
			Assert.Equal("A", ((SymReader.SymDecl)item).sName);
			Assert.Throws<IOException>(() => new FileStream(sInclude, FileMode.Open, FileAccess.Read, FileShare.None).Dispose());

			reader.Close();
			// After Close the exclusive open succeeds, so Close also disposed the include's
			// reader, not only the main file's.
			new FileStream(sInclude, FileMode.Open, FileAccess.Read, FileShare.None).Dispose();
		}
		#endregion

		#region J2 and J3 reading a stream or a string
		[Fact]
		public void OpenStream_ReadsTheStreamsLines()
		{
			SymReader reader = new SymReader();
			Assert.True(reader.OpenStream(new MemoryStream(Encoding.ASCII.GetBytes("; first\r\nA EQU 1\r\n"))));
			List<Read> items = readAll(reader);

			// CR LF line ends are dropped: the comment line comes as the plain string "; first".
			Assert.Equal(2, items.Count);
			Assert.Equal("; first", items[0].Item);
			Assert.Equal("A", items[1].Sym.sName);
		}

		[Fact]
		public void OpenString_ReadsEveryLineThenEndOfFile()
		{
			SymReader reader = new SymReader();
			// The empty middle line yields no item, and the last line has no newline.
			Assert.True(reader.OpenString("A EQU 1\n\nB EQU 2"));
			List<Read> items = readAll(reader);
			SymReader.ItemType type;
			object item;

			Assert.Equal(new[] { "A", "B" }, items.ConvertAll(r => r.Sym.sName));
			// A call after the end gives ENDOFFILE again, with true.
			Assert.True(reader.GetNextItem(out type, out item));
			Assert.Equal(ItemType.ENDOFFILE, type);
		}
		#endregion

		#region J4 symbol declarations
		[Fact]
		public void Equ_FormsTypesQualifiersSuffixesAndComment()
		{
			// Every line yields one SYMBOL, so items[i] is source line i + 1.
			List<Read> items = readString(
				"A EQU F 10 ; flag\n" +
				"B PEQU 1\nC LEQU 1\nD TEQU 1\nE XEQU 1\nG OEQU 1\nH GEQU 1\n" +
				"V EQU VOL F 11\n" +
				"M EQU DB RAM 4000\n" +
				"S EQU R IEEE 12\n" +
				"Fl EQU R 13 ;{F} float\n" +
				"Kc EQU 14 ;{K}\n" +
				"Step EQU ST 3 ;{I}\n" +
				"Q EQU 'A;B' ; quoted\n" +
				"Arr EQU x[3] := 1\n" +
				"U EQU 'A;\n");

			Assert.All(items, r => Assert.True(r.bOk));
			SymReader.SymDecl a = items[0].Sym;
			Assert.Equal(DataType.F, a.Type);
			Assert.Equal("10", a.sExpression);
			Assert.Equal("; flag", a.sComment);
			// B to H: each alternative keyword sets its own flag in place of EQU.
			Assert.Equal(new[] { SymDeclFlag.PEQU, SymDeclFlag.LEQU, SymDeclFlag.TEQU, SymDeclFlag.XEQU, SymDeclFlag.OEQU, SymDeclFlag.GEQU },
				items.GetRange(1, 6).ConvertAll(r => r.Sym.Flags));
			Assert.Equal(SymDeclFlag.EQU | SymDeclFlag.VOLFLAG, items[7].Sym.Flags);
			Assert.Equal(SymDeclFlag.EQU | SymDeclFlag.RAMXDB, items[8].Sym.Flags);
			Assert.Equal(SymDeclFlag.EQU | SymDeclFlag.IEEE, items[9].Sym.Flags);
			// A ;{F} tag at the start of the comment sets FLOAT and is cut from sComment, which
			// keeps "; float".
			Assert.Equal(SymDeclFlag.EQU | SymDeclFlag.FLOAT, items[10].Sym.Flags);
			Assert.Equal("; float", items[10].Sym.sComment);
			Assert.Equal(SymDeclFlag.EQU | SymDeclFlag.KTYPE, items[11].Sym.Flags);
			// ST with a ;{I} tag comes out as type IST.
			Assert.Equal(DataType.IST, items[12].Sym.Type);
			Assert.Equal("'A;B'", items[13].Sym.sExpression);
			// The brackets set ARRAY and the := initialiser sets HASFTINIT.
			Assert.Equal(SymDeclFlag.EQU | SymDeclFlag.ARRAY | SymDeclFlag.HASFTINIT, items[14].Sym.Flags);
			// With the quote left open, the whole rest 'A; is the expression, there is no comment,
			// and the item does not fail.
			Assert.Equal("'A;", items[15].Sym.sExpression);
			Assert.Null(items[15].Sym.sComment);
		}

		[Fact]
		public void Equ_WrongQualifierFlagsTheSymbol()
		{
			// VOL with type R and FLOAT with type F are wrong pairs; each symbol still comes back,
			// with ERROR in its flags.
			List<Read> items = readString("A EQU VOL R 1\nB EQU F FLOAT 2\n");

			Assert.All(items, r => Assert.True((r.Sym.Flags & SymDeclFlag.ERROR) != 0));
		}

		[Fact]
		public void Equ_GroupPrefixAndAbsoluteNames()
		{
			// Inside G, X becomes G.X, a leading '.' keeps .Y as written, and names inside an
			// expression get no prefix.
			List<Read> items = readString("$GROUP G\nX EQU 1\n.Y EQU 2\nZ EQU X + 1\n$ENDGROUP\n");

			Assert.Equal("G.X", items[1].Sym.sName);
			Assert.Equal(".Y", items[2].Sym.sName);
			Assert.Equal("X + 1", items[3].Sym.sExpression);
		}

		[Fact]
		public void Attr_PlainTagsAndInfoGoIntoTheNextDeclarationOnly()
		{
			// The $ATTR lines yield no items, so A is items[0]. The TAGS names are joined by a
			// tab, the free texts by a newline, each with a count of 2, and INFO adds FLOAT and
			// KTYPE. B right after gets none of it.
			List<Read> items = readString(
				"$ATTR TAGS = T1, T2\n" +
				"$ATTR INFO = FLOAT, K\n" +
				"$ATTR Edit me\n" +
				"$ATTR Twice\n" +
				"A EQU R 1\n" +
				"B EQU R 2\n");

			SymReader.SymDecl a = items[0].Sym;
			Assert.Equal(SymDeclFlag.EQU | SymDeclFlag.FLOAT | SymDeclFlag.KTYPE | SymDeclFlag.HASATTR | SymDeclFlag.HASTAGS, a.Flags);
			Assert.Equal(2, a.nTagNames);
			Assert.Equal("T1\tT2", a.sTagNames);
			Assert.Equal(2, a.nAttributes);
			Assert.Equal("Edit me\nTwice", a.sAttributes);
			Assert.Equal(SymDeclFlag.EQU, items[1].Sym.Flags);
		}

		[Fact]
		public void Attr_BadListsFail()
		{
			// A trailing comma, an unknown INFO word and TAGS without '=' each give one SYNTAX
			// failure, so three lines give three items.
			List<Read> items = readString("$ATTR TAGS = A,\n$ATTR INFO = WRONG\n$ATTR TAGS A\n");

			Assert.Equal(3, items.Count);
			Assert.All(items, r => Assert.Equal(BuildError.SYNTAX, r.ErrorID));
		}
		#endregion

		#region J5 DOC and EXTN
		[Fact]
		public void DocAndExtn_DeclareSymbols()
		{
			List<Read> items = readString(
				"DOC VOL F 300 ; doc\n" +
				"X EQU 5\n" +
				"$GROUP G\n" +
				"EXTN A F, .B, C RAM DB ; last\n" +
				"$ENDGROUP\n");

			// DOC has no name: VOL and the type F come first, then the expression 300.
			SymReader.SymDecl doc = items[0].Sym;
			Assert.Equal(ItemType.DOC, items[0].Type);
			Assert.Equal(DataType.F, doc.Type);
			Assert.Equal(SymDeclFlag.DOC | SymDeclFlag.VOLFLAG, doc.Flags);
			Assert.Equal("300", doc.sExpression);
			Assert.Equal("; doc", doc.sComment);

			// items[1] is X and items[2] the $GROUP, so the EXTN line gives items 3 to 5. Each
			// name is prefixed unless it starts with '.', any name may take a type, and only the
			// last carries the comment.
			List<Read> extns = items.GetRange(3, 3);
			Assert.All(extns, r => Assert.Equal(ItemType.EXTN, r.Type));
			Assert.Equal(new[] { "G.A", ".B", "G.C" }, extns.ConvertAll(r => r.Sym.sName));
			Assert.Equal(DataType.F, extns[0].Sym.Type);
			Assert.Equal(SymDeclFlag.EXTN | SymDeclFlag.RAMXDB, extns[2].Sym.Flags);
			Assert.Equal("; last", extns[2].Sym.sComment);
		}

		[Fact]
		public void DocAndExtn_InvalidTypesFail()
		{
			// Unknown type, missing type, unknown EXTN type and EXTN without a name; the first
			// three still return a SymDecl.
			List<Read> items = readString("DOC XYZ 1\nDOC 1\nEXTN A XYZ\nEXTN\n");

			Assert.Equal(new[] { BuildError.INVALIDDATATYPE, BuildError.EXPECTEDDATATYPE, BuildError.INVALIDDATATYPE, BuildError.SYNTAX },
				items.ConvertAll(r => r.ErrorID));
			Assert.All(items, r => Assert.False(r.bOk));
			// ANDing the three flag sets is nonzero only if ERROR is in every one.
			Assert.True((items[0].Sym.Flags & items[1].Sym.Flags & items[2].Sym.Flags & SymDeclFlag.ERROR) != 0);
		}
		#endregion

		#region J6 DB and TEXT definitions
		[Fact]
		public void Db_ValuesOverSeveralLinesWithCommentsAndEmptyValues()
		{
			List<Read> items = readString(
				"$GROUP G\n" +
				"DB 4000 [5] 1,,\n" +
				"\n" +
				"  3, ; three\n" +
				"  4 ; four\n" +
				"X EQU 1\n" +
				"$ENDGROUP\n");

			// items[0] is the $GROUP. The DB name 4000 gets no group prefix, but X after it does.
			SymReader.DBDef db = (SymReader.DBDef)items[1].Item;
			Assert.True(items[1].bOk);
			Assert.Equal("4000", db.sName);
			Assert.Equal("5", db.sSize);
			// The blank line gives no value, two commas in a row give an empty one, and a value's
			// comment is joined to it, as in "3; three".
			Assert.Equal(new object[] { "1", "", "3; three", "4; four" }, db.sInitValues.ToArray());
			Assert.Equal("G.X", items[2].Sym.sName);
		}

		[Fact]
		public void Db_EndsAtEdbCommentDirectiveReservedWordOrLastLine()
		{
			// Expected: EDB, ;ENDDB and ;EDB close a DB cleanly. After a trailing comma, $ATTR or
			// PUBL ends the DB with UNEXPECTEDENDOFDB; the $ATTR still marks A, and PUBL yields no
			// item. LD R 1 ends DB 5 cleanly and comes back as a CODELINE, and DB 6 without values
			// may end the input.
			List<Read> items = readString(
				"DB Name [INT/2] 1,\n2\nEDB\n" +
				"DB 1 [2] 1\n;ENDDB\n" +
				"DB 2 [2] 1\n;EDB\n" +
				"DB 3 [2] 1,\n$ATTR x\nA EQU 1\n" +
				"DB 4 [2] 1,\nPUBL A\n" +
				"DB 5 [2] 1\nLD R 1\n" +
				"DB 6 [2]\n");

			// DB items map to their name, code lines to their text, and declarations to the symbol
			// name.
			Assert.Equal(new[] { "Name", "1", "2", "3", "A", "4", "5", "LD R 1", "6" },
				items.ConvertAll(r => r.Item is SymReader.DBDef db ? db.sName : r.Item is string s ? s : r.Sym.sName));
			Assert.Equal(new[] { true, true, true, false, true, false, true, true, true }, items.ConvertAll(r => r.bOk));
			Assert.Equal(BuildError.UNEXPECTEDENDOFDB, items[3].ErrorID);
			Assert.Equal(SymDeclFlag.EQU | SymDeclFlag.HASATTR, items[4].Sym.Flags);
			Assert.Equal(ItemType.CODELINE, items[7].Type);
			Assert.Null(((SymReader.DBDef)items[8].Item).sInitValues);
		}

		[Fact]
		public void Db_TooManyValuesOrTrailingCommaFail()
		{
			// DB 1 has three values for size 2. DB 2 ends in a comma, so the EDB closes it with
			// UNEXPECTEDENDOFDB and yields no item of its own, which puts A at items[2].
			List<Read> items = readString("DB 1 [2] 1,2,3\nDB 2 [2] 1,\nEDB\nA EQU 1\n");

			Assert.Equal(BuildError.TOOMANYINITVALUES, items[0].ErrorID);
			Assert.Equal(BuildError.UNEXPECTEDENDOFDB, items[1].ErrorID);
			Assert.Equal("A", items[2].Sym.sName);
		}

		[Fact]
		public void Text_StringsOverSeveralLinesWithCharSet()
		{
			// GSM holds until a bare $CHARSET sets ANSI again. In TEXT 10 the <"> holds a quote
			// inside the string. ;ENDTEXT and ETEXT close a TEXT, and TEXT 12 ends at the next
			// directive.
			List<Read> items = readString(
				"$CHARSET GSM\n" +
				"TEXT 10 [30] \"a<\">b\",\n" +
				"  \"c\" ; note\n" +
				";ENDTEXT\n" +
				"TEXT 11 \"d\"\n" +
				"ETEXT\n" +
				"TEXT 12 \"e\"\n" +
				"$CHARSET\n" +
				"TEXT 13 \"f\"\n" +
				"A EQU 1\n");

			SymReader.TextDef text = (SymReader.TextDef)items[0].Item;
			Assert.All(items, r => Assert.True(r.bOk));
			Assert.Equal("10", text.sName);
			Assert.Equal("30", text.sSize);
			Assert.Equal(SymReader.CharSet.GSM, text.CharSet);
			// Each text line is kept with leading blanks dropped and its comment included, and
			// ends with '\n'.
			Assert.Equal("\"a<\">b\",\n\"c\" ; note\n", text.sText);
			Assert.Equal("\"d\"\n", ((SymReader.TextDef)items[1].Item).sText);
			Assert.Equal("\"e\"\n", ((SymReader.TextDef)items[2].Item).sText);
			Assert.Equal(SymReader.CharSet.ANSI, ((SymReader.TextDef)items[3].Item).CharSet);
			Assert.Equal("A", items[4].Sym.sName);
		}

		[Fact]
		public void Text_TrailingCommaOrUnterminatedStringFail()
		{
			// TEXT 1 ends in a comma before ETEXT and keeps the text read so far. TEXT 2's open
			// quote is a SYNTAX failure, and A is still read afterwards.
			List<Read> items = readString("TEXT 1 \"a\",\nETEXT\nTEXT 2 \"b\nA EQU 1\n");

			Assert.Equal(BuildError.UNEXPECTEDENDOFTEXT, items[0].ErrorID);
			Assert.Equal("\"a\",\n", ((SymReader.TextDef)items[0].Item).sText);
			Assert.Equal(BuildError.SYNTAX, items[1].ErrorID);
			Assert.Equal("A", items[2].Sym.sName);
		}
		#endregion

		#region J7 blocks and code lines
		[Fact]
		public void Blocks_GiveDefinitionsAndCodeLines()
		{
			// Both lines inside COB are CODELINEs, even the empty one, while the blank line after
			// ECOB yields nothing. Every end keyword returns the type and name of the block it
			// closes, so each pair appears twice. EST closes both ST and IST.
			List<Read> items = readString(
				"COB 0 ; main\n" +
				"  LD R 1\n" +
				"\n" +
				"ECOB\n" +
				"\n" +
				"SB 1\nST 2\nEST\nIST 3\nEST\nTR 4\nETR\nESB\n" +
				"FB Fb\nEFB\nPB Pb\nEPB\nXOB 16\nEXOB\nDBX 5\nEDBX\n");

			Assert.All(items, r => Assert.True(r.bOk));
			SymReader.BlockDef cob = (SymReader.BlockDef)items[0].Item;
			Assert.Equal(DataType.COB, cob.Type);
			Assert.Equal("0", cob.sName);
			Assert.Equal("; main", cob.sComment);
			Assert.Equal(new object[] { "  LD R 1", "" }, new[] { items[1].Item, items[2].Item });
			Assert.Equal(ItemType.CODELINE, items[2].Type);
			Assert.Equal(ItemType.ENDBLOCKDEF, items[3].Type);
			Assert.Equal(new[] { "SB 1", "ST 2", "ST 2", "IST 3", "IST 3", "TR 4", "TR 4", "SB 1", "FB Fb", "FB Fb", "PB Pb", "PB Pb", "XOB 16", "XOB 16", "DBX 5", "DBX 5" },
				items.GetRange(4, 16).ConvertAll(r => ((SymReader.BlockDef)r.Item).Type + " " + ((SymReader.BlockDef)r.Item).sName));
		}

		[Fact]
		public void Blocks_NestingErrors()
		{
			// XOB opens while COB 1 is still open, giving MISSINGENDOFBLOCK naming COB 1. EXOB
			// then closes XOB cleanly, yet ECOB is unexpected because COB was dropped. EPB after
			// FB F1 is the wrong end.
			List<Read> items = readString("COB 1\nXOB 2\nEXOB\nECOB\nFB F1\nEPB\n");

			Assert.Equal(BuildError.MISSINGENDOFBLOCK, items[0 + 1].ErrorID);
			Assert.Equal("Missing end of block: COB 1", items[1].sErrorMessage);
			Assert.True(items[2].bOk);
			Assert.Equal(BuildError.UNEXPECTEDENDOFBLOCK, items[3].ErrorID);
			Assert.Equal(BuildError.WRONGENDOFBLOCK, items[5].ErrorID);
			Assert.Equal("Wrong end of block: FB F1", items[5].sErrorMessage);
		}
		#endregion

		#region J8 groups
		[Fact]
		public void Groups_FullNamesAndLevels()
		{
			SymReader reader = new SymReader();
			reader.OpenString("$GROUP A\n$GROUP B ; bee\nX EQU 1\n$ENDGROUP B\n$ENDGROUP A\n");
			List<Read> items = readAll(reader);

			Assert.All(items, r => Assert.True(r.bOk));
			// A $GROUP item holds the new full name with a trailing '.' and its level. An
			// $ENDGROUP item holds the group left open after it, so the last one is empty at level
			// 0.
			Assert.Equal(new[] { "GROUP A. 1", "GROUP A.B. 2", "ENDGROUP A. 1", "ENDGROUP  0" },
				items.FindAll(r => r.Item is SymReader.Group).ConvertAll(r => r.Type + " " + ((SymReader.Group)r.Item).sName + " " + ((SymReader.Group)r.Item).Level));
			Assert.Equal("; bee", ((SymReader.Group)items[1].Item).sComment);
			Assert.Equal("A.B.X", items[2].Sym.sName);
			Assert.Equal(string.Empty, reader.GroupName);
		}

		[Fact]
		public void Groups_Errors()
		{
			// ENDGROUP C fails with the wrong name but still closes A, so the bare $ENDGROUP finds
			// no group open. $GROUP without a name is SYNTAX. Of the eleven nested groups, N10 at
			// items[14] fails with GROUPNESTING, and the last ten items are all expected to be ok.
			StringBuilder sb = new StringBuilder("$GROUP A\n$ENDGROUP C\n$ENDGROUP\n$GROUP\n");
			for (int i = 0; i < 11; i++)
				sb.Append("$GROUP N" + i + "\n");
			for (int i = 0; i < 11; i++)
				sb.Append("$ENDGROUP\n");
			List<Read> items = readString(sb.ToString());

			Assert.Equal(BuildError.WRONGENDGROUPNAME, items[1].ErrorID);
			Assert.Equal(BuildError.ENDGROUPWITHOUTGROUP, items[2].ErrorID);
			Assert.Equal(BuildError.SYNTAX, items[3].ErrorID);
			Assert.Equal(BuildError.GROUPNESTING, items[14].ErrorID);
			Assert.Equal(25, items.Count);
			Assert.True(items.GetRange(15, 10).TrueForAll(r => r.bOk));
		}

		[Fact]
		public void Groups_DisableGroupStack()
		{
			SymReader reader = new SymReader();
			// With the stack off, each group item names only its own group at level 0, X gets no
			// prefix, and the extra $ENDGROUP passes.
			reader.DisableGroupStack = true;
			reader.OpenString("$GROUP A\n$GROUP B\nX EQU 1\n$ENDGROUP B\n$ENDGROUP A\n$ENDGROUP\n");
			List<Read> items = readAll(reader);

			Assert.All(items, r => Assert.True(r.bOk));
			Assert.Equal("B", ((SymReader.Group)items[1].Item).sName);
			Assert.Equal(0, ((SymReader.Group)items[1].Item).Level);
			Assert.Equal("X", items[2].Sym.sName);
			Assert.Equal("A", ((SymReader.Group)items[4].Item).sName);
		}
		#endregion

		#region J9 directives, comments, labels and $SKIP sections
		[Fact]
		public void Directives_CommentsAndLabels()
		{
			// The comment loses its trailing blanks. $REPORT keeps its raw parameters, ';' and
			// blanks included. $Dummy is upper-cased, with parameters and comment split. Lbl:
			// alone yields no item, while Go: LD R 1 is one CODELINE.
			List<Read> items = readString(
				"; note  \n" +
				"$REPORT  a;b \n" +
				"$Dummy p1 p2 ; c\n" +
				"Lbl:\n" +
				"Go: LD R 1\n");

			Assert.Equal(ItemType.COMMENT, items[0].Type);
			Assert.Equal("; note", items[0].Item);
			SymReader.Directive report = (SymReader.Directive)items[1].Item;
			Assert.Equal("$REPORT", report.sDirective);
			Assert.Equal(" a;b ", report.sParams);
			Assert.Null(report.sComment);
			SymReader.Directive dummy = (SymReader.Directive)items[2].Item;
			Assert.Equal("$DUMMY", dummy.sDirective);
			Assert.Equal("p1 p2", dummy.sParams);
			Assert.Equal("; c", dummy.sComment);
			Assert.Equal(ItemType.CODELINE, items[3].Type);
			Assert.Equal("Go: LD R 1", items[3].Item);
			Assert.Equal(4, items.Count);
		}

		[Fact]
		public void Skip_EveryLineComesOnceAsComment()
		{
			// The $SKIP line and every line up to $ENDSKIP come as one COMMENT holding the raw
			// text, even the blank line, the open string and the $INCLUDE of a missing file, which
			// is never opened.
			List<Read> items = readString(
				"$SKIP\n" +
				"  X EQU 1\n" +
				"\n" +
				"\"open\n" +
				"$INCLUDE none.inc\n" +
				"$ENDSKIP ; end\n" +
				"Y EQU 2\n");

			Assert.All(items, r => Assert.True(r.bOk));
			Assert.Equal(new object[] { "$SKIP", "  X EQU 1", "", "\"open", "$INCLUDE none.inc" }, items.GetRange(0, 5).ConvertAll(r => r.Item).ToArray());
			Assert.True(items.GetRange(0, 5).TrueForAll(r => r.Type == ItemType.COMMENT));
			Assert.Equal("$ENDSKIP", ((SymReader.Directive)items[5].Item).sDirective);
			Assert.Equal("Y", items[6].Sym.sName);
		}
		#endregion

		#region J10 errors
		[Fact]
		public void Errors_ReportIdLineCountAndCatalogText()
		{
			SymReader reader = new SymReader();
			reader.OpenString("A EQU 1\n\"open\nB EQU \x01\nECOB\nC EQU 3\n");
			List<Read> items = readAll(reader);

			Assert.False(items[1].bOk);
			Assert.Equal(ItemType.UNKNOWN, items[1].Type);
			Assert.Equal(BuildError.SYNTAX, items[1].ErrorID);
			Assert.Equal(2, items[1].ErrorLine);
			Assert.Equal("Syntax error: \"open", items[1].sErrorMessage);
			Assert.True(items[2].bOk);
			Assert.Equal(BuildError.UNEXPECTEDENDOFBLOCK, items[3].ErrorID);
			Assert.Equal(4, items[3].ErrorLine);
			Assert.Equal("Unexpected end of block", items[3].sErrorMessage);
			Assert.True(items[4].bOk);
			Assert.Equal(0, items[4].ErrorLine);
			Assert.Equal(2, reader.ErrorCount);
		}
		#endregion

		#region J11 FormatValue
		[Fact]
		public void FormatValue_EveryUnit()
		{
			// BIN gives binary digits without leading zeros and a Q suffix: 5 is 101Q.
			Assert.Equal("101Q", SymReader.FormatValue(5, DataUnits.BIN));
			Assert.Equal("'ABCD'", SymReader.FormatValue(0x41424344, DataUnits.CHAR));
			// Bytes run from high to low, and those outside the printable range appear as
			// <decimal>: 0x0D is <13>, 0xC8 is <200>.
			Assert.Equal("'A<13><200>B'", SymReader.FormatValue(0x410DC842, DataUnits.CHAR));
			// FFP: mantissa 0x800000 times 2 to the power (0x41 - 64 - 24) gives 1. The leading
			// blank that PcdFFPToA puts before a value that is not negative is dropped.
			Assert.Equal("1", SymReader.FormatValue(0x80000041, DataUnits.FFP));
			// The mantissa is 0xC00000, and the low byte 0xC0 has the sign bit 0x80 set, exponent
			// 0x40 - 64 = 0. So 0xC00000 / 2^24 = 0.75, negated.
			Assert.Equal("-0.75", SymReader.FormatValue(0xC00000C0, DataUnits.FFP));
			Assert.Equal("0", SymReader.FormatValue(0, DataUnits.FFP));
			// HEX always gives eight digits and an H suffix.
			Assert.Equal("000000FFH", SymReader.FormatValue(255, DataUnits.HEX));
			Assert.Equal("T#12S", SymReader.FormatValue(12, DataUnits.TIME_S));
			Assert.Equal("T#12MS", SymReader.FormatValue(12, DataUnits.TIME_MS));
			Assert.Equal("-1.5", SymReader.FormatValue(0xBFC00000, DataUnits.IEEE));
			// DEC treats the value as unsigned, so all ones is 4294967295, not -1.
			Assert.Equal("4294967295", SymReader.FormatValue(uint.MaxValue, DataUnits.DEC));
		}
		#endregion
	}
}
