using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ElveRo.PG5.Build
{
	#region enum ScannerToken
	/// <summary>
	/// Kinds of token that the scanner returns
	/// </summary>
	public enum ScannerToken
	{
		NONE = 0,
		EOF,
		EOL,
		COMMENT,
		TEXT,
		COLON,
		LABEL,
		SPECIALOP,
		FATAL,
		ERROR,
		COMMA,
		OPENSQUARE,
		CLOSESQUARE,
		ASSIGN,
		EQUALS,
		IDENT,
		DIRECTIVE,
		NUMBER,
		OPERATOR
	};
	#endregion

	/// <summary>
	/// Reads a source from a file, stream or string one line at a time and splits the current
	/// line into tokens. An include file's lines are read right after its $INCLUDE line, and each
	/// line of a $SKIP section comes as one COMMENT token.
	/// </summary>
	public class Scanner
	{
		#region enums
		public enum ScanCtrl
		{
			NONE,
			CSF,
			TEXT
		};
		#endregion

		#region input file object
		/// <summary>
		/// One open input: the main file, stream or string, or an include file
		/// </summary>
		protected class InputFile
		{
			public TextReader Reader;
			public string sFolder;
			public int LineNumber;
		}
		#endregion

		#region member variables
		protected List<InputFile> m_files = new List<InputFile>();
		protected string m_sInclude;
		protected string m_sLine = string.Empty;
		protected int m_lineNumber;
		protected int m_nStart;
		protected int m_nNext;
		protected ScannerToken m_token;
		protected bool m_bFirstToken;
		protected bool m_bLineHasToken;
		protected bool m_bEolGiven = true;
		protected bool m_bGotToken;
		protected bool m_bEnd;
		protected bool m_bInSkip;
		protected BuildError m_errorID;
		protected string m_sErrorInfo;
		public ScanCtrl ScanControl;
		#endregion

		#region public properties
		public string sLine { get { return m_sLine; } }
		public int LineNumber { get { return m_lineNumber; } }
		public int StartIndex { get { return m_nStart; } }
		public int NextIndex { get { return m_nNext; } }
		public int TokenLength { get { return m_nNext - m_nStart; } }
		public bool IsFirstTokenOnLine { get { return m_bFirstToken; } }
		public bool GotToken { get { return m_bGotToken; } }
		public int IncludeFileDepth { get { return m_files.Count; } }
		public BuildError ErrorID { get { return m_errorID; } }
		public string sErrorInfo { get { return m_sErrorInfo; } }
		#endregion

		#region public methods

		#region methods to start and end a scan
		/// <summary>
		/// Starts reading a file
		/// </summary>
		/// <returns>true if ok, else ErrorID is FILEREAD and sErrorInfo the path</returns>
		public bool StartFileScan(string sFilePath)
		{
			reset();
			if (openFile(sFilePath))
				return true;
			m_errorID = BuildError.FILEREAD;
			m_sErrorInfo = sFilePath;
			return false;
		}

		/// <summary>
		/// Starts reading a stream; the stream stays open
		/// </summary>
		public bool StartStreamScan(Stream stream)
		{
			reset();
			if (stream == null || !stream.CanRead)
				return false;
			pushFile(new StreamReader(stream, Encoding.Latin1, true, 4096, true), string.Empty);
			return true;
		}

		/// <summary>
		/// Starts reading the lines of a string
		/// </summary>
		public bool StartStringScan(string str)
		{
			reset();
			if (str == null)
				return false;
			pushFile(new StringReader(str), string.Empty);
			return true;
		}

		/// <summary>
		/// Closes the innermost open file
		/// </summary>
		public void EndFileScan()
		{
			if (m_files.Count == 0)
				return;
			m_files[m_files.Count - 1].Reader.Dispose();
			m_files.RemoveAt(m_files.Count - 1);
		}
		#endregion

		#region method NextToken
		/// <summary>
		/// Reads the next token: EOL once at the end of every line, EOF at the end of the input
		/// and on every later call
		/// </summary>
		public ScannerToken NextToken()
		{
			if (m_bGotToken)
			{
				m_bGotToken = false;
				return m_token;
			}
			m_errorID = BuildError.NONE;
			m_sErrorInfo = null;
			m_token = scanToken();
			return m_token;
		}
		#endregion

		#region methods on the current token
		public void UngetToken()
		{
			m_bGotToken = true;
		}

		public bool IsInSkip()
		{
			return m_bInSkip;
		}

		/// <summary>
		/// True if the token's text is s, ignoring case
		/// </summary>
		public bool CompareToken(string s)
		{
			return TokenLength == s.Length && string.Compare(m_sLine, m_nStart, s, 0, s.Length, StringComparison.OrdinalIgnoreCase) == 0;
		}

		public void GetTokenString(ref string s)
		{
			s = m_sLine.Substring(m_nStart, TokenLength);
		}

		public void GetTokenStringUpper(ref string s)
		{
			s = m_sLine.Substring(m_nStart, TokenLength).ToUpperInvariant();
		}

		public void AppendTokenString(ref StringBuilder sb)
		{
			sb.Append(m_sLine, m_nStart, TokenLength);
		}

		/// <summary>
		/// The data type whose keyword the token is, ignoring case, else INVALID
		/// </summary>
		public DataType GetDataType()
		{
			foreach (DataType dt in Enum.GetValues(typeof(DataType)))
			{
				if (dt != DataType.NONE && dt != DataType.INVALID && dt != DataType.LAST && CompareToken(dt.ToString()))
					return dt;
			}
			return DataType.INVALID;
		}
		#endregion

		#region methods on the rest of the line
		/// <summary>
		/// The identifier after the current token, blanks skipped, without reading it; else null
		/// </summary>
		public string PeekIdent()
		{
			int i = skipBlanks(m_nNext);
			int nStart = i;
			while (i < m_sLine.Length && Utils.IsIdentChar(m_sLine[i], i == nStart))
				i++;
			return i > nStart ? m_sLine.Substring(nStart, i - nStart) : null;
		}

		/// <summary>
		/// The character i places after the current position, '\0' past the end of the line
		/// </summary>
		public char PeekChar(int i)
		{
			return m_nNext + i < m_sLine.Length ? m_sLine[m_nNext + i] : '\0';
		}

		/// <summary>
		/// Reads one character
		/// </summary>
		public char NextChar()
		{
			return m_nNext < m_sLine.Length ? m_sLine[m_nNext++] : '\0';
		}

		/// <summary>
		/// Drops the rest of the line. The next token is this line's EOL, or the next line's first
		/// token where the EOL was given already or the line is skipped.
		/// </summary>
		public void SkipLine()
		{
			m_nNext = m_sLine.Length;
			m_bGotToken = false;
			if (m_bInSkip)
				m_bEolGiven = true;
		}
		#endregion

		#endregion

		#region protected methods

		#region method reset
		protected void reset()
		{
			while (m_files.Count > 0)
				EndFileScan();
			m_sInclude = null;
			m_sLine = string.Empty;
			m_lineNumber = 0;
			m_nStart = m_nNext = 0;
			m_token = ScannerToken.NONE;
			m_bFirstToken = false;
			m_bEolGiven = true;
			m_bGotToken = false;
			m_bEnd = false;
			m_bInSkip = false;
			m_errorID = BuildError.NONE;
			m_sErrorInfo = null;
			ScanControl = ScanCtrl.NONE;
		}
		#endregion

		#region methods to open files and read lines
		protected void pushFile(TextReader reader, string sFolder)
		{
			InputFile file = new InputFile();
			file.Reader = reader;
			file.sFolder = sFolder;
			m_files.Add(file);
		}

		protected bool openFile(string sFilePath)
		{
			try
			{
				pushFile(new StreamReader(sFilePath, Encoding.Latin1, true), Path.GetDirectoryName(Path.GetFullPath(sFilePath)));
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Reads the next line, from a pending include file first
		/// </summary>
		/// <returns>NONE if a line was read, else EOF or FATAL</returns>
		protected ScannerToken readLine()
		{
			try
			{
				if (m_sInclude != null && !m_bEnd && m_files.Count > 0)
				{
					string sPath = Path.Combine(m_files[m_files.Count - 1].sFolder, m_sInclude);
					m_sInclude = null;
					if (!openFile(sPath))
						return fatal(sPath);
				}
				while (!m_bEnd && m_files.Count > 0)
				{
					InputFile file = m_files[m_files.Count - 1];
					string s = file.Reader.ReadLine();
					if (s != null)
					{
						m_sLine = s;
						m_lineNumber = ++file.LineNumber;
						m_nStart = m_nNext = 0;
						m_bEolGiven = false;
						m_bLineHasToken = false;
						return ScannerToken.NONE;
					}
					// An include file ends where its last line does; the main input stays open.
					if (m_files.Count == 1)
						break;
					EndFileScan();
				}
			}
			catch (IOException e)
			{
				return fatal(e.Message);
			}
			m_bEnd = true;
			m_nStart = m_nNext = m_sLine.Length;
			return ScannerToken.EOF;
		}

		protected ScannerToken fatal(string sInfo)
		{
			m_bEnd = true;
			m_nStart = m_nNext = m_sLine.Length;
			m_errorID = BuildError.FATAL;
			m_sErrorInfo = sInfo;
			return ScannerToken.FATAL;
		}
		#endregion

		#region method scanToken
		protected ScannerToken scanToken()
		{
			while (m_bEolGiven)
			{
				ScannerToken token = readLine();
				if (token != ScannerToken.NONE)
					return token;
			}
			m_nStart = m_nNext = skipBlanks(m_nNext);
			m_bFirstToken = !m_bLineHasToken;
			m_bLineHasToken = true;
			if (m_nNext >= m_sLine.Length)
			{
				m_bEolGiven = true;
				return ScannerToken.EOL;
			}
			ScannerToken tok = scanWord();
			if (m_bInSkip && !(tok == ScannerToken.DIRECTIVE && CompareToken("$ENDSKIP")))
			{
				// A skipped line is one comment, whatever it holds
				m_errorID = BuildError.NONE;
				m_sErrorInfo = null;
				m_nNext = m_sLine.TrimEnd().Length;
				return ScannerToken.COMMENT;
			}
			if (tok == ScannerToken.DIRECTIVE)
			{
				if (CompareToken("$SKIP"))
					m_bInSkip = true;
				else if (CompareToken("$ENDSKIP"))
					m_bInSkip = false;
				else if (CompareToken("$INCLUDE"))
					m_sInclude = peekFileName();
			}
			return tok;
		}
		#endregion

		#region method scanWord
		/// <summary>
		/// Scans the token that starts at the current position
		/// </summary>
		protected ScannerToken scanWord()
		{
			char c = m_sLine[m_nNext++];
			if (c == ';')
			{
				m_nNext = m_sLine.TrimEnd().Length;
				return ScannerToken.COMMENT;
			}
			if (c == '"')
				return scanString('"') ? ScannerToken.TEXT : ScannerToken.ERROR;
			if (c == '\'')
				return scanString('\'') ? ScannerToken.NUMBER : ScannerToken.ERROR;
			if (Utils.IsIdentChar(c, true))
			{
				skipIdent();
				if (m_bFirstToken && PeekChar(0) == ':' && PeekChar(1) != '=')
				{
					m_nNext++;
					return ScannerToken.LABEL;
				}
				return ScannerToken.IDENT;
			}
			if (c >= '0' && c <= '9')
			{
				skipIdent();
				return ScannerToken.NUMBER;
			}
			if (c == '$' && Utils.IsIdentChar(PeekChar(0), true))
			{
				skipIdent();
				return ScannerToken.DIRECTIVE;
			}
			switch (c)
			{
				case ':':
					if (PeekChar(0) != '=')
						return ScannerToken.COLON;
					m_nNext++;
					return ScannerToken.ASSIGN;
				case '=':
					return ScannerToken.EQUALS;
				case ',':
					return ScannerToken.COMMA;
				case '[':
					return ScannerToken.OPENSQUARE;
				case ']':
					return ScannerToken.CLOSESQUARE;
				case '/':
					return ScannerToken.SPECIALOP;
			}
			if (c < ' ' || c == 127)
			{
				m_errorID = BuildError.SYNTAX;
				m_sErrorInfo = string.Format("<{0}>", (int)c);
				return ScannerToken.ERROR;
			}
			return ScannerToken.OPERATOR;
		}

		/// <summary>
		/// Reads up to and including the closing quote. In TEXT scan mode a '&lt;' and '&gt;'
		/// around one character hold it, so a '"' there does not end the string.
		/// </summary>
		/// <returns>false for an unterminated string</returns>
		protected bool scanString(char cQuote)
		{
			while (m_nNext < m_sLine.Length)
			{
				char c = m_sLine[m_nNext++];
				if (c == cQuote)
					return true;
				if (c == '<' && ScanControl == ScanCtrl.TEXT && PeekChar(1) == '>')
					m_nNext += 2;
			}
			m_errorID = BuildError.SYNTAX;
			m_sErrorInfo = m_sLine.Substring(m_nStart);
			return false;
		}

		protected void skipIdent()
		{
			while (m_nNext < m_sLine.Length && Utils.IsIdentChar(m_sLine[m_nNext], false))
				m_nNext++;
		}

		protected int skipBlanks(int i)
		{
			while (i < m_sLine.Length && (m_sLine[i] == ' ' || m_sLine[i] == '\t'))
				i++;
			return i;
		}

		/// <summary>
		/// The file name after $INCLUDE, in double quotes or up to a blank or ';'; else null
		/// </summary>
		protected string peekFileName()
		{
			int nStart = skipBlanks(m_nNext);
			int nEnd;
			if (nStart < m_sLine.Length && m_sLine[nStart] == '"')
			{
				nStart++;
				nEnd = m_sLine.IndexOf('"', nStart);
				if (nEnd < 0)
					nEnd = m_sLine.Length;
			}
			else
			{
				nEnd = m_sLine.IndexOfAny(new char[] { ' ', '\t', ';' }, nStart);
				if (nEnd < 0)
					nEnd = m_sLine.Length;
			}
			return nEnd > nStart ? m_sLine.Substring(nStart, nEnd - nStart) : null;
		}
		#endregion

		#endregion
	}
}
