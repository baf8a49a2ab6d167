/*
 * Parses INI-style text into an ordered list of named sections, each holding key/value pairs in
 * file order, and writes it back out as CRLF text. IniData.parse splits the input on '\n'. A line
 * starting with '[' and containing ']' opens a new SectionData; every other non-blank line goes
 * through SectionData.ParseIniLine, and lines before the first header are dropped. Lookups are
 * linear, case-sensitive scans that keep duplicate keys and duplicate section names.
 * setSectionValue creates a missing section and replaces the first matching key, while
 * addSectionValue only appends to a section that already exists.
 */
using System;
using System.Text;
using System.Collections;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// A named section whose entries are DictionaryEntry pairs with string keys and values, kept in
	/// the order they were added.
	/// </summary>
	public class SectionData
    {
	    public string section_name;
        /// <summary>
        /// A list rather than a dictionary keeps the file order and allows repeated keys.
        /// IniData.getSectionValuesArray hands out this same list, not a copy.
        /// </summary>
        public System.Collections.Generic.List<DictionaryEntry > section_values;

		public SectionData(string name)
		{
            section_name   = name;
			section_values = new System.Collections.Generic.List<DictionaryEntry>();
		}
		/// <summary>
		/// Appends without checking for an existing key, so the same key can appear more than once.
		/// </summary>
		public void addValue(string name,string val)
		{
		  addValue(new DictionaryEntry(name,val));

        }
        public void addValue(System.Collections.DictionaryEntry de)
        {
           section_values.Add(de);
        }
        /// <summary>
        /// With bAttemptToReplaceExisting set, only the first entry with this key gets the new
        /// value; if none matches, or the flag is false, a new entry is appended. Returns true on
        /// every path.
        /// </summary>
        public bool setValue(string name, string val, bool bAttemptToReplaceExisting )
        {
            bool done = false;
            bool retVal = false;

            if( bAttemptToReplaceExisting )
            {
                for(int i = 0; i < section_values.Count; i++ )
                {
                    // DictionaryEntry is a struct, so kv is a copy. The changed copy has to be
                    // written back, and removing then inserting at index i keeps the entry's
                    // original position.
                    DictionaryEntry kv = (DictionaryEntry)section_values[i];
                    if( (string)(kv.Key) == name )
                    {
                        done       = true;
                        kv.Value   = val;
                        section_values.RemoveAt(i);
                        section_values.Insert(i,kv);
                        retVal     = true;
                        break;
                    }
                }
            }
            if( (! bAttemptToReplaceExisting) || ! done )
            {
                section_values.Add(new DictionaryEntry( name, val ));
                retVal = true;
            }
            return retVal;
        }

        /// <summary>
        /// Returns the first entry with this key, or null when there is none, so a missing key can
        /// be told apart from an empty value.
        /// </summary>
        public string getValue(string name)
        {
           for(int i = 0; i < section_values.Count; i++ )
            {
                DictionaryEntry kv = (DictionaryEntry)section_values[i];
                if( (string)(kv.Key) == name )
                {
                    return (string)kv.Value;
                }
            }
            return null;
        }
        public void clear()
        {
           section_values.Clear();
        }
        /// <summary>
        /// Splits the trimmed line at the first '=' that is outside double quotes. Quote characters
        /// are kept in the output, and nothing around the '=' is trimmed. Example: name="x=y"=z
        /// gives key name and value "x=y"=z. A line with no '=' becomes a key with an empty value.
        /// Lines starting with ';' get no special handling. Returns false only for a blank line.
        /// </summary>
        public static bool ParseIniLine(string line, out DictionaryEntry de )
        {

            // An out parameter must be assigned before the early return for blank lines.
            de.Key   = string.Empty;
            de.Value = string.Empty;

            string cleanLine = line.Trim();

            if ( cleanLine == string.Empty )
                return false;
            
            bool   inquote = false;
            bool   key     = true;

            char[] letters = cleanLine.ToCharArray();
            System.Text.StringBuilder builder1 = new System.Text.StringBuilder();
            System.Text.StringBuilder builder2 = new System.Text.StringBuilder();
            for( int i=0;i < letters.Length; i ++ )
            {
                if( letters[i] == '\"')
                    inquote = ! inquote;
                if( letters[i] == '=' && !inquote && key) 
                {
                    // Only the first unquoted '=' switches to the value; any later unquoted '=' is
                    // appended to the value.
                    if( key )
                        key = ! key;
                }
                else
                {
                    if( key )
                        builder1.Append(letters[i]);
                    else
                        builder2.Append(letters[i]);
                }
           }
            de.Key   = builder1.ToString();
            de.Value = builder2.ToString();
            return true;
	    }

	    /// <summary>
	    /// Writes "[name]", then one line per entry, then an empty line. An entry whose value is
	    /// empty is written as the bare key, so "key=" comes back out as "key". Entries with an
	    /// empty key, such as one parsed from "=value", are dropped.
	    /// </summary>
	    public override string ToString() 
	    {
		    System.Text.StringBuilder builder = new System.Text.StringBuilder();
		    builder.AppendFormat("[{0}]\r\n",section_name); 

            for( int i=0; i < section_values.Count; i++ )
		    {
                DictionaryEntry de = (DictionaryEntry)section_values[i];
                // do not include blank keys
                if( (string)de.Key != string.Empty )
                {
                    // do not include keys with no values
                    if( (string)de.Value != string.Empty )
                    {
                        builder.AppendFormat("{0}={1}\r\n",de.Key,de.Value);
                    }
                    // however, if there is no value, but, there is a key, perhaps we simpy wish to reference the key
                    else
                        builder.AppendFormat("{0}\r\n",de.Key);
                }
		    }
		    builder.AppendFormat("\r\n");
		    return builder.ToString();
	    }

    }
    
    /// <summary>
    /// An ordered list of SectionData, built from text or through addSection and setSectionValue.
    /// </summary>
    public class IniData
	{
        public System.Collections.Generic.List<SectionData> Sections
        {
            get { return m_sections; }
        }

        /// <summary>
        /// Shared by parse and the add/set methods; Sections exposes this same list.
        /// </summary>
        protected System.Collections.Generic.List<SectionData> m_sections       = new System.Collections.Generic.List<SectionData>();

		public IniData(string data)
		{
			parse( data );
		}

		public IniData()
		{}


        /// <summary>
        /// True when the trimmed line starts with '[' and contains ']' anywhere after it.
        /// </summary>
        private bool IsSectionName( string line )
        {
            string cleanLine = line.Trim();
            
            if ( cleanLine.StartsWith("[") 
                 && (cleanLine.IndexOf("]") > -1 ) )
                return true;
            
            return false;
        }

        /// <summary>
        /// This method 'cleans-up' lines that are surrounded by square brackets
        /// Any inline comments that are in a section are not removed, eg:
        /// '[foo <comment> ]'  -> 'foo <comment>'
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        private string CleanUpSectionName( string line )
        {
            string cleanLine = line.Trim();

            int    start     = cleanLine.IndexOf('[');
            int    end       = cleanLine.IndexOf(']');

            if( start == -1 || end == - 1 )
                return null;
            
            // Takes the text between the first '[' and the first ']' without trimming it. "[ foo
            // ]" gives " foo ", which a lookup for "foo" will not match. The null branch above
            // cannot be reached from parse, because IsSectionName has already checked for both
            // brackets.
            return cleanLine.Substring(start+1,end-start -1);
        }


		protected void parse( string data )
		{
            string[] lines = data.Split( '\n' );
            SectionData cursection = null;
            int i;
            for( i = 0; i < lines.Length; i ++)
            {
                // A line that holds only '\r' from CRLF input passes this check, but ParseIniLine
                // trims it to nothing and rejects it.
                if( lines[i] != string.Empty )
                {
                    if ( IsSectionName( lines[i] ) ) // we have a section
                    {
                        string sectionName = CleanUpSectionName( lines[i] );
                        cursection = new SectionData( sectionName );
                        m_sections.Add( cursection );
                    }
                    else if ( cursection != null )
                    {
                        // Reached only after the first section header; key lines that come earlier
                        // are discarded.
                        DictionaryEntry obj;
                        obj = new DictionaryEntry();
                        if( SectionData.ParseIniLine( lines[i], out obj ) )
                            cursection.addValue( obj );
                    }
                }
            }
		}

        /// <summary>
        /// Returns the section's live list, so a caller that changes it changes this IniData.
        /// Returns null when no section has that name.
        /// </summary>
        public System.Collections.Generic.List<DictionaryEntry> getSectionValuesArray( string section )
        {
            System.Collections.Generic.List<DictionaryEntry>    ret = null;
            SectionData sd = getSectionData( section );
            if( sd != null ) ret = sd.section_values;
            return ret;
        }

        /// <summary>
        /// The loop has no break, so when several sections share a name, the last one is returned.
        /// </summary>
        private SectionData getSectionData( string section ) 
        { 
            SectionData ret = null;            
            foreach( SectionData sd in m_sections ) 
            { 
                if( sd.section_name == section ) 
                { 
                    ret = sd; 
                }
            } 
            return ret;
        }

        /// <summary>
        /// Searches the last section with this name and returns the first matching key. Returns
        /// null when either the section or the key is missing.
        /// </summary>
        public string getSectionValue( string section, string name )
        {
            System.Collections.Generic.List<DictionaryEntry>   sec = getSectionValuesArray( section );

            if( sec != null )
            {
                foreach( DictionaryEntry de in sec )
                {
                    if( (string)de.Key == name)
                    {
                        return (string)de.Value;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Returns null both for a null name and for a name that already exists, so callers cannot
        /// tell these cases apart. Text parsed by parse can still hold duplicate section names.
        /// </summary>
        public SectionData  addSection(string name)
        {
            if( name == null ) return null;

            if( getSectionValuesArray( name ) != null ) return null;
            SectionData sd = new SectionData(name);
            m_sections.Add(sd);
            return sd;
        }

        /// <summary>
        /// Append-only: it can add a second entry with the same key, and returns false when the
        /// section does not exist.
        /// </summary>
        public bool  addSectionValue( string section, string name, string val )
        {
            bool ret = false;
            SectionData sd = getSectionData( section );
            if( sd != null )
            {
                ret = sd.setValue(name,val,false);
            }
            return ret;
        }
        /// <summary>
        /// A missing section is created at the end of the list and the first entry with the key is
        /// replaced. This returns false only when the section cannot be created, which happens for
        /// a null name.
        /// </summary>
        public bool setSectionValue( string section, string name, string val )
        {

            bool ret = false;

            SectionData sd = getSectionData( section );

            if( sd == null ) sd = this.addSection( section );
            if( sd != null )
            {
                ret = sd.setValue(name,val,true);
            }
            return ret;
        }

        /// <summary>
        /// Concatenates each section's text in list order; an empty IniData gives an empty string.
        /// </summary>
        public override string ToString() 
        {
            string retval = string.Empty;
            for( int i=0; i < m_sections.Count; i++ )
            {
                retval += m_sections[i].ToString();
            }

            return retval;
        }
    }
}
