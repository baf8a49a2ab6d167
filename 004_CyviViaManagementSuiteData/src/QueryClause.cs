/*
 * Holds one clause of a text query, split by RegexPattern into leading parentheses, field,
 * operator, value, closing parentheses and a trailing AND or OR, and rebuilds it either as BNF
 * text or as display text. Instances come only from FromRegexMatch, which validates the match and
 * reads its named groups; GetCopy parses the same match again. A value equal to the localized
 * user-parameter text is kept internally as "?" and turned back into that text for display. The
 * BNF form quotes values, doubles embedded quotes and turns LIKE wildcards from * into %, and the
 * display form reverses these steps.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace CyviVia.ManagementSuite.Data
{
	public class QueryClause : IDisposable
	{
		private Match _match;
		private readonly string _userParameter;
		private string _field = string.Empty;
		private string _operator = string.Empty;
		private string _value = string.Empty;
		private string _lParen = string.Empty;
		private string _rParen = string.Empty;
		private string _relationOperator = string.Empty;

		private QueryClause( Match match )
		{
			if ( Validate(match) )
			{
				_match = match;
				_userParameter = DataStrings.Query_UserParameter;
				Initialize();	
			}
			else
			{
				throw new ArgumentNullException("Arg can't be null");
			}
		}

		private void Initialize()
		{
			_field = _match.Groups["expression"].Value;
			_operator = _match.Groups["op"].Value;
			_lParen = _match.Groups["lparen"].Value;
			// Storing the placeholder as "?" lets IsParameter detect it and keeps it unquoted in
			// BNF output.
			_value = _match.Groups["val"].Value == _userParameter ? "?" : _match.Groups["val"].Value;
			_rParen = _match.Groups["rparen"].Value;
			_relationOperator = _match.Groups["relop"].Value;
		}

		public static QueryClause FromRegexMatch (Match match)
		{
			return new QueryClause(match);
		}

		public QueryClause GetCopy ()
		{
			return QueryClause.FromRegexMatch(_match);
		}

		#region ACCESSORS

		public string Field
		{
			// Trimmed for comparisons. GetString uses the raw fields, so the whitespace the op
			// group captured around the operator stays in the rebuilt text.
			get { return _field.Trim(); }
		}

		public string Operator
		{
			get { return _operator.Trim(); }
		}

		public string Value
		{
			get 
			{ 
				if ( _value == "?" )
					return DataStrings.Query_UserParameter;
				else
					return _value; 
			}
		}

		public string LeftParen 
		{
			get { return _lParen; }
		}

		public string RightParen
		{
			get { return _rParen; }
		}

		public string RelationOperator
		{
			get 
			{ 
				// The captured relop already includes its surrounding whitespace, and one more
				// space is added on each side. A final clause returns the empty string.
				if ( _relationOperator != string.Empty )
					return string.Format(" {0} ", _relationOperator);

				return _relationOperator; 
			}
		}

		public static string RegexPattern
		{
			// A clause is optional ( characters and a lazy field expression, then either a spaced
			// comparison operator with an unquoted token or a double-quoted string, or Exists /
			// Not Exists with no value. It ends in ) characters at end of input or before a spaced
			// AND or OR. For (Name = "a b") the groups are lparen "(", expression "Name", op " =
			// ", val "a b", rparen ")" and no relop.
			get { return @"(?<lparen>\(*)(?<expression>.*?)(?:(?:(?<op>\s+(?:=|>|<|<=|>=|<>|Like|Not\ Like)\s+)(?:(?<val>(?:[^""\s\)])+)|""(?<val>.*?)""))|(?<op>(?:Exists|Not\ Exists)))(?:(?<rparen>\)*)\s*$|(?<rparen>\)*)(?<relop>\s+(?:AND|OR)\s+))"; }
		}

		public bool IsParameter
		{
			get { return _value.Trim() == "?"; }
		}

		public string GetUIString ()
		{
			string retVal = GetString(false);
			// Every ? in the assembled text is replaced, not only the one in the value position.
			retVal = retVal.Replace("?", _userParameter);
			return retVal;
		}

		public string GetBNFString ()
		{
			return GetString(true);
		}
		#endregion
		#region HELPER METHODS

		private string GetString (bool returnBNF)
		{
			StringBuilder retVal = new StringBuilder();
			retVal.Append(_lParen);
			retVal.Append(_field);
			retVal.Append(_operator);
			retVal.Append((returnBNF) ? PrepareBnfValue() : UnPrepareBnfValue());
			retVal.Append(_rParen);
			retVal.Append(RelationOperator);

			return retVal.ToString();
		}

		//prepares values for BNF
		private string PrepareBnfValue()
		{
			StringBuilder retVal = new StringBuilder();
			// DOUBLES UP QUOTES IN STRING
			//	NOTE: THIS IS OVERRIDED DOWN IN THE LIKE BNF METHOD
			//		PLEASE KEEP THAT IN MIND WHEN UPDATING
			string val = _value.Replace(@"""", @"""""");

			if (val.Length > 0)
			{
				if( IsParameter )
				{
					retVal.Append(val);
				}
				else
				{
					retVal.Append(@"""");
					if ( _operator.Trim().ToUpper().Equals("LIKE") || _operator.Trim().ToUpper().Equals("NOT LIKE") )
					{
						retVal.Append(PrepareBnfLikeValue(val));
					}
					else 
					{
						retVal.Append(val); // IF NOT A LIKE STATEMENT THEN JUST USE '=' OPERATOR
					}
					retVal.Append(@"""");
				}
			}
			else
				if ( Operator.Trim().ToUpper() != "EXISTS" && Operator.Trim().ToUpper() != "NOT EXISTS" && IsParameter == false )
					retVal.Append(@"""""");	// add empty quotes for "= ''" query

			return retVal.ToString();
		}

		/// <summary>
		/// Backslashes are escaped first so they are not confused with the escape added before %.
		/// Examples: ab becomes %ab%, a*b becomes a%b, and 50% becomes %50\%%.
		/// </summary>
		private string PrepareBnfLikeValue(string format)
		{
			// if no asterisks present then add asterisks at begin and end
			string val = format.Replace(@"\", @"\\");
			val = val.Replace("%", @"\%");
			if (val.IndexOf("*") == -1) 
			{
				val = string.Format(@"*{0}*", val);
			}
			val = val.Replace("*", "%");	// replace "*" with "%"
			return val;
		}

		//unpreares value from BNF for ui
		private string UnPrepareBnfValue()
		{
			string retVal = "";
			string val = _value;

			if (val.Length > 0)
			{
				if ( _operator.Trim().ToUpper().Equals("LIKE") || 
					_operator.Trim().ToUpper().Equals("NOT LIKE") )
					val = UnPrepareBnfLikeValue(val);

				// replace double quotes
				bool firstQuote = false;
				// Collapses doubled quotes: a pair yields one quote and a lone quote is dropped,
				// so a""b becomes a"b before the result is wrapped in quotes. An empty value stays
				// empty, with no quotes.
				foreach (char c in val)
				{
					if ( c == '"' && firstQuote )
					{
						retVal += c.ToString();
						firstQuote = false;
					}
					else if ( c != '"' )
					{
						retVal += c.ToString();
						firstQuote = false;
					}
					else if ( c == '"')
					{
						firstQuote = true;
					}			
				}
				retVal = string.Format(@"""{0}""", retVal);
			}
			return retVal;
		}

		/// <summary>
		/// Reverses PrepareBnfLikeValue: unescaped % becomes *, \% becomes %, \\ becomes one
		/// backslash, and any other backslash is dropped. The outer asterisks are removed only when
		/// they are the only two, so %ab% gives ab while %a%b% stays *a*b*.
		/// </summary>
		private string UnPrepareBnfLikeValue (string val)
		{
			//need to replace "%" with "*", but preserve "\%"
			StringBuilder retVal = new StringBuilder();	
			char prevChar = '\0';
			foreach (char c in val)
			{
				if ( c == '%' )
				{
					if ( prevChar == '\\' )
						retVal.Append('%');
					else
						retVal.Append('*');
					prevChar = c;
					continue;
				}
				else if ( c == '\\' )
				{
					if ( prevChar == '\\' )
					{
						retVal.Append('\\');
						prevChar = '\0';
						continue;
					}
					else
					{
						prevChar = c;
						continue;
					}
				}
				retVal.Append(c);
				prevChar = c;
			}

			string temp = retVal.ToString();
			if ( temp.Length > 0 
				&& temp[0] == '*' 
				&& temp[temp.Length - 1] == '*'
				&& temp.IndexOf('*', 1) == temp.Length - 1)
			{
				// will automatically remove first and last asterisks in the string if they exist
				temp = temp.Substring(1, temp.Length - 2);
			}
			return temp;
		}

		public override string ToString()
		{
			return string.Format("{0}:{1}", _field, (this.Value));
		}

		public override bool Equals(object obj)
		{
			// Compares the trimmed field and operator and the displayed value. Parentheses and the
			// relation operator are ignored.
			if ( Validate(_match) )
			{
				QueryClause other = obj as QueryClause;
				if (other != null &&
					other.Field == Field && 
					other.Operator == Operator && 
					other.Value == Value)
				{
					return true;
				}
			}

			return false;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode ();
		}

		private bool Validate (Match objectToValidate)
		{
			// A zero-length match is rejected; otherwise its text is matched again against
			// RegexPattern, ignoring case.
			if ( objectToValidate != null && objectToValidate.Length == 0 )
			{
				throw new ArgumentNullException("Arg can't be null");
			}

			Match theMatch = Regex.Match(objectToValidate.Value, RegexPattern, RegexOptions.IgnoreCase);

			if ( theMatch != null ) return true;

			throw new ArgumentException("Match is not a valid clause match");
		}

		#endregion
		#region IDisposable Members

		public void Dispose()
		{
			// Only the match reference is dropped; the parsed strings stay readable.
			if ( _match != null ) 
				_match = null;
		}

		#endregion
	}
}
