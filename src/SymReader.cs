using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Collections.Specialized;
using Saialib52;

namespace ElveRo.PG5.Build
{
	/// <summary>
	/// Callers pick Open, OpenStream or OpenString, then call GetNextItem repeatedly until it
	/// yields ENDOFFILE; after Open, Close ends every scan still open on the scanner.
	/// </summary>
	public class SymReader
	{
		/// <summary>
		/// In this class the value serves only as the starting capacity of the group-name and tag
		/// builders; nothing here rejects a longer name.
		/// </summary>
		protected const int MAXSYMBOLLEN = 80; // including '\0'
		/// <summary>
		/// Size of m_iGroupStack and the limit checked by pushGroup: with ten groups open, the next
		/// $GROUP fails with GROUPNESTING.
		/// </summary>
		protected const int MAXGROUPLEVEL = 10;
		protected const int MAXTAGGROUPLEVEL = 10;

		#region public constants
		#region enums
		/// <summary>
		/// Tells the caller what Item holds: SYMBOL, DOC and EXTN carry a SymDecl, GROUP and
		/// ENDGROUP a Group, TEXTDEF a TextDef, DBDEF a DBDef, BLOCKDEF and ENDBLOCKDEF a BlockDef,
		/// DIRECTIVE a Directive, CODELINE and COMMENT the line as a string, UNKNOWN after a
		/// scanner error the raw line, and ENDOFFILE null.
		/// </summary>
		public enum ItemType
		{
			UNKNOWN = 0,
			ENDOFFILE,
			COMMENT,
			GROUP,
			ENDGROUP,
			SYMBOL,
			DOC,
			EXTN,
			TEXTDEF,
			DBDEF,
			DBXDEF,
			FBPARAMLIST,
			SFPARAMLIST,
			OVERRIDE,
			BLOCKDEF,
			ENDBLOCKDEF,
			CODELINE,
			DIRECTIVE
		};

		/// <summary>
		/// Set by the $CHARSET directive and copied into each TextDef when it is created; init and
		/// any $CHARSET whose argument is neither OEM nor GSM set it back to ANSI.
		/// </summary>
		public enum CharSet
		{
			ANSI,
			OEM,
			GSM,
		}
		#endregion

		#region flags
		/// <summary>
		/// Bits 0 to 3 and 8 to 10 record which EQU form declared a symbol, and doEQU sets exactly
		/// one of them; the remaining bits are qualifiers added by doSubtype, the ';{x}' suffix and
		/// $ATTR lines, and ERROR marks a declaration parsed with a problem.
		/// </summary>
		[Flags]
		public enum SymDeclFlag : uint
		{
			EQU = 1 << 0,
			PEQU = 1 << 1,
			LEQU = 1 << 2,
			TEQU = 1 << 3,
			XEQU = 1 << 8,
			OEQU = 1 << 9,
			GEQU = 1 << 10,
			SPARE2 = 1 << 11,

			DOC = 1 << 4,       // symbol has been defined by DOC (e.g. DB, TEXT)
			EXTN = 1 << 5,      // extn symbol
			USELOCALDEC = 1 << 6,	// Uses local code
			INSIDEBLOCK = 1 << 7,	// I-type declared symbol is inside ST,{TR},GS block

			KTYPE = 1 << 12,	// Declared with F,{K}
			FLOAT = 1 << 13,	// Declared with R,{FLOAT}
			IST = 1 << 14,      // Declared with IST block
			IEEE = 1 << 15,		// Declared with R,{IEEE}
			ARRAY = 1 << 16,	// Array (when complete information not available)

			VOLFLAG = 1 << 17,      // Declared with F,{VOL}
			RAMXDB = 1 << 18,       // Declared with TEXT|DB,{RAM}
			AUTOALLOC = 1 << 19,    // address will not be defined by user (auto allocate required)

			/// <summary>
			/// HASTAGS and HASATTR are set by assignAttributes when buffered $ATTR tags or
			/// attribute lines exist; HASFTINIT is set by doEQU when the expression contains ":=".
			/// </summary>
			HASTAGS = 1 << 24,
			HASATTR = 1 << 25,
			HASDATA = 1 << 26,
			HASFTINIT = 1 << 27,	// Has <x>:=<value>

			/// <summary>
			/// Written as 1u because 1 &lt;&lt; 31 as an int constant is negative and cannot
			/// convert to the uint underlying type.
			/// </summary>
			ERROR = 1u << 31
		}
		#endregion
		#endregion

		#region type definitions
		#region symbol declaration object
		/// <summary>
		/// Built by doEQU (SYMBOL), doDOC (DOC) and doEXTN (EXTN). Names from doEQU and doEXTN
		/// carry the current group prefix unless they begin with '.', and only doEQU fills
		/// BlockType and sBlockName from the block that is open at the time.
		/// </summary>
		public class SymDecl
		{
			public string sName;
			public DataType Type;
			public string sExpression;
			public string sComment;
			public SymDeclFlag Flags;
			public DataType BlockType;
			public string sBlockName;
			public int nTagNames;   // Number of tags
			public string sTagNames; // Tab delimited string
			/// <summary>
			/// Count of $ATTR lines buffered before the declaration; sAttributes holds their text
			/// joined with "\n", for example "EDIT a\nEDIT b" with a count of 2.
			/// </summary>
			public int nAttributes;
			public string sAttributes;
		}
		#endregion

		#region block definition object
		/// <summary>
		/// Filled by doBlock. For an opening keyword sName is the expression after the keyword,
		/// with the group prefix; for a closing keyword it is the name of the block being closed.
		/// sLine keeps the untouched source line.
		/// </summary>
		public class BlockDef
		{
			public string sName;
			public DataType Type;
			public string sComment;
			public string sTimebase;
			public string sLine;
		}
		#endregion

		#region DB definition object
		/// <summary>
		/// sSize is the text inside the brackets after the name, and an empty string for "[]".
		/// sInitValues holds one string per value, with any comment on the same line appended, and
		/// stays null when the head line carries no values.
		/// </summary>
		public class DBDef
		{
			public string sName;
			public string sSize;
			public ArrayList sInitValues;
		}
		#endregion

		#region TEXT definition object
		/// <summary>
		/// CharSet is taken from the latest $CHARSET at the time the definition starts; sText is
		/// built line by line by doTEXT.
		/// </summary>
		public class TextDef
		{
			public string sName;
			public string sSize;
			public CharSet CharSet;
			public string sText; // Each line ends with "\n"
		}
		#endregion

		#region tag declaration object
		public class Tag
		{
			public string sName;
			public string sComment;
		}
		#endregion

		#region group object
		/// <summary>
		/// With the group stack enabled, sName is the full dotted prefix, such as "A.B.", and Level
		/// is the depth after the push for GROUP or after the pop for ENDGROUP; with
		/// DisableGroupStack it is the bare name and level 0.
		/// </summary>
		public class Group
		{
			public string sName;
			public string sComment;
			public int Level;
		}
		#endregion

		#region directive object
		/// <summary>
		/// sDirective is the upper-cased directive word including its '$'; sParams is the rest of
		/// the line, and sComment the text from ';' when the directive allows comments.
		/// </summary>
		public class Directive
		{
			public string sDirective;
			public string sParams;
			public string sComment;
		}
		#endregion

		#region FBX parameter declarations
		public class FBParamList
		{
			public string sFBName;
			public ArrayList ParamList;
		}

		public class FBParam
		{
			public int Number;
			public string sParamName;
			public DataType Type;
			public int ArraySize;
			public Direction Dir;
			public string sComment;
		}
		#endregion

		#region SFX parameter declarations
		public class SFParamList
		{
			public string sLibraryName;
			public int LibraryNumber; // 0 if unassigned
			public string sFunctionName;
			public int FunctionNumber; // 0 if unassigned
			public string sNumParams; // If sNumParams != null and NumParams <= 0 then symbol value
			public int NumParams;
			public ArrayList ParamList;
		}

		public class SFParam
		{
			public int Number;
			public DataType Type;
			public int ArraySize;
			public Direction Dir;
			public string sComment;
		}
		#endregion

		#region other enums
		public enum AttrType
		{
			UNKNOWN = 0,
			EDIT,
			TAGS
		};

		/// <summary>
		/// INOUT has the value 3, which equals IN | OUT numerically.
		/// </summary>
		public enum Direction
		{
			IN = 1,
			OUT = 2,
			INOUT = 3
		};
		#endregion
		#endregion

		#region member variables
		/// <summary>
		/// One scanner serves every pass; Open ends the pre-scan and restarts the same path so the
		/// normal pass begins again at the top of the file.
		/// </summary>
		protected Scanner m_scanner;
		/// <summary>
		/// Current token shared by all parsing methods; each one leaves it on the first token it
		/// did not consume, and callers test it (for example against EOL) to decide success.
		/// </summary>
		protected ScannerToken m_token;
		/// <summary>
		/// Set by Open when the extension is ".sy5" or ".saiasym", compared in lower case.
		/// </summary>
		protected bool m_bSymFile;
		protected SymbolNameComparer m_symbolNameComparer;
		//
		protected CharSet m_charSet;
		//
		protected StringBuilder m_sbGroupName;
		/// <summary>
		/// For each open group, the length m_sbGroupName had before that group's name was appended;
		/// popGroup truncates back to it. With "A." open, $GROUP B stores 2 and the builder becomes
		/// "A.B.".
		/// </summary>
		protected int[] m_iGroupStack;
		/// <summary>
		/// Number of open groups; doEQU also uses a value above zero to decide whether to prefix a
		/// symbol name.
		/// </summary>
		protected int m_iGroupLevel;
		/// <summary>
		/// Set when pushGroup overflows and only cleared by init; while it is set, GetNextItem
		/// passes over an $ENDGROUP that finds no open group, since the overflowing $GROUP lines
		/// were never pushed.
		/// </summary>
		protected bool m_bGroupNestingErr;
		//
		protected bool m_bNestedInSB;
		/// <summary>
		/// Name of the enclosing SB, kept so that closing an ST, TR or IST nested in it restores
		/// the SB as the open block.
		/// </summary>
		protected string m_sSBName;
		//
		protected StringBuilder m_sbTagGroupNames;
		protected int[] m_iTagGroupStack; // Index of StringBuilder last used character after adding group name
		protected int m_iTagGroupLevel;
		protected bool m_bTagGroupNestingErr;
		//
		protected Hashtable m_hashPUBL;
		/// <summary>
		/// Queue of EXTN declarations after the first one on a line; GetNextItem hands them out one
		/// per call before reading any further input.
		/// </summary>
		protected List<SymDecl> m_listExtns;
		//
		protected int m_nAttrs;
		protected StringBuilder m_sbAttrs;
		protected int m_nTags;
		protected StringBuilder m_sbTags;
		protected SymDeclFlag m_attrInfoFlags;
		/// <summary>
		/// Scratch builder shared by getExpression, doEQU, doDB and its helpers, doTEXT, doPUBL,
		/// doEXTN and doDirective; its contents hold only until the next of these calls.
		/// </summary>
		protected StringBuilder m_sb;
		//
		protected string m_sErrorMessage;
		/// <summary>
		/// Detail text, often a symbol or block name, that GetNextItem appends to the error message
		/// after a colon.
		/// </summary>
		protected string m_sErrorInfo;
		/// <summary>
		/// Stays 0 when the error is met at end of file; otherwise it is the scanner's line number
		/// when the message is built.
		/// </summary>
		protected int m_errorLine;
		protected int m_errorCount;
		/// <summary>
		/// Cleared to NONE at the start of each pass through the GetNextItem loop; doSubtype and
		/// doDOC set it only while it is still NONE, so the first error found on a line wins.
		/// </summary>
		protected BuildError m_errorID;
		/// <summary>
		/// The block currently open, NONE outside any block; while it is not NONE, an empty line is
		/// returned as a CODELINE instead of being passed over.
		/// </summary>
		protected DataType m_blockType;
		protected string m_sBlockName;
		/// <summary>
		/// When true, pushGroup and popGroup do nothing, GroupName is empty and Group items carry
		/// only the bare name at level 0; the prefix builder then stays empty, so declared names
		/// get no prefix.
		/// </summary>
		public bool DisableGroupStack;
		/// <summary>
		/// Set by isBlock and read by doBlock right after; at most one of the pair is not NONE,
		/// telling doBlock whether the keyword opens or closes a block.
		/// </summary>
		protected DataType m_beginBlockType;
		protected DataType m_endBlockType;
		#endregion

		#region public properties

		public string sErrorMessage { get { return m_sErrorMessage; } }
		public int ErrorLine { get { return m_errorLine; } }
		public int ErrorCount { get { return m_errorCount; } }
		public BuildError ErrorID { get { return m_errorID; } }
		public DataType BlockType { get { return m_blockType; } }
		public string sBlockName { get { return m_sBlockName; } }
		/// <summary>
		/// Dotted prefix of the open groups with its trailing '.', for example "A.B." inside $GROUP
		/// A and $GROUP B.
		/// </summary>
		public string GroupName
		{
			get
			{
				if (DisableGroupStack || m_sbGroupName == null)
					return string.Empty;
				return m_sbGroupName.ToString();
			}
		}
		public int LineNumber { get { return m_scanner.LineNumber; } }
		public string sLine { get { return m_scanner.sLine; } }
		#endregion

		#region public methods

		#region constructor

		/// <summary>
		/// Constructor
		/// </summary>
		public SymReader()
		{
			m_scanner = new Scanner();
			m_sbGroupName = new StringBuilder(MAXSYMBOLLEN);
			m_iGroupStack = new int[MAXGROUPLEVEL];
			m_sb = new StringBuilder();
			m_hashPUBL = null;
			m_sbAttrs = null;
			m_sbTags = null;
			m_symbolNameComparer = new SymbolNameComparer();
			DisableGroupStack = false;
			// init has to run last because it resets the builder and array created above; called
			// earlier, it would dereference null fields.
			init();
		}
		#endregion

		#region method init
		/// <summary>
		/// Initialize/reset the reader
		/// </summary>
		protected void init()
		{
			// Resets all per-read state, so one reader can be reused; every Open, OpenStream and
			// OpenString call starts here.
			m_errorCount = 0;
			m_sErrorInfo = null;
			m_sErrorMessage = null;
			m_errorID = BuildError.NONE;
			m_errorLine = 0;
			//
			m_sbGroupName.Length = 0;
			m_iGroupLevel = 0;
			// Stale slots above m_iGroupLevel are harmless, since popGroup only reads a slot that
			// pushGroup has written after the level was reset.
			m_iGroupStack.Initialize();
			m_bGroupNestingErr = false;
			m_nAttrs = 0;
			m_nTags = 0;
			m_attrInfoFlags = 0;
			//
			m_charSet = CharSet.ANSI;
			m_blockType = DataType.NONE;
			m_sBlockName = null;
			m_listExtns = null;
			//
			m_bSymFile = false;
			m_bNestedInSB = false;
			m_sSBName = null;
			// resetAttributes tolerates the attribute and tag builders still being null, because
			// they are created only by the first $ATTR line.
			resetAttributes();
		}
		#endregion

		#region method Open
		/// <summary>
		/// Opens the source file (SY5 or SSM)
		/// </summary>
		/// <param name="sFilePath">Full file path</param>
		/// <returns>true if ok</returns>
		public bool Open(string sFilePath)
		{
			// The reset comes first, so error fields and group and block state from an earlier
			// read don't carry into this one.
			init();
			//
			string sExt = Path.GetExtension(sFilePath).ToLower();
			// The extension is lower-cased first, so ".SY5" and ".sy5" count the same.
			m_bSymFile = (sExt == ".sy5" || sExt == ".saiasym");
			//
			bool bRet = false;
			//
			if (m_scanner.StartFileScan(sFilePath))
			{
				// do pass 1

				bRet = pass1();
				// The pre-scan's file scan is ended, and then a second scan of the same path
				// starts at the top, which is what GetNextItem reads from.
				m_scanner.EndFileScan();
				//
				// start normal macro pass
				if (bRet)
					bRet = m_scanner.StartFileScan(sFilePath);
			}
			// Reached when either scan cannot start or pass1 hits a FATAL token; the error count
			// goes up and the scanner's error id is copied.
			if (!bRet)
			{
				// Error
				m_errorCount++;
				m_errorID = m_scanner.ErrorID;
				//
				return false;
			}
			return true;
		}
		#endregion

		#region method Close
		/// <summary>
		/// Close file after Open
		/// </summary>
		/// <returns></returns>
		public bool Close()
		{
			// Ends scans one by one until the scanner reports depth 0; the method always returns
			// true.
			while (m_scanner.IncludeFileDepth > 0)
				m_scanner.EndFileScan();
			//
			return true;
		}
		#endregion

		#region method OpenStream
		/// <summary>
		/// Initialize - called when stream to read from was opened
		/// </summary>
		/// <param name="stream"></param>
		/// <returns></returns>
		public bool OpenStream(Stream stream)
		{
			// Stream and string input don't run pass1; only Open fills the PUBL table.
			init();
			//
			if (!m_scanner.StartStreamScan(stream))
			{
				m_errorCount++;
				m_errorID = BuildError.FILEREAD;
				return false;
			}
			return true;
		}
		#endregion

		#region method OpenString
		/// <summary>
		/// Initialize - called with the string to read from
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		public bool OpenString(string str)
		{
			init();
			//
			if (!m_scanner.StartStringScan(str))
			{
				m_errorCount++;
				m_errorID = BuildError.FILEREAD;
				return false;
			}
			return true;
		}
		#endregion

		#region method GetNextItem
		/// <summary>
		/// Method to get the next item from the file.
		/// 
		/// Important
		/// ---------
		/// Does not take line continuation into account!
		/// Line continuation can only be used AFTER operator, e.g. '+'
		/// </summary>
		/// <param name="Type"></param>
		/// <param name="Item"></param>
		/// <returns></returns>
		public bool GetNextItem(out ItemType Type, out object Item)
		{
			#region if extn items in buffer, send next item
			// Names after the first on an "EXTN A, B, C" line come out here, one per call and in
			// source order, before anything else is scanned.
			if (m_listExtns != null && m_listExtns.Count > 0)
			{
				Type = ItemType.EXTN;
				Item = m_listExtns[0];
				m_listExtns.RemoveAt(0);
				return true;
			}
			#endregion
			//
			Type = ItemType.UNKNOWN;
			Item = null;
			bool bError = false;
			//
			#region loop scanning lines for symbols to process
			while (true)
			{
				// Errors belong to the item being built, so state left by a line that was passed
				// over with continue does not leak into the item returned.
				m_errorID = BuildError.NONE;
				m_sErrorInfo = null;
				m_sErrorMessage = null;
				m_errorLine = 0;
				//
				#region get next token
				m_token = m_scanner.NextToken();
				//
				#region if in skip, return all tokens until end of skip
				if (m_scanner.IsInSkip())
				{
					bool bEndOfSkip = false;
					switch (m_token)
					{
					case ScannerToken.EOF:
					case ScannerToken.FATAL:
						bEndOfSkip = true;
						break;
					case ScannerToken.DIRECTIVE:
						bEndOfSkip = m_scanner.CompareToken("$ENDSKIP");
						break;
					}
					if (!bEndOfSkip)
					{
						Type = ItemType.COMMENT;
						Item = m_scanner.sLine;
						m_scanner.SkipLine();
						return true;
					}
				}
				#endregion
				//
				#region clear attributes at the start of a line, except if line is an attribute or comment

				switch (m_token)
				{
				case ScannerToken.EOL:
				case ScannerToken.DIRECTIVE:
				case ScannerToken.IDENT:
				case ScannerToken.COMMENT:
					break;
				default:
					resetAttributes();
					break;
				}
				#endregion
				//
				switch (m_token)
				{
				case ScannerToken.EOF:
					Type = ItemType.ENDOFFILE; Item = null;
					break;
				case ScannerToken.EOL:
					// Only an EOL that is the first token of its line counts here; inside a block
					// that blank line becomes a CODELINE with empty text, and outside one it is
					// passed over.
					if (m_scanner.IsFirstTokenOnLine && m_blockType != DataType.NONE)
					{
						// Only pass code lines to processor (IL or ST)
						doCodeLine(ref Type, ref Item);
						return true;
					}
					continue;
				// FATAL ends reading by returning ENDOFFILE; a plain ERROR returns the offending
				// raw line as UNKNOWN and moves past it; both then reach the error block below.
				case ScannerToken.FATAL:
				case ScannerToken.ERROR:
					if (m_token == ScannerToken.FATAL)
					{
						Type = ItemType.ENDOFFILE;
						Item = null;
					}
					else
					{
						Type = ItemType.UNKNOWN;
						Item = m_scanner.sLine;
						m_scanner.SkipLine();
					}
					bError = true;
					break;
				case ScannerToken.DIRECTIVE:
					#region compiler directive
					// Every directive sets the scanner mode: CSF mode only after $CSF, NONE after
					// any other directive.
					if (m_scanner.CompareToken("$CSF"))
						m_scanner.ScanControl = Scanner.ScanCtrl.CSF;
					else
						m_scanner.ScanControl = Scanner.ScanCtrl.NONE;
					//
					if (m_scanner.CompareToken("$ATTR"))
					{
						// An attribute line yields no item; the loop goes on so the buffered data
						// can attach to the next declaration.
						if (!doAttr())
						{
							bError = true;
							break;
						}
						continue;
					}
					else if (m_scanner.CompareToken("$GROUP"))
					{
						if (!doGroup(ref Type, ref Item))
							bError = true;
					}
					else if (m_scanner.CompareToken("$ENDGROUP"))
					{
						// When an $ENDGROUP finds no open group, the line is passed over silently
						// once a nesting overflow has happened, and is an error otherwise.
						if (!doEndGroup(ref Type, ref Item))
						{
							if (!m_bGroupNestingErr)
								bError = true;
							else
								continue; // ignore missing groups after a group nesting overflow
						}
					}
					else if (m_scanner.CompareToken("$CHARSET"))
					{
						if (!doCharSet())
						{
							bError = true;
							break;
						}
						continue;
					}
					else
						doDirective(ref Type, ref Item);
					break;
					#endregion
				case ScannerToken.IDENT:
					#region keyword
					// In the normal pass PUBL is only checked for syntax, because the names were
					// gathered by pass1; no item is returned.
					if (m_scanner.CompareToken("PUBL"))
					{
						if (!doPUBL(false))
						{
							bError = true;
							break;
						}
						continue;
					}
					else if (m_scanner.CompareToken("EXTN"))
					{
						if (!doEXTN(ref Type, ref Item))
							bError = true;
					}
					else if (m_scanner.CompareToken("DOC"))
					{
						if (!doDOC(ref Type, ref Item))
							bError = true;
					}
					else if (m_scanner.CompareToken("TEXT"))
					{
						// PBx.FB1",OFF,"AB,CD";EAA //

						int i = m_scanner.sLine.IndexOf('"');
						int j = m_scanner.sLine.IndexOf(';');
						if (i < 0 || (j > 0 && i > j) || isMacroParameter())
						{
							doCodeLine(ref Type, ref Item);
						}
						else
						{
							// Need to make sure scanner switches to processing quote,/,<,$, etc. instead of normal tokens
							m_scanner.ScanControl = Scanner.ScanCtrl.TEXT;
							bool b = doTEXT(ref Type, ref Item);
							m_scanner.ScanControl = Scanner.ScanCtrl.NONE;
							if (!b)
								bError = true;
						}
					}
					else if (m_scanner.CompareToken("DB"))
					{
						// A DB definition needs a '[' before any ';', as in "DB name [3] 1,2,3";
						// without one, or as a macro parameter, the line is plain code.
						int i = m_scanner.sLine.IndexOf('[');
						int j = m_scanner.sLine.IndexOf(';');
						if (i < 0 || (j > 0 && i > j) || isMacroParameter())
						{
							doCodeLine(ref Type, ref Item);
						}
						else 
						{
							if (!doDB(ref Type, ref Item))
								bError = true;
						}
					}
					else if (isBlock())
					{
						if (!doBlock(ref Type, ref Item))
							bError = true;
					}
					else if (isEQU())
					{
						// The extra reset covers the path where doEQU returns before
						// assignAttributes runs, for instance when the peeked word was not an EQU
						// keyword after all.
						bool bOk = doEQU(ref Type, ref Item);
						resetAttributes();
						if (!bOk)
							bError = true;
					}
					else
					{
						// Any other identifier line, such as an instruction, is returned unchanged
						// as a CODELINE.
						doCodeLine(ref Type, ref Item);
					}
					break;
					#endregion
				case ScannerToken.COMMENT:
					#region comment
					// doCodeLine supplies the trimmed line text and moves past the line; the type
					// is then changed to COMMENT.
					doCodeLine(ref Type, ref Item);
					//
					Type = ItemType.COMMENT;
					break;
					#endregion
				// The label is passed over and the next token on the same line decides the item;
				// doCodeLine still returns the whole line, label included.
				case ScannerToken.LABEL:
					continue;
				default:
					doCodeLine(ref Type, ref Item);
					break;
				}
				// Every case reaching here has set Type and Item; only the continue cases go
				// around again.
				break; // break out of continue loop - must have set Type and Item!
				#endregion
			}
			#endregion
			//
			if (!bError)
				return true;
			#region Error
			// The error id falls back from this reader's id, to the scanner's id, to SYNTAX, so an
			// error is never reported as NONE.
			if (m_errorID == BuildError.NONE)
				m_errorID = m_scanner.ErrorID;
			if (m_errorID == BuildError.NONE)
				m_errorID = BuildError.SYNTAX;
			if (m_sErrorInfo == null && m_scanner.sErrorInfo != null)
				m_sErrorInfo = m_scanner.sErrorInfo;
			//
			if (m_sErrorInfo != null)
				m_sErrorMessage = string.Format("{0}: {1}", SaiaLib.GetSaiatextMessage("Sbuild52", "E",(int)m_errorID), m_sErrorInfo);
			else
				m_sErrorMessage = SaiaLib.GetSaiatextMessage("Sbuild52", "E", (int)m_errorID);
			if (m_token != ScannerToken.EOF)
				m_errorLine = m_scanner.LineNumber;
			m_errorCount++;
			//
			if (m_errorID == BuildError.FATAL)
			{
				Type = ItemType.ENDOFFILE;
				Item = null;
			}
			else if (!m_scanner.GotToken && m_token != ScannerToken.EOF)
			{
				// not already gone to next line - force that now - could be stuck
				m_scanner.SkipLine();
			}
			//
			if (Type == ItemType.SYMBOL)
				((SymDecl)Item).Flags |= SymDeclFlag.ERROR;
			#endregion
			return false;
		}
		#endregion

		#region method FormatValue
		/// <summary>
		/// Formats a value for output according to units
		/// </summary>
		/// <param name="Value">uint</param>
		/// <param name="Units"></param>
		/// <returns>formatted value</returns>
		public static string FormatValue(uint Value, DataUnits Units)
		{
			// Only BIN, CHAR and IEEE use the shared builder, which is created on the first such
			// call.
			if (Units == DataUnits.BIN || Units == DataUnits.CHAR || Units == DataUnits.IEEE)
			{
				if (m_sbFormat == null)
					m_sbFormat = new StringBuilder();
			}
			string s = null;
			#region switch on Units type
			switch (Units)
			{
				case DataUnits.BIN:
					#region BIN
					m_sbFormat.Length = 0;
					bool bFirstBit = true;
					// Leading zero bits are left out by bFirstBit; for example 5 gives "101Q", and
					// 0 sets no bit at all, so the result is just "Q".
					for (uint mask = 0x80000000; mask != 0; mask >>= 1)
					{
						if ((Value & mask) != 0)
						{
							bFirstBit = false;
							m_sbFormat.Append('1');
						}
						else if (!bFirstBit)
							m_sbFormat.Append('0');
					}
					m_sbFormat.Append('Q');
					s = m_sbFormat.ToString();
					#endregion
					break;
				case DataUnits.CHAR:
					#region CHAR
					m_sbFormat.Length = 0;
					m_sbFormat.Append('\'');
					// CHAR takes four bytes, most significant first. For example, 0x41424344 gives
					// 'ABCD'. A byte below a space or above 127 is written as its number inside "<>".
					for (int i = 0; i < 4; i++)
					{
						char c = (char)unchecked((byte)(Value >> 24));
						if (c < ' ' || c > 127)
							m_sbFormat.AppendFormat("<{0}>", (int)c);
						else
							m_sbFormat.Append(c);
						// Shifting left by 8 brings the next byte to the top; for example
						// 0x41000A20 gives 'A<0><10> ', since the space byte is printed as itself.
						Value <<= 8;
					}
					m_sbFormat.Append('\'');
					s = m_sbFormat.ToString();
					#endregion
					break;
				case DataUnits.FFP:
					#region FFP
					// The leading space that PcdFFPToA can put in front of the number is removed.
					s = SaiaLib.PcdFFPToA(Value);
					// Remove possible " " prefix
					if (s[0] == ' ')
						s = s.Substring(1);
					#endregion
					break;
				case DataUnits.HEX:
					#region HEX
					// Always eight upper-case hex digits followed by H; for example 255 gives
					// "000000FFH".
					s = string.Format("{0:X8}H", Value);
					#endregion
					break;
				case DataUnits.TIME_S:
					#region TIME_S
					// The value is printed in decimal with a unit suffix; for example 30 gives
					// "T#30S", and TIME_MS gives "T#30MS".
					s = string.Format("T#{0}S", Value);
					#endregion
					break;
				case DataUnits.TIME_MS:
					#region TIME_MS
					s = string.Format("T#{0}MS", Value);
					#endregion
					break;
				case DataUnits.IEEE:
					#region IEEE
					// The bits are read as an IEEE single float, so 0x3F800000 is 1.0, and
					// PcdIEEEFloatToA writes its text into the shared builder.
					float fValue = BitConverter.UInt32BitsToSingle(Value);
					Sasm52.PcdIEEEFloatToA(fValue, m_sbFormat);
					s = m_sbFormat.ToString();
					#endregion
					break;
				default:
					#region default
					// Any other unit prints as an unsigned decimal.
					s = Value.ToString();
					#endregion
					break;
			}
			#endregion
			return s;
		}
		#endregion

		#endregion

		#region protected methods

		#region method pass1
		/// <summary>
		/// doPUBL in order to know whether a EQU has become a PEQU
		/// </summary>
		/// <returns>true if ok, else false</returns>
		protected bool pass1()
		{
			// clear Hash table of publ flag
			if (m_hashPUBL != null)
				m_hashPUBL.Clear();

			// level counts open $IFNINC and $HIDE regions; PUBL names and $GROUP/$ENDGROUP lines
			// are tracked only while level is above zero, so a PUBL outside such a region is not
			// collected here.
			int level = 0;

			while (true)
			{
				m_token = m_scanner.NextToken();
				switch (m_token)
				{
					case ScannerToken.EOL:
						continue;
					case ScannerToken.COMMENT:
					case ScannerToken.LABEL:
						m_scanner.SkipLine();
						continue;
					case ScannerToken.IDENT:
						if (level > 0)
						{
							if (m_scanner.CompareToken("PUBL"))
							{
								doPUBL(true);
							}
						}
						m_scanner.SkipLine();
						continue;
					case ScannerToken.DIRECTIVE:
						#region Compiler directive
						// $SKIP and $ENDSKIP lines are only passed over; they don't change level.
						if (m_scanner.CompareToken("$SKIP"))
						{
							m_scanner.SkipLine();
						}
						else if (m_scanner.CompareToken("$ENDSKIP"))
						{
							m_scanner.SkipLine();
						}
						else if (m_scanner.CompareToken("$IFNINC") || m_scanner.CompareToken("$HIDE"))
						{
							// Opening words are tested before the level == 0 branch, so a region
							// can begin at top level, while $ENDIF and $ENDHIDE are handled only
							// above zero, which keeps level from going negative.
							level++;
							m_scanner.SkipLine();
						}
						else if (level == 0)
						{
							// Need to track $GROUP...$ENDGROUP to know if within $HIDE
							m_scanner.SkipLine();
						}
						else if (m_scanner.CompareToken("$ENDIF") || m_scanner.CompareToken("$ENDHIDE"))
						{
							level--;
							m_scanner.SkipLine();
						}
						else if (m_scanner.CompareToken("$GROUP"))
						{
							// The group is pushed only if its name is a valid symbol, so PUBL
							// names inside it get the same prefix doPUBL builds in the normal
							// pass.
							m_token = m_scanner.NextToken();
							if (m_token == ScannerToken.IDENT)
							{
								#region Group
								m_sb.Length = 0;
								m_scanner.AppendTokenString(ref m_sb);

								// group name must conform to same symbol rules as any other symbol
								string sSymbol = m_sb.ToString();
								if (Utils.IsValidSymbol(sSymbol))
									pushGroup();
								#endregion
							}
							m_scanner.SkipLine();
							continue;
						}
						else if (m_scanner.CompareToken("$ENDGROUP"))
						{
							popGroup();
							m_scanner.SkipLine();
							continue;
						}
						else
							m_scanner.SkipLine();
						#endregion
						continue;
					case ScannerToken.EOF:
						// EOF ends the pre-scan successfully; FATAL aborts it and makes Open fail.
						break;
					case ScannerToken.FATAL:
						return false;
					default:
						m_scanner.SkipLine();
						continue;
				}
				break;
			}
			//
			return true;
		}
		#endregion

		#region method checkSymbol
		/// <summary>
		/// Checks syntax and for reserved words.
		/// </summary>
		/// <param name="sSymbol"></param>
		/// <returns>true if symbol valid and non-reserved</returns>
		protected bool checkSymbol(string sSymbol)
		{
			// A name that fails the symbol syntax gives INVALIDSYMBOL and a reserved word gives
			// RESERVEDWORD; either way the name becomes the error detail.
			if (!Utils.IsValidSymbol(sSymbol))
			{
				m_sErrorInfo = sSymbol;
				m_errorID = BuildError.INVALIDSYMBOL;
				return false;
			}
			//
			#region check for reserved symbols
			if (Utils.IsReservedWord(sSymbol))
			{
				m_sErrorInfo = sSymbol;
				m_errorID = BuildError.RESERVEDWORD;
				return false;
			}
			#endregion
			return true;
		}
		#endregion

		#region method getExpression
		/// <summary>
		/// Gets an expression the current line up to the next ';' and prepend group prefix if required
		/// </summary>
		/// <param name="sExpression">[out] text of result</param>
		/// <param name="bWithSize">[in] If true, do not stop at '[' or ']'</param>
		/// <param name="bGroupPrefix">[in] if true, prepend group prefix</param>
		/// <returns></returns>
		protected bool getExpression(ref string sExpression, bool bWithSize, bool bGroupPrefix)
		{
			//set to true if an assignment is present.
			bool bHasAssign=false;
			//set to true if the value of a '[' token is type specifier
			//for example: x DS[INT/3]
			bool bSpecialOp = false;
			
			// Starts with the token already in m_token and appends source text until a stop token;
			// on return m_token is that stop token, or the token after ']' when brackets end the
			// expression.
			sExpression = null;
			ScannerToken lastToken=ScannerToken.NONE;
			//
			m_sb.Length = 0;
			int nTokens = 0;
			bool bOk = true;
			while (true)
			{
				bool bExit = false;
				switch (m_token)
				{
					case ScannerToken.EOF:
					case ScannerToken.EOL:
					case ScannerToken.COMMENT:
					case ScannerToken.TEXT:
					case ScannerToken.COLON:
						bExit = true;
						break;
					// A special operator marks that the next comma is part of the expression, as
					// in "x DS[INT/3]"; that comma is kept and clears the mark.
					case ScannerToken.SPECIALOP:
						bSpecialOp = true;
						break;
					case ScannerToken.FATAL:
					case ScannerToken.ERROR:
						bOk = false;
						break;
					case ScannerToken.COMMA:
						#region ','
						// Once ":=" or "=" has been seen, commas no longer end the expression, so
						// "A := 1,2" stays whole.
						if (bSpecialOp)
							bSpecialOp = false;
						else if (!bHasAssign)
							bExit = true;
						#endregion
						break;
					case ScannerToken.OPENSQUARE:
						#region square open
						if (!bWithSize)
							bExit = true;
						#endregion
						break;
					case ScannerToken.CLOSESQUARE:
						#region square close
						if (bWithSize) { /* We're part of the left side value, so continue */ }
						else
						{
							// The ']' is consumed here, so getNameAndSize on "[5] 1,2" returns
							// size "5" with m_token already on "1".
							m_token = m_scanner.NextToken(); bExit = true;
						}
						#endregion
						break;
					default:
						break;
				}
				if (bExit || !bOk)
					break;
				//
				if (m_token == ScannerToken.OPENSQUARE && nTokens > 0)
				{
					m_sb.Append(" [");
				}
				else
				{
					// Assignment operators are normalised with spaces, so "a:=1" becomes "a := 1"
					// and "a=1" becomes "a = 1".
					if(m_token == ScannerToken.ASSIGN)
					{
						bHasAssign = true;
						m_sb.Append(" := ");
					} else if(m_token == ScannerToken.EQUALS)
					{
						bHasAssign = true;
						m_sb.Append(" = ");
					} else
					{
						// Only a leading identifier gets the group prefix, and not when it starts
						// with '.'; inside group "G." the name "X" becomes "G.X" while ".X" stays
						// ".X".
						if (bGroupPrefix && nTokens == 0 && m_token == ScannerToken.IDENT && m_scanner.sLine[m_scanner.StartIndex] != '.')
							m_sb.Append(m_sbGroupName.ToString());
						// A space goes only between two adjacent identifiers; other tokens are
						// joined directly, so "a + b" becomes "a+b".
						if (lastToken == ScannerToken.IDENT && m_token == ScannerToken.IDENT)
							m_sb.Append(" ");
					    m_sb.Append(m_scanner.sLine, m_scanner.StartIndex, m_scanner.NextIndex - m_scanner.StartIndex);
					}
				}

				nTokens++;
				//
				lastToken = m_token;
				m_token = m_scanner.NextToken();
			}
			sExpression = m_sb.ToString();
			return bOk;
		}
		#endregion

		#region method getNameAndSize
		/// <summary>
		/// Obtains a name and optional size from a line. <sName>[<sSize>]
		/// </summary>
		/// <returns></returns>
		protected bool getNameAndSize(ref string sName, ref string sSize)
		{
			// Expects m_token on the keyword (DB or TEXT); the name gets the group prefix, and
			// sSize stays null when no '[' follows, which doDB rejects and doTEXT accepts.
			sName = null;
			sSize = null;
			//
			m_token = m_scanner.NextToken(); // move past name
			//
			if (!getExpression(ref sName, false, true))
				return false;
			if (m_token == ScannerToken.OPENSQUARE)
			{
				m_token = m_scanner.NextToken(); // move past square open
				if (!getExpression(ref sSize, false, false))
					return false;
			}
			return true;
		}
		#endregion

		#region method isReservedWord
		/// <summary>
		/// Checks if the text at the current position is a reserved word
		/// </summary>
		/// <returns></returns>
		protected bool isReservedWord()
		{
			// doDB and doTEXT use this to end a multi-line definition when the next line starts
			// with a declaration keyword, including any EQU form found by isEQU.
			if (m_scanner.CompareToken("EXTN") ||
				m_scanner.CompareToken("PUBL") ||
				m_scanner.CompareToken("DOC") ||
				m_scanner.CompareToken("TEXT") || m_scanner.CompareToken("ETEXT") ||
				m_scanner.CompareToken("DB") || m_scanner.CompareToken("EDB"))
				return true;
			else
				return isEQU();
		}
		#endregion

		#region method isEQU
		/// <summary>
		/// Checks if the text at the current position is an EQU form
		/// </summary>
		/// <returns></returns>
		protected bool isEQU()
		{
			// The length filter avoids upper-casing most words, and ToUpper makes the match
			// case-insensitive, so "equ" counts as an EQU form.
			string s = m_scanner.PeekIdent();
			if (s != null)
			{
				if (s.Length == 3 || s.Length == 4)
				{
					switch (s.ToUpper())
					{
						case "EQU":
						case "LEQU":
						case "PEQU":
						case "TEQU":
						case "XEQU":
						case "OEQU":
						case "GEQU":
							return true;
					}
				}
			}
			return false;
		}
		#endregion

		#region method doSubtype
		/// <summary>
		/// Check and parse optional {VOL}, {RAM}, {FLOAT}, {IEEE} type qualifiers
		/// </summary>
		/// <param name="bVol"></param>
		/// <param name="bRam"></param>
		/// <param name="sym"></param>
		protected void doSubtype(bool bVol, bool bRam, ref SymDecl sym)
		{
			//
			if (bVol)
			{
				#region check flags
				// bVol and bRam come from a VOL or RAM word placed before the type: VOL fits only
				// F and RAM only TEXT or DB; a mismatch sets INVALIDSUBTYPE only if no earlier
				// error is set.
				switch (sym.Type)
				{
					case DataType.F:
						sym.Flags |= SymDeclFlag.VOLFLAG;
						break;
					default:
						if (m_errorID == BuildError.NONE)
						{
							m_errorID = BuildError.INVALIDSUBTYPE;
							sym.Flags |= SymDeclFlag.ERROR;
						}
						break;
				}
				#endregion
			}
			else if (bRam)
			{
				#region check flags
				switch (sym.Type)
				{
					case DataType.TEXT:
					case DataType.DB:
						sym.Flags |= SymDeclFlag.RAMXDB;
						break;
					default:
						if (m_errorID == BuildError.NONE)
						{
							m_errorID = BuildError.INVALIDSUBTYPE;
							sym.Flags |= SymDeclFlag.ERROR;
						}
						break;
				}
				#endregion
			}
			//
			#region parse extra EQU suffix {FLOAT},{IEEE},{VOL},{RAM}
			if (m_token == ScannerToken.IDENT)
			{
				bool bIsSuffix = false;
				bool bError = false;
				if (m_scanner.CompareToken("VOL"))
				{
					bIsSuffix = true;
					if (sym.Type == DataType.F)
						sym.Flags |= SymDeclFlag.VOLFLAG;
					else
						bError = true;
				}
				else if (m_scanner.CompareToken("RAM"))
				{
					bIsSuffix = true;
					if (sym.Type == DataType.TEXT || sym.Type == DataType.DB)
						sym.Flags |= SymDeclFlag.RAMXDB;
					else
						bError = true;
				}
				else if (m_scanner.CompareToken("FLOAT"))
				{
					bIsSuffix = true;
					if (sym.Type == DataType.R)
						sym.Flags |= SymDeclFlag.FLOAT;
					else
						bError = true;
				}
				else if (m_scanner.CompareToken("IEEE"))
				{
					bIsSuffix = true;
					if (sym.Type == DataType.R)
						sym.Flags |= SymDeclFlag.IEEE;
					else
						bError = true;
				}
				if (bIsSuffix)
				{
					m_token = m_scanner.NextToken();                     // move past suffix
					if (bError && m_errorID == BuildError.NONE)
					{
						m_errorID = BuildError.INVALIDSUBTYPE;
						sym.Flags |= SymDeclFlag.ERROR;
					}
				}
			}
			#endregion
		}
		#endregion

		#region method doCharSet
		protected bool doCharSet()
		{
			// Starting from ANSI means "$CHARSET" with no argument, or an unknown one, switches
			// back to ANSI; the rest of the line is skipped and the result is always true.
			m_charSet = CharSet.ANSI;
			#region parse charset {OEM}

			m_token = m_scanner.NextToken();
			if (m_token == ScannerToken.IDENT)
			{
				if (m_scanner.CompareToken("OEM"))
				{
					m_charSet = CharSet.OEM;
				}
				else if (m_scanner.CompareToken("GSM"))
				{
					m_charSet = CharSet.GSM;
				}
			}
			m_scanner.SkipLine();
			#endregion
			//
			return true;
		}
		#endregion

		#region method doGroup
		/// <summary>
		/// Group name = current sbGroupName + '.' + ident token
		/// </summary>
		/// <returns></returns>
		protected bool doGroup(ref ItemType Type, ref object Item)
		{
			// A $GROUP without a name fails before anything is pushed; an overflowing push fails
			// with GROUPNESTING and sets the overflow flag.
			m_token = m_scanner.NextToken();
			if (m_token != ScannerToken.IDENT)
				return false;
			//
			string sName = string.Empty;
			// The bare name is used for the item only when DisableGroupStack is set; otherwise
			// pushGroup reads the name straight from the scanner's current token.
			m_scanner.GetTokenString(ref sName);
			if (!pushGroup())
			{
				m_errorID = BuildError.GROUPNESTING;
				return false;
			}
			#region get optional comment
			string sComment = null;
			m_token = m_scanner.NextToken();
			if (m_token == ScannerToken.COMMENT)
			{
				m_scanner.GetTokenString(ref sComment);
				m_token = m_scanner.NextToken(); // e.g. EOL, EOF
			}
			#endregion
			//
			Group grp = new Group();
			if (DisableGroupStack)
			{
				grp.sName = sName; // Name is just the ident token
				grp.Level = 0;
			}
			else
			{
				grp.sName = m_sbGroupName.ToString(); // Name is full string including nested groups
				grp.Level = m_iGroupLevel;
			}
			grp.sComment = sComment;
			Type = ItemType.GROUP;
			Item = grp;
			//
			return (m_token == ScannerToken.EOL);
		}
		#endregion

		#region method pushGroup
		protected bool pushGroup()
		{
			if (DisableGroupStack)
				return true;
			#region push group
			if (m_iGroupLevel >= MAXGROUPLEVEL)
			{
				m_bGroupNestingErr = true;
				return false;
			}
			//
			m_iGroupStack[m_iGroupLevel++] = m_sbGroupName.Length;
			m_sbGroupName.Append(m_scanner.sLine, m_scanner.StartIndex, m_scanner.TokenLength);
			m_sbGroupName.Append("."); // Keep a '.' after name
			#endregion
			return true;
		}
		#endregion

		#region method doEndGroup
		/// <summary>
		/// Optionally check whether the last group name was correct
		/// 
		/// Group name = current sbGroupName + '.' + ident token
		/// </summary>
		/// <param name="Type"></param>
		/// <param name="Item"></param>
		/// <returns></returns>
		protected bool doEndGroup(ref ItemType Type, ref object Item)
		{
			#region Parse
			// $ENDGROUP {<name>} {<comment>} {\n}
			m_token = m_scanner.NextToken(); // move past directive
			string sName = string.Empty;
			bool bGroupMismatch = false;
			//
			if (m_token == ScannerToken.IDENT)
			{
				m_scanner.GetTokenString(ref sName);

				// check if name matches full group name
				if (!DisableGroupStack)
				{
					// The name must sit just before the trailing '.': in "A.B." (length 4) the
					// name "B" must be found last at 4-1-1 = 2, which it is, while "A" is found at
					// 0 and is a mismatch.
					int nLast = m_sbGroupName.ToString().LastIndexOf(sName);
					if (nLast != m_sbGroupName.Length - sName.Length - 1)
					{
						bGroupMismatch = true;
					}
				}
				//
				m_token = m_scanner.NextToken();
			}
			if (m_token == ScannerToken.COMMENT)
			{
				m_token = m_scanner.NextToken(); // e.g. EOL, EOF
			}
			if (m_token == ScannerToken.ERROR || m_token == ScannerToken.FATAL)
				return false;
			#endregion
			//
			#region Check if group nesting OK
			bool bOk = popGroup();
			if (!bOk)
			{
				m_errorID = BuildError.ENDGROUPWITHOUTGROUP;
				return false;
			}
			#endregion
			//
			Group grp = new Group();
			if (DisableGroupStack)
			{
				grp.sName = sName; // Name is just the ident token
				grp.Level = 0;
			}
			else
			{
				// After the pop this is the parent prefix, so closing B in "A.B." gives an item
				// named "A." at level 1.
				grp.sName = m_sbGroupName.ToString();
				grp.Level = m_iGroupLevel;
			}
			Item = grp;
			Type = ItemType.ENDGROUP;
			#region check bGroupMismatch
			// On a mismatch the ENDGROUP item is already set and is returned with a false result,
			// so the caller sees both the item and the error.
			if (bGroupMismatch)
			{
				m_errorID = BuildError.WRONGENDGROUPNAME;
				return false;
			}
			#endregion
			//
			return (m_token == ScannerToken.EOL);
		}
		#endregion

		#region method popGroup
		protected bool popGroup()
		{
			if (DisableGroupStack)
				return true;
			//
			if (m_iGroupLevel <= 0)
				return false;
			// Truncates back to the length saved by the matching push; for example "A.B." with a
			// saved 2 becomes "A.".
			int iLen = m_iGroupStack[--m_iGroupLevel];
			if (iLen > 0)
				m_sbGroupName.Length = iLen;
			else
				m_sbGroupName.Length = 0;
			return true;
		}
		#endregion

		#region method doDOC
		/// <summary>
		/// DOC [VOL|RAM] <type> <address>
		/// </summary>
		protected bool doDOC(ref ItemType Type, ref object Item)
		{
			// An error on the type sets ERROR but parsing goes on, so attributes, expression and
			// comment are still collected; success needs EOL and no error id.
			SymDecl sym = new SymDecl();

			sym.Flags = SymDeclFlag.DOC;
			Type = ItemType.DOC;
			Item = sym;
			//
			m_token = m_scanner.NextToken();
			if (m_token == ScannerToken.ERROR || m_token == ScannerToken.FATAL)
				return false;
			//
			if (m_token != ScannerToken.IDENT)
				m_errorID = BuildError.EXPECTEDDATATYPE;
			else
			{
				bool bVol = false;
				bool bRam = false;
				if (m_scanner.CompareToken("VOL"))
				{
					bVol = true;
				}
				else if (m_scanner.CompareToken("RAM"))
				{
					bRam = true;
				}

				if (bVol || bRam)
				{
					m_token = m_scanner.NextToken();
					if (m_token == ScannerToken.ERROR || m_token == ScannerToken.FATAL)
						return false;
					if (m_token != ScannerToken.IDENT)
						m_errorID = BuildError.EXPECTEDDATATYPE;
				}
				//
				if (m_errorID == BuildError.NONE)
				{
					DataType dt = m_scanner.GetDataType();
					// Types are checked by enum order: INVALID, or anything past LAST, is
					// rejected.
					if (dt == DataType.INVALID || dt > DataType.LAST)
						m_errorID = BuildError.INVALIDDATATYPE;
					else
					{
						sym.Type = dt;
						#region move past type
						m_token = m_scanner.NextToken();
						#endregion
						doSubtype(bVol, bRam, ref sym);
					}
				}
			}
			if (m_errorID != BuildError.NONE)
				sym.Flags |= SymDeclFlag.ERROR;
			assignAttributes(ref sym);
			#region get expression
			// bWithSize keeps bracketed parts such as "[10]" inside the expression instead of
			// stopping at them.
			if (!getExpression(ref sym.sExpression, true, false))
				return false;
			#endregion
			#region skip optional comment
			if (m_token == ScannerToken.COMMENT)
			{
				m_scanner.GetTokenString(ref sym.sComment);
				m_token = m_scanner.NextToken();
			}
			#endregion
			//
			return (m_token == ScannerToken.EOL && m_errorID == BuildError.NONE);
		}
		#endregion

		#region method doEQU
		/// <summary>
		/// EQU - forms are
		/// 
		/// <symbol> EQU          {TEXT|<constant>|}
		/// <symbol> PEQU|LEQU|GEQU|TEQU|XEQU|OEQU {contant} {;<comment>}
		/// </summary>
		/// <param name="Type"></param>
		/// <param name="Item"></param>
		/// <returns></returns>
		protected bool doEQU(ref ItemType Type, ref object Item)
		{
			SymDecl sym = new SymDecl();
			Item = sym;
			Type = ItemType.SYMBOL;
			#region set block type & name according to current program area
			// Symbols declared inside a block carry that block's type and name, taken from the
			// state doBlock keeps.
			sym.sBlockName = m_sBlockName;
			sym.BlockType = m_blockType;
			#endregion
			#region get/check symbol name
			string tokenString = null;
			m_scanner.GetTokenString(ref tokenString);
			// A leading '.' opts out of the prefix: inside $GROUP G, "X EQU 5" gives "G.X" and ".X
			// EQU 5" gives ".X".
			if (m_iGroupLevel > 0 && tokenString[0] != '.')
				sym.sName = m_sbGroupName.ToString() + tokenString;
			else
				sym.sName = tokenString;
			#endregion
			#region check type is EQU
			// If the next word is not an EQU keyword the method fails here, before attributes are
			// taken; GetNextItem then resets them.
			m_token = m_scanner.NextToken(); // move past Symbol name
			if (m_scanner.CompareToken("EQU"))
				sym.Flags = SymDeclFlag.EQU;
			else if (m_scanner.CompareToken("PEQU"))
				sym.Flags = SymDeclFlag.PEQU;
			else if (m_scanner.CompareToken("LEQU"))
				sym.Flags = SymDeclFlag.LEQU;
			else if (m_scanner.CompareToken("TEQU"))
				sym.Flags = SymDeclFlag.TEQU;
			else if (m_scanner.CompareToken("XEQU"))
				sym.Flags = SymDeclFlag.XEQU;
			else if (m_scanner.CompareToken("OEQU"))
				sym.Flags = SymDeclFlag.OEQU;
			else if (m_scanner.CompareToken("GEQU"))
				sym.Flags = SymDeclFlag.GEQU;
			else
				return false;
			#endregion
			#region assign optional attributes (and tags)
			// Attributes attach to this symbol and the buffer is cleared, before the type words
			// are read.
			assignAttributes(ref sym);
			#endregion
			#region get type if present (including type-qualifier)
			// symbol [<type>][QUAL] ...
			m_token = m_scanner.NextToken();
			sym.Type = DataType.NONE;
			//
			bool bVol = false;
			bool bRam = false;
			// q-Type
			if (m_token == ScannerToken.IDENT)
			{
				if (m_scanner.CompareToken("VOL"))
				{
					bVol = true;
					m_token = m_scanner.NextToken();
				}
				else if (m_scanner.CompareToken("RAM"))
				{
					bRam = true;
					m_token = m_scanner.NextToken();
				}
			}
			// type
			if (m_token == ScannerToken.IDENT)
			{
				// Only the listed types are consumed; any other identifier is left for the
				// expression and the type becomes NONE.
				sym.Type = m_scanner.GetDataType();
				switch (sym.Type)
				{
					case DataType.K:
					case DataType.F:
					case DataType.I:
					case DataType.O:
					case DataType.R:
					case DataType.T:
					case DataType.C:
					case DataType.DB:
					case DataType.TEXT:
					case DataType.SEMA:
					case DataType.COB:
					case DataType.XOB:
					case DataType.FB:
					case DataType.PB:
					case DataType.SB:
					case DataType.IST:
					case DataType.ST:
					case DataType.TR:
						m_token = m_scanner.NextToken(); // Move past type
						break;
					default:
						// Type might actually be an FB parameter!  Leave alone.
						sym.Type = DataType.NONE;
						break;
				}
			}
			#endregion
			#region process type qualifier {FLOAT},{IEEE},{VOL},{RAM}
			doSubtype(bVol, bRam, ref sym);
			#endregion
			#region correct PUBL ordering issues for PEQU (e.g. if MM PUBL before EQU using Pass2 hashtable)
			// A plain EQU whose full name was collected by pass1 becomes PEQU, whichever line
			// comes first; the other EQU forms are left as they are.
			if (m_hashPUBL != null && m_hashPUBL.Contains(sym.sName))
			{
				if ((sym.Flags & SymDeclFlag.EQU) != 0)
						sym.Flags = (sym.Flags & ~SymDeclFlag.EQU) | SymDeclFlag.PEQU;
			}
			#endregion

			#region get expression and optional comment into sym.sExpression and sym.sComment, setting ARRAY, HASFTINIT flags
			// The expression is taken from raw characters rather than tokens, so a ';' inside
			// quotes stays in the value: "'a;b' ;c" gives the expression "'a;b'" and the comment
			// ";c".
			char c = '\0';
			int nStart = m_scanner.StartIndex;
			bool bInString = false;
			bool bInBracket = false;
			char cLast = '\0';
			int i = 0;
			for (i = nStart; i < m_scanner.sLine.Length; i++)
			{
				c = m_scanner.sLine[i];
				// A newline, or a ';' right after a tab, ends the scan even inside a quote.
				if (c == '\n' || c == ';' && cLast == '\t')
					// Backed out of multi-line define
					break;
				if (bInString)
				{
					// Between '<' and '>' inside a quote a '\'' does not close the string.
					if (c == '<')
					{
						// '<' inside a quote starts a bracketed character
						bInBracket = true;
					}
					else if (c == '>')
					{
						// '>' inside a quote ends a bracketed character
						bInBracket = false;
					}
					else if (c == '\'' && !bInBracket)
					{
						// end of quote
						bInString = false;
					}
				}
				else
				{
					if (c == ';')
					{
						// a comment which is not part of a quote -> end of expression
						break;
					}
					if (c == '\'')
					{
						// start of quote
						bInString = true;
					}
				}
				cLast = c;
			}
			m_sb.Length = 0;
			m_sb.Append(m_scanner.sLine, nStart, i - nStart);
			SaiaLib.TrimRight(ref m_sb);
			sym.sExpression = m_sb.ToString();
			#region set ARRAY flag if '[' in expression
			if (sym.sExpression.IndexOf('[') >= 0)
				sym.Flags |= SymDeclFlag.ARRAY;
			#endregion
			#region set HASFTINIT flag if ":=" in expression
			if (sym.sExpression.Contains(":="))
				sym.Flags |= SymDeclFlag.HASFTINIT;
			#endregion
			//
			if (c == ';' && i < m_scanner.sLine.Length)
			{
				m_sb.Length = 0;
				m_sb.Append(';'); // include ';' no need to skip it
				i++;
				#region check for "{J}","{F}","{K}" etc suffix
				int iLeft = m_scanner.sLine.Length - i;
				// A "{F}" suffix on an R symbol sets FLOAT, "{K}" on an untyped symbol sets KTYPE
				// and "{I}" turns ST into IST, and each is then dropped from the comment; for
				// example ";{F}count" gives FLOAT and ";count". "{J}" or a suffix that doesn't
				// apply stays in the comment.
				if (iLeft >= 3 && m_scanner.sLine[i] == '{' && m_scanner.sLine[i + 2] == '}')
				{
					switch (m_scanner.sLine[i + 1])
					{
						case 'J':
							break; // nothing to do
						case 'F':
							if (sym.Type == DataType.R)
							{
								sym.Flags |= SymDeclFlag.FLOAT;
								i += 3;
							}
							break;
						case 'K':
							if (sym.Type == DataType.NONE)
							{
								sym.Flags |= SymDeclFlag.KTYPE;
								i += 3;
							}
							break;
						case 'I':
							if (sym.Type == DataType.ST)
							{
								sym.Type = DataType.IST;
								i += 3;
							}
							break;
					}
				}
				#endregion
				//
				#region get comment excluding trailing ';'
				m_sb.Append(m_scanner.sLine, i, m_scanner.sLine.Length - i);
				SaiaLib.TrimRight(ref m_sb);
				sym.sComment = m_sb.ToString();
				#endregion
			}
			#endregion
			//
			m_scanner.SkipLine();   // move to end of line
			return true;
		}
		#endregion

		#region method doDB
		/// <summary>
		/// Parses {DB|DBX} definitions FORM is:
		/// DB[INT/10]
		///   1,2,3
		///   ,,
		///   1;{DB}
		/// </summary>
		/// <param name="Type"></param>
		/// <param name="Item"></param>
		/// <returns></returns>
		protected bool doDB(ref ItemType Type, ref object Item)
		{
			#region parse head line
			// A DB head line needs a bracketed size, even an empty one; a missing size is
			// EXPECTEDSIZE.
			DBDef dbdef = new DBDef();
			Item = dbdef;
			Type = ItemType.DBDEF;
			//
			if (!getNameAndSize(ref dbdef.sName, ref dbdef.sSize))
				return false;
			if (dbdef.sSize == null)
			{
				m_errorID = BuildError.EXPECTEDSIZE;
				return false;
			}
			#endregion
			#region get size
			int nSize = -1;
			// A size that is not an integer (a symbol, or empty) leaves nSize at -1, which turns
			// off the count check at the end.
			if (dbdef.sSize.Length > 0 && !int.TryParse(dbdef.sSize, out nSize))
				nSize = -1;
			#endregion
			#region If comment is present, return, there are no init values
			// A head line with no values after the size gives a definition with no init values.
			if (m_token == ScannerToken.EOL || m_token == ScannerToken.COMMENT)
				return true; // no init values
			#endregion
			#region get init values (sensed via comma)
			dbdef.sInitValues = new ArrayList();
			bool bComma = false;
			while (true)
			{
				// Each value is the right-trimmed source text from its start up to the next comma
				// or comment; on "1, 2 ;x" the first value is "1" and the second gets the comment
				// added, giving "2;x".
				int startIndex = m_scanner.StartIndex; // save start of value text
				int nTokens = 0;
				bComma = false;
				#region buffer values of the current line
				while (true)
				{
					if (m_token == ScannerToken.COMMA)
					{
						bufferDBValue(startIndex);
						bComma = true;
						m_token = m_scanner.NextToken();
						if (m_token == ScannerToken.ERROR || m_token == ScannerToken.FATAL)
							return false;
						// A comma followed by a comment stores the value with that comment, skips
						// the line and leaves bComma set, so values go on on the next line.
						if (m_token == ScannerToken.COMMENT)
						{
							bufferDBComment();
							dbdef.sInitValues.Add(m_sb.ToString());
							m_scanner.SkipLine();
							break;
						}
						dbdef.sInitValues.Add(m_sb.ToString());
						startIndex = m_scanner.StartIndex;
						nTokens = 0;
					}
					else if (m_token == ScannerToken.COMMENT)
					{
						if (!bComma && nTokens > 0)
						{
							bufferDBValue(startIndex);
							bufferDBComment();
							dbdef.sInitValues.Add(m_sb.ToString());
						}
						m_scanner.SkipLine();
						break;
					}
					else if (m_token == ScannerToken.EOL || m_token == ScannerToken.EOF)
					{
						// A value that ends the line without a comment is stored as it is; an
						// empty line adds nothing.
						if (nTokens > 0)
						{
							bufferDBValue(startIndex);
							dbdef.sInitValues.Add(m_sb.ToString());
						}
						break;
					}
					else
					{
						m_token = m_scanner.NextToken();
						if (m_token == ScannerToken.ERROR || m_token == ScannerToken.FATAL)
							return false;
						bComma = false;
						nTokens++;
					}
				}
				#endregion
				//
				if (m_token == ScannerToken.EOF)
					break;
				bool bLineEnd = (m_token == ScannerToken.COMMENT || m_token == ScannerToken.EOL);
				// Blank lines between value lines are passed over.
				do // allow trailing lines for init values
				{
					m_token = m_scanner.NextToken();
				} while (m_token == ScannerToken.EOL);
				if (m_token == ScannerToken.ERROR || m_token == ScannerToken.FATAL)
					return false;
				//
				if (bLineEnd)
				{
					#region check for end of DB
					// The definition ends at a ";ENDDB" or ";EDB" comment, at EDB, at a
					// declaration keyword or directive (given back for GetNextItem), or when the
					// previous line did not end with a comma; for example "1,2" then "3" ends
					// before "3".
					if (m_token == ScannerToken.COMMENT &&
						(m_scanner.CompareToken(";ENDDB") || m_scanner.CompareToken(";EDB")))
					{
						m_scanner.SkipLine();
						break;
					}
					if (m_token == ScannerToken.IDENT)
					{
						if (m_scanner.CompareToken("EDB"))
						{
							m_scanner.SkipLine();
							break;
						}
						if (isReservedWord())
						{
							m_scanner.UngetToken();
							break;
						}
					}
					if (m_token == ScannerToken.DIRECTIVE)
					{
						m_scanner.UngetToken();
						break;
					}
					if (!bComma)
					{
						m_scanner.UngetToken();
						break;
					}
					#endregion
				}
			}
			#endregion
			// A trailing comma before the end is an error: "1,2," followed by EDB gives
			// UNEXPECTEDENDOFDB.
			if (bComma)
			{
				m_errorID = BuildError.UNEXPECTEDENDOFDB;
				return false;
			}
			#region Check size and number of initial values
			// More values than a numeric size allows is an error; for example size 2 with "1,2,3"
			// gives TOOMANYINITVALUES.
			if (nSize >= 0 && dbdef.sInitValues.Count > nSize)
			{
				m_errorID = BuildError.TOOMANYINITVALUES;
				return false;
			}
			#endregion
			return true;
		}
		#endregion

		#region method bufferDBValue
		/// <summary>
		/// Buffers the value text from startIndex up to the current token
		/// </summary>
		/// <param name="startIndex"></param>
		protected void bufferDBValue(int startIndex)
		{
			// Replaces the scratch builder with the text from startIndex up to the start of the
			// current comma or comment token.
			int nTextLen = m_scanner.StartIndex - startIndex;
			m_sb.Length = 0;
			m_sb.Append(m_scanner.sLine, startIndex, nTextLen);
			SaiaLib.TrimRight(ref m_sb);
		}
		#endregion

		#region method bufferDBComment
		/// <summary>
		/// Appends the current comment token to the buffered value
		/// </summary>
		protected void bufferDBComment()
		{
			// Must follow bufferDBValue, since it appends the comment token's text to the value
			// already in the builder.
			m_sb.Append(m_scanner.sLine, m_scanner.StartIndex, m_scanner.TokenLength);
		}
		#endregion

		#region method doTEXT
		/// <summary>
		/// Parses {TEXT|ETEXT} definitions FORM is:
		/// 
		/// TEXT[VOL,30] "String1" ,\n "String2"
		/// ETEXT
		/// </summary>
		/// <param name="Type"></param>
		/// <param name="Item"></param>
		/// <returns></returns>
		protected bool doTEXT(ref ItemType Type, ref object Item)
		{
			#region parse head line
			// The size is optional for TEXT; a head line with no string after the name gives an
			// empty text.
			TextDef txtdef = new TextDef();
			txtdef.sText = string.Empty;
			txtdef.CharSet = m_charSet;

			Type = ItemType.TEXTDEF;
			Item = txtdef;
			//
			if (!getNameAndSize(ref txtdef.sName, ref txtdef.sSize))
				return false;
			//
			#region if comment, EOF, or EOL is present, return, no init strings
			if (m_token == ScannerToken.COMMENT || m_token == ScannerToken.EOL || m_token == ScannerToken.EOF)
			{
				m_scanner.SkipLine();
				return true; // no init strings
			}
			#endregion
			#endregion
			//
			#region process strings
			m_sb.Length = 0; // clear buffer, this will contain the text for TEXT def process
			//
			bool bExit = false;
			bool bEndErr = false;
			bool bAtEOL = false;
			bool bStripLine = false;
			bool bLeftQuote = true;

			int nBegin = 0;
			// Check if first string is empty

			if (m_token == ScannerToken.TEXT && m_scanner.CompareToken("\"\""))
			{
				if (m_scanner.PeekChar(0) == ',') // it must be ","
				{
					int i = 1;
					char c = '\0';
					do
					{
						c = m_scanner.PeekChar(i++);
					} while (char.IsWhiteSpace(c));

					if (c == ';' || c == '\0')
					{
						bEndErr = true;
						m_scanner.SkipLine(); // continue with next line
						m_token = m_scanner.NextToken();
						bAtEOL = true; 
					}
					else
						m_scanner.UngetToken();
				}
			}

			else
				// unget token TEXT: otherwise the first string is ignored
				m_scanner.UngetToken();

			// nBegin marks the first token of each new line, so when a line ends its text from
			// that point is appended as one line.
			while (true)
			{
				m_token = m_scanner.NextToken();
				if (m_token == ScannerToken.ERROR || m_token == ScannerToken.FATAL)
				{
					txtdef.sText = m_sb.ToString(); // add in progress string
					return false;
				}
				//
				#region add string text buffer
				if (bAtEOL || bLeftQuote)
					nBegin = m_scanner.StartIndex;
				#endregion
				//
				bLeftQuote = false;

				switch (m_token)
				{
					case ScannerToken.COMMA:
						// A comma means another string must follow; bEndErr stays set until a
						// later string token clears it.
						bEndErr = true;
						bAtEOL = false;
						continue;
					case ScannerToken.COMMENT:
						#region handle end of text block
						// Only at the start of a line does ";ENDTEXT" or ";ETEXT" end the text;
						// any other comment just ends the current line.
						if (bAtEOL)
						{
							if (m_scanner.CompareToken(";ENDTEXT") || m_scanner.CompareToken(";ETEXT"))
							{
								bStripLine = true;
								bExit = true;
								bEndErr = false;
							}
						}
						m_scanner.SkipLine();
						#endregion
						bAtEOL = true;
						break;
					case ScannerToken.DIRECTIVE:
						// A directive at the start of a line ends the text and is given back so
						// GetNextItem handles it; in mid-line it only ends that line.
						if (bAtEOL)
						{
							m_scanner.UngetToken();
							bStripLine = true;
							bExit = true;
						}
						else
						{
							m_scanner.SkipLine();
							bAtEOL = true;
						}
						break;
					default:
						bAtEOL = false;
						#region get terminal
						//
						if (m_token == ScannerToken.EOF)
							bExit = true;
						else if (m_token == ScannerToken.EOL)
						{
							m_scanner.SkipLine();
							bAtEOL = true;
						}
						else
						{
							// ETEXT ends the text and is consumed; a declaration keyword ends it
							// and is given back for GetNextItem.
							if (m_token == ScannerToken.IDENT)
							{
								if (m_scanner.CompareToken("ETEXT"))
								{
									bStripLine = true;
									bExit = true;
									bAtEOL = true;
									m_scanner.SkipLine();
									break;
								}
								else if (isReservedWord())
								{
									m_scanner.UngetToken();
									bStripLine = true;
									bExit = true;
									break;
								}
							}
							//
							bEndErr = false;
							continue;
						}
						#endregion
						break;
				}
				#region buffer rest of current line at this point
				// bStripLine keeps the ending line (ETEXT, a directive or the next declaration)
				// out of the text; each copied line is right-trimmed and ends with "\n".
				if (!bStripLine && m_scanner.NextIndex > nBegin)
				{
					m_sb.Append(m_scanner.sLine, nBegin, m_scanner.NextIndex - nBegin);
					SaiaLib.TrimRight(ref m_sb);
					// terminate each line with '\n'
					m_sb.Append("\n");
				}
				#endregion
				if (bExit)
					break;
			}
			#endregion
			//
			txtdef.sText = m_sb.ToString();
			// Text that ended right after a comma is UNEXPECTEDENDOFTEXT, but the text read so far
			// is still stored.
			if (bEndErr)
			{
				m_errorID = BuildError.UNEXPECTEDENDOFTEXT;
				return false;
			}
			return true;
		}
		#endregion

		#region method doPUBL
		protected bool doPUBL(bool bPass1)
		{
			// The table is created only in pass1; in the normal pass this method only checks the
			// syntax.
			if (bPass1 && m_hashPUBL == null)
				m_hashPUBL = CollectionsUtil.CreateCaseInsensitiveHashtable();
			//
			bool bError = false;
			while (true)
			{
				m_token = m_scanner.NextToken();
				if (m_token == ScannerToken.IDENT)
				{
					bError = false;
					if (bPass1)
					{
						#region add to hash table
						m_sb.Length = 0;
						// Names get the current group prefix unless they start with '.', matching
						// the way doEQU builds symbol names.
						if (m_scanner.sLine[m_scanner.StartIndex] != '.')
							m_sb.Append(m_sbGroupName);
						m_sb.Append(m_scanner.sLine, m_scanner.StartIndex, m_scanner.TokenLength);
						try
						{
							// A name listed twice raises ArgumentException, which is caught, so
							// duplicates are simply kept once.
							m_hashPUBL.Add(m_sb.ToString(), null);
						}
						catch (ArgumentException)
						{
							// Duplicate key
						}
						#endregion
					}
					m_token = m_scanner.NextToken();
				}
				// Both "PUBL A, B" and "PUBL A B" are accepted; a comma must be followed by a
				// name, so "PUBL A," fails.
				if (m_token == ScannerToken.COMMA)
					bError = true;
				else if (m_token == ScannerToken.IDENT)
					m_scanner.UngetToken(); // allow just list of tokens!
				else
					break; // break out of while loop
			}
			// The list must end at EOL, a comment or EOF; any other token makes the line an error.
			if (m_token != ScannerToken.EOL &&
				m_token != ScannerToken.COMMENT &&
				m_token != ScannerToken.EOF)
				return false;
			//
			if (bError)
				return false;
			//
			return true;
		}
		#endregion

		#region method doEXTN
		protected bool doEXTN(ref ItemType Type, ref object Item)
		{
			if (m_listExtns != null)
			{
				#region clear any outstanding ext symbols
				while (m_listExtns.Count > 0)
					m_listExtns.RemoveAt(0);
				#endregion
			}
			#region parse first
			m_token = m_scanner.NextToken();
			// Each name in "EXTN A [VOL|RAM] type, B type ;c" becomes a SymDecl; the first one is
			// returned as Item and the rest are queued for later calls.
			if (m_token != ScannerToken.IDENT)
				return false;
			//
			bool bFirst = true;
			for (; ; )
			{
				if (m_token != ScannerToken.IDENT)
					return false;
				string tokenString = null;
				m_scanner.GetTokenString(ref tokenString);
				m_token = m_scanner.NextToken();
				#region check symbol name
				// Names without '.' get the group prefix. A name starting with '.' is absolute.
				m_sb.Length = 0;
				// A leading '.' makes the name absolute; otherwise the current group prefix is put
				// in front.
				if(tokenString[0] != '.')
				{
					m_sb.Append(m_sbGroupName);
				}
				m_sb.Append(tokenString);
				#endregion
				//
				SymDecl sym = new SymDecl();
				sym.sName = m_sb.ToString();
				sym.Flags = SymDeclFlag.EXTN;
				if (bFirst)
				{
					Type = ItemType.EXTN;
					Item = sym;
					bFirst = false;
				}
				else
				{
					if (m_listExtns == null)
						m_listExtns = new List<SymDecl>();
					m_listExtns.Add(sym);
				}
				#region parse optional {VOL|RAM} type
				bool bVol = false;
				bool bRam = false;
				#region check for optional VOL or RAM flag (for proper parsing of type)
				if (m_token == ScannerToken.IDENT)
				{
					if (m_scanner.CompareToken("VOL"))
					{
						bVol = true;
						m_token = m_scanner.NextToken(); // move past VOL
					}
					else if (m_scanner.CompareToken("RAM"))
					{
						bRam = true;
						m_token = m_scanner.NextToken(); // move past RAM
					}
				}
				#endregion
				if (m_token == ScannerToken.IDENT)
				{
					sym.Type = m_scanner.GetDataType();
					// NONE, INVALID or a value past LAST gives INVALIDDATATYPE and leaves the type
					// token unconsumed; doSubtype still runs.
					if (sym.Type == DataType.NONE || sym.Type == DataType.INVALID || sym.Type > DataType.LAST)
					{
						m_errorID = BuildError.INVALIDDATATYPE;
						sym.Flags |= SymDeclFlag.ERROR;
					}
					else
						m_token = m_scanner.NextToken(); // move past type

					doSubtype(bVol, bRam, ref sym);
				}
				#endregion
				#region check for attributes and tags
				// Because assignAttributes clears the buffer, $ATTR data attaches only to the
				// first name on the line.
				assignAttributes(ref sym);
				#endregion
				#region check for optional comment and next line
				// A comment ends the list and belongs to the symbol just read; a comma moves on to
				// the next name.
				if (m_token == ScannerToken.COMMENT)
				{
					m_scanner.GetTokenString(ref sym.sComment);

					m_token = m_scanner.NextToken();
					break;
				}
				else if (m_token == ScannerToken.COMMA)
				{
					m_token = m_scanner.NextToken();
					continue;
				}
				break;
				#endregion
			}
			#endregion
			//
			// OK if end of line or end of file
			return ((m_token == ScannerToken.EOL || m_token == ScannerToken.EOF) &&
				m_errorID == BuildError.NONE);
		}
		#endregion

		#region method doAttr
		/// <summary>
		/// Checks form of the next @ comment (inside a $ATTR    $ pair and buffers information
		/// for retrival in the EQU function.
		/// </summary>
		protected bool doAttr()
		{
			// "$ATTR TAGS = ..." and "$ATTR INFO = ..." have their own parsers; anything else is
			// stored raw from the current token to the end of the line, so "$ATTR EDIT a" buffers
			// "EDIT a".
			m_token = m_scanner.NextToken();
			if (m_token == ScannerToken.IDENT)
			{
				if (m_scanner.CompareToken("TAGS"))
					return doAttrTags();
				else if (m_scanner.CompareToken("INFO"))
					return doAttrInfo();
			}
			//
			storeAttribute(m_scanner.StartIndex);
			return true;
		}
		#endregion

		#region method assignAttributes
		protected void assignAttributes(ref SymDecl sym)
		{
			// Info flags, attribute lines and tags are copied into the symbol and then cleared, so
			// they apply to a single declaration.
			if (m_attrInfoFlags != 0)
				sym.Flags |= m_attrInfoFlags;
			//
			if (m_nAttrs > 0)
			{
				sym.Flags |= SymDeclFlag.HASATTR;
				sym.nAttributes = m_nAttrs;
				sym.sAttributes = m_sbAttrs.ToString();
			}
			//
			if (m_nTags > 0)
			{
				sym.Flags |= SymDeclFlag.HASTAGS;
				sym.nTagNames = m_nTags;
				sym.sTagNames = m_sbTags.ToString();
			}
			resetAttributes();
		}
		#endregion

		#region method resetAttributes
		protected void resetAttributes()
		{
			// The builders are kept and only emptied, so they are reused for later attributes.
			m_nAttrs = 0;
			if (m_sbAttrs != null)
				m_sbAttrs.Length = 0;
			//
			m_nTags = 0;
			if (m_sbTags != null)
				m_sbTags.Length = 0;
			//
			m_attrInfoFlags = 0;
		}
		#endregion

		#region method storeAttribute
		/// <summary>
		/// Lines are joined with "\n" and each is counted, then the rest of the line is skipped.
		/// </summary>
		protected void storeAttribute(int nextChar)
		{
			if (m_sbAttrs == null)
				m_sbAttrs = new StringBuilder(128);
			//
			if (m_nAttrs > 0)
				m_sbAttrs.Append("\n"); // end of line character
			m_nAttrs++;
			m_sbAttrs.Append(m_scanner.sLine, nextChar, m_scanner.sLine.Length - nextChar);
			SaiaLib.TrimRight(ref m_sbAttrs);
			m_scanner.SkipLine();
		}
		#endregion

		#region method doAttrTags
		/// <summary>
		/// Buffer tags. At end of line DECL flag is used to set 
		/// sym properties: nTagNames, sTagNames, to new names.
		/// After the new symbol is created internally, the tags
		/// are then reset.  The tag names are tab delimited, e.g.
		/// 
		/// "Tag1\tTag2\tTag3"
		/// </summary>
		/// <returns></returns>
		protected bool doAttrTags()
		{
			#region check format and store in member variables
			// Needs '=' and then names separated by commas; tags add up across TAGS lines, so "T1,
			// T2" gives "T1\tT2" with a count of 2, and a trailing comma fails.
			m_token = m_scanner.NextToken();
			if (m_token != ScannerToken.EQUALS)
				return false;

			if (m_sbTags == null)
				m_sbTags = new StringBuilder(MAXSYMBOLLEN);

			bool bError = false;
			while (true)
			{
				m_token = m_scanner.NextToken();
				if (m_token == ScannerToken.IDENT)
				{
					bError = false;
					if (m_sbTags.Length > 0)
					{
						m_sbTags.Append("\t");
					}
					m_sbTags.Append(m_scanner.sLine, m_scanner.StartIndex, m_scanner.TokenLength);
					m_nTags++;
					m_token = m_scanner.NextToken();
				}
				if (m_token == ScannerToken.COMMA)
					bError = true;
				else
					break; // break out of while loop
			}
			if (m_token != ScannerToken.EOL &&
				m_token != ScannerToken.COMMENT)
				return false;
			//
			if (bError)
				return false;
			#endregion
			return true;
		}
		#endregion

		#region method doAttrInfo
		/// <summary>
		/// Buffer info. At end of line DECL flag is used to set 
		/// FLOAT, KTYPE. After the new symbol is created internally, 
		/// the info are then reset.
		/// </summary>
		/// <returns></returns>
		protected bool doAttrInfo()
		{
			// $ATTR INFO = ...

			m_attrInfoFlags = 0;

			m_token = m_scanner.NextToken();
			if (m_token != ScannerToken.EQUALS)
				return false;

			while (true)
			{
				m_token = m_scanner.NextToken();
				if (m_token != ScannerToken.IDENT)
					return false;

				// Only FLOAT, K and IST are accepted, comma-separated; for example "FLOAT, K"
				// gives FLOAT | KTYPE, and any other word fails the line.
				if (m_scanner.CompareToken("FLOAT"))
				{
					m_attrInfoFlags |= SymDeclFlag.FLOAT;
				}
				else if (m_scanner.CompareToken("K"))
				{
					m_attrInfoFlags |= SymDeclFlag.KTYPE;
				}
				else if (m_scanner.CompareToken("IST"))
				{
					m_attrInfoFlags |= SymDeclFlag.IST;
				}
				else
				{
					return false;
				}

				m_token = m_scanner.NextToken();
				if (m_token == ScannerToken.EOL)
					break;
				if (m_token != ScannerToken.COMMENT)
				{
					if (m_token == ScannerToken.COMMA)
						continue;
					else
						return false;
				}
				break;
			}
			return true;
		}
		#endregion

		#region method doDirective
		/// <summary>
		/// Pass any directive and store it in the work item (including a leading '$').
		/// 
		/// Note! The directive's text is processed in two ways if special character
		/// protection is required, e.g. $REPORT
		/// </summary>
		/// <param name="Type"></param>
		/// <param name="Item"></param>
		/// <returns></returns>
		protected bool doDirective(ref ItemType Type, ref object Item)
		{
			// The directive word is upper-cased, so "$report" is stored as "$REPORT".
			Type = ItemType.DIRECTIVE;
			Directive dir = new Directive();
			Item = dir;

			#region Get directive in uppercase
			m_scanner.GetTokenStringUpper(ref dir.sDirective);
			#endregion
			dir.sParams = string.Empty;
			#region get parameter string and optional comment
			// For these message and file directives a ';' does not start a comment and the
			// parameters are not trimmed, so "$REPORT a;b" keeps "a;b" as its text.
			bool bIgnoreChars = false;
			switch (dir.sDirective)
			{
				case "$WRFILE":
				case "$REPORT":
				case "$ERROR":
				case "$WARNING":
				case "$FATAL":
				case "$ONERROR":
					bIgnoreChars = true;
					break;
			}
			// One space or tab right after the directive word is passed over before the parameters
			// start.
			char c = m_scanner.PeekChar(0);
			if (c == ' ' || c == '\t')
				m_scanner.NextChar(); // Go one beyond
			int nSrc = m_scanner.NextIndex;
			while (true)
			{
				c = m_scanner.PeekChar(0);
				if (c == '\r' || c == '\n' || c == '\0')
					break;
				if (c == ';' && !bIgnoreChars)
				{
					// For other directives the text from ';' on, trimmed, becomes the comment, and
					// the parameters before it are right-trimmed.
					dir.sComment = m_scanner.sLine.Substring(m_scanner.NextIndex).Trim();
					break;
				}
				m_scanner.NextChar();
			}
			int nEnd = m_scanner.NextIndex;
			if (nEnd > nSrc)
			{
				m_sb.Clear();
				m_sb.Append(m_scanner.sLine, nSrc, nEnd - nSrc);
				if(!bIgnoreChars)
					SaiaLib.TrimRight(ref m_sb);
				dir.sParams = m_sb.ToString();
			}
			#endregion
			m_scanner.SkipLine();
			return true;
		}
		#endregion

		#region method isBlock
		/// <summary>
		/// Checks if the text at the current position is a block statement
		/// </summary>
		/// <returns></returns>
		protected bool isBlock()
		{
			// Both fields are cleared first, so a leftover value from an earlier line can never
			// reach doBlock; the token length picks the candidate keywords.
			m_beginBlockType = DataType.NONE;
			m_endBlockType = DataType.NONE;
			if (m_scanner.TokenLength == 2)
			{
				if (m_scanner.CompareToken("FB"))
				{
					// FB and PB followed by a comma or ')' are macro arguments, not block starts.
					if (isMacroParameter())
						return false; // FB x:={y,FB.MyInit}
					else
					{
						m_beginBlockType = DataType.FB;
						return true;
					}
				}
				else if (m_scanner.CompareToken("PB"))
				{
					if (isMacroParameter())
						return false; // PB x:={y,PB.MyInit}
					else
					{
						m_beginBlockType = DataType.PB;
						return true;
					}
				}
				else if (m_scanner.CompareToken("ST"))
				{
					m_beginBlockType = DataType.ST;
					return true;
				}
				else if (m_scanner.CompareToken("TR"))
				{
					m_beginBlockType = DataType.TR;
					return true;
				}
				else if (m_scanner.CompareToken("SB"))
				{
					m_beginBlockType = DataType.SB;
					return true;
				}
			}
			else if (m_scanner.TokenLength == 3)
			{
				if (m_scanner.CompareToken("EFB"))
				{
					m_endBlockType = DataType.FB;
					return true;
				}
				else if (m_scanner.CompareToken("EPB"))
				{
					m_endBlockType = DataType.PB;
					return true;
				}
				else if (m_scanner.CompareToken("EST"))
				{
					// EST closes an IST when one is open, so "IST ... EST" counts as a matching
					// pair.
					m_endBlockType = (m_blockType == DataType.IST ? DataType.IST : DataType.ST);
					return true;
				}
				else if (m_scanner.CompareToken("ETR"))
				{
					m_endBlockType = DataType.TR;
					return true;
				}
				else if (m_scanner.CompareToken("COB"))
				{
					m_beginBlockType = DataType.COB;
					return true;
				}
				else if (m_scanner.CompareToken("XOB"))
				{
					m_beginBlockType = DataType.XOB;
					return true;
				}
				else if (m_scanner.CompareToken("ESB"))
				{
					m_endBlockType = DataType.SB;
					return true;
				}
				else if (m_scanner.CompareToken("IST"))
				{
					m_beginBlockType = DataType.IST;
					return true;
				}
				else if (m_scanner.CompareToken("DBX"))
				{
					m_beginBlockType = DataType.DBX;
					return true;
				}
			}
			else if (m_scanner.TokenLength == 4)
			{
				if (m_scanner.CompareToken("ECOB"))
				{
					m_endBlockType = DataType.COB;
					return true;
				}
				else if (m_scanner.CompareToken("EXOB"))
				{
					m_endBlockType = DataType.XOB;
					return true;
				}
				else if (m_scanner.CompareToken("EDBX"))
				{
					m_endBlockType = DataType.DBX;
					return true;
				}
			}
			return false;
		}
		#endregion

		#region method isMacroParameter
		/// <summary>
		/// Test whether the current line is being used as a macro parameter, e.g. x:= {y,FB.ABC}
		/// </summary>
		/// <returns></returns>
		protected bool isMacroParameter()
		{
			// Scans forward from the current position: a ',' or ')' met before any '[', '"', ']',
			// ';' or end of line makes it a macro parameter; for example "TEXT a,b" is true, while
			// "TEXT 5 \"ab\"" is false.
			int i = 0;
			for (; ; i++)
			{
				char c = m_scanner.PeekChar(i);
				if (c == '[')
					break;
				if (c == '\"')
					break;
				if (c == ']')
					break;
				if (c == '\0')
					break;
				if (c == ';')
					break;
				if (c == ',')
					return true;
				if (c == ')')
					return true;
			}
			return false;
		}
		#endregion

		#region method doBlock
		/// <summary>
		/// Processes {IST|EIST|ST|TR|ETR|SB|ESB|FB|EFB|PB|EPB|COB|ECOB|XOB|EXOB|DBX|EDBX}
		/// 
		/// To process changed group names
		/// </summary>
		/// <param name="Type"></param>
		/// <param name="Item"></param>
		/// <returns></returns>
		protected bool doBlock(ref ItemType Type, ref object Item)
		{
			bool bOk = true;
			BlockDef block = new BlockDef();
			Item = block;
			#region keep source line
			block.sLine = m_scanner.sLine;
			#endregion
			//
			if (m_beginBlockType != DataType.NONE)
			{
				#region Block tag
				Type = ItemType.BLOCKDEF;
				bool bInsideSB = false;
				switch (m_beginBlockType)
				{
					case DataType.ST:
					case DataType.TR:
					case DataType.IST:
						if (m_blockType == DataType.SB)
							bInsideSB = true;
						break;
				}
				m_bNestedInSB = bInsideSB;
				// Opening a block while another is open is MISSINGENDOFBLOCK, except for ST, TR or
				// IST inside an SB; the new block replaces the current one either way.
				if (m_blockType != DataType.NONE && !m_bNestedInSB)
				{
					m_errorID = BuildError.MISSINGENDOFBLOCK;
					m_sErrorInfo = string.Format("{0} {1}", Utils.GetDataTypeString(m_blockType), m_sBlockName);
					bOk = false;
				}
				m_blockType = m_beginBlockType;
				//
				#region skip begin block tag
				block.Type = m_beginBlockType;
				m_token = m_scanner.NextToken();    // move past blockName
				#endregion
				#region get expression and optional comment
				// The block name gets the group prefix; an SB's name is also kept so a nested
				// block can hand it back on closing.
				if (!getExpression(ref m_sBlockName, false, true))
					bOk = false;
				block.sName = m_sBlockName;
				if (m_blockType == DataType.SB)
				{
					m_sSBName = m_sBlockName;
				}
				if (m_token == ScannerToken.COMMENT)
				{
					m_scanner.GetTokenString(ref block.sComment);
					m_token = m_scanner.NextToken();
				}
				#endregion
				#endregion
			}
			if (m_endBlockType != DataType.NONE)
			{
				#region Check for nesting
				Type = ItemType.ENDBLOCKDEF;
				// A closing keyword with no block open, or one that doesn't match the open block,
				// is an error, but the state below is cleared anyway so later lines are not stuck
				// in the block.
				if (m_blockType == DataType.NONE)
				{
					m_errorID = BuildError.UNEXPECTEDENDOFBLOCK;
					bOk = false;
				}
				else if (m_blockType != m_endBlockType)
				{
					m_errorID = BuildError.WRONGENDOFBLOCK;
					m_sErrorInfo = string.Format("{0} {1}", Utils.GetDataTypeString(m_blockType), m_sBlockName);
					bOk = false;
				}
				#endregion
				#region clear block info
				//
				block.Type = m_endBlockType;
				block.sName = m_sBlockName;
				bool bNestedInSB = false;
				switch (m_endBlockType)
				{
					case DataType.ST:
					case DataType.TR:
					case DataType.IST:
						if (m_bNestedInSB)
							bNestedInSB = true;
						break;
				}
				// Closing an ST, TR or IST nested in an SB makes the SB open again: for "SB 1",
				// "ST 2", "EST", "ESB", the EST brings back SB "1" and the ESB clears the state.
				if (bNestedInSB)
				{
					m_blockType = DataType.SB;
					m_sBlockName = m_sSBName;
				}
				else
				{
					m_blockType = DataType.NONE;
					m_sBlockName = null;
					m_bNestedInSB = false;
				}
				//
				#endregion
			}
			return bOk;
		}
		#endregion

		#region method doCodeLine
		/// <summary>
		/// Processes a line of code and returns it and skips to the next line.
		/// </summary>
		/// <param name="Type"></param>
		/// <param name="Item"></param>
		/// <returns></returns>
		protected void doCodeLine(ref ItemType Type, ref object Item)
		{
			// The item is the whole line with trailing whitespace removed; unless the current
			// token already ends the line, the rest of the line is skipped and one more token is
			// read into m_token.
			Type = ItemType.CODELINE;
			Item = m_scanner.sLine.TrimEnd();
			switch (m_token)
			{
				case ScannerToken.EOF:
					break;
				case ScannerToken.EOL:
					break;
				case ScannerToken.FATAL:
					break;
				default:
					m_scanner.SkipLine();
					m_token = m_scanner.NextToken();
					break;
			}
		}
		#endregion

		/// <summary>
		/// Static scratch builder shared by every FormatValue call across all instances, created on
		/// the first BIN, CHAR or IEEE call.
		/// </summary>
		static StringBuilder m_sbFormat;
		#endregion
	};
}
