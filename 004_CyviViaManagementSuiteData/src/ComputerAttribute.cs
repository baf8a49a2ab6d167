/*
 * Holds one inventory attribute of a computer: its path string, column and type metadata, and a
 * raw value that AttributeValue formats by data type. Paths arrive with quoted, dot-separated
 * segments and are kept internally with '%' as the separator. CreateAttributes builds attributes
 * from a two-dimensional metadata array. Write converts the path back and passes a user-defined
 * attribute to the data layer.
 */
using System;
using System.Collections;
using System.Text;
using System.Windows.Forms;

using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
	public class ComputerAttribute
	{		
		public string bnf = "";
		public bool primaryKey = false;
		public string Name = "";
		public string column = "";
		public string dataType = "";
		public string displayMask = "";
		public int metaObjAttrRelationsIdn = -1;
		public bool userDefined = false;
		public bool hasInstances = false ;

		private object rawAttributeValue = null;
		private int computerId = -1;
		public string displayName = "";		

		public ComputerAttribute(string bnf)
		{
			// Example: "\"Computer\".\"OS\"" becomes "\"Computer%OS\"" after the replace, then
			// "Computer%OS" after the outer quotes are trimmed.
			this.bnf = bnf.Replace("\".\"","%").Trim(new char[]{'\"'}); 
			this.Name = Bnf.PopAttribute(this.bnf);
		}		

		public ComputerAttribute(string bnf, bool primaryKey, string column, string dataType, string displayMask, 
			int metaObjAttrRelationsIdn, bool userDefined, int computerId) : this(bnf)
		{
			this.primaryKey = primaryKey;
			this.column = column;
			this.dataType = dataType;
			this.displayMask = displayMask;
			this.userDefined = false;
			this.metaObjAttrRelationsIdn = metaObjAttrRelationsIdn;
			this.userDefined = userDefined;
			this.computerId = computerId;
		}		

		public ComputerAttribute CloneMe()
		{
			return new ComputerAttribute(this.bnf, this.primaryKey, this.column, this.dataType, 
				this.displayMask, this.metaObjAttrRelationsIdn, this.userDefined, this.computerId) ;
		}
				

		/// <summary>
		/// Row 0 of each column holds the path, and rows 1 to 6 hold primary key, column, data
		/// type, display mask, relation idn and user-defined flag. Columns whose row 0 is null are
		/// skipped.
		/// </summary>
		public static ArrayList CreateAttributes(Array bnfArray, int computerId)
		{			
			ArrayList attrList = new ArrayList();
			for(int i=0; i < bnfArray.GetLength(1); i++)
			{
				if(bnfArray.GetValue(0,i) != null)
				{
					ComputerAttribute attr = ComputerAttribute.CreateAttribute(bnfArray, i, computerId);					
					attr.bnf = attr.bnf.Replace("\".\"","%").Trim(new char[]{'\"'});
					attrList.Add(attr);					
				}
			}
			return attrList;
		}

		public static ComputerAttribute CreateAttribute(Array array, int i, int computerId)
		{
			return new ComputerAttribute(array.GetValue(0,i).ToString(), System.Convert.ToBoolean(array.GetValue(1,i)),
				array.GetValue(2,i).ToString(), array.GetValue(3,i).ToString(), array.GetValue(4,i).ToString(),
				System.Convert.ToInt32(array.GetValue(5,i)), System.Convert.ToBoolean(array.GetValue(6,i)), computerId);
		}

		/// <summary>
		/// The integer between the first two '*' of the mask. For example, "*1024*KB" gives start
		/// 0, then 4 as the index of '*' in "1024*KB", then Substring(1, 4) = "1024". It is 0 when
		/// the mask is empty or lacks the pair.
		/// </summary>
		public int DisplayFactor
		{
			get
			{				
				int factor = 0;
				if(this.displayMask.Length != 0)
				{
					int start = this.displayMask.IndexOf("*");
					int end = this.displayMask.Substring(start+1).IndexOf("*");
					if(start != -1 && end != -1)
					{
						factor = System.Convert.ToInt32(this.displayMask.Substring(start+1,end));
					}
				}
				return factor;
			}		
		}

		/// <summary>
		/// Text after the last '*', e.g. "KB" from "*1024*KB"; a mask with no '*' is returned
		/// whole.
		/// </summary>
		public string DisplayMask
		{
			get
			{
				string mask = "";
				if(this.displayMask.Length != 0)
				{
					mask = this.displayMask.Substring(this.displayMask.LastIndexOf("*")+1);	
				}
				return mask;
			}
		}

		/// <summary>
		/// Null gives "". A non-empty INT is masked through Bnf.ApplyMask. IMAGE bytes are decoded
		/// as UTF-16 and reduced to the first line plus "...". DATETIME becomes an ISO-style string
		/// with milliseconds and offset, or "" on a parse error. An empty DATETIME and all other
		/// types fall through to the trimmed string.
		/// </summary>
		public string AttributeValue
		{
			get
			{
				if(this.rawAttributeValue == null) { return string.Empty; }
				if(!this.rawAttributeValue.ToString().Equals(string.Empty) && this.dataType.Equals("INT"))
				{							
					return Bnf.ApplyMask(this.rawAttributeValue.ToString(), this.displayMask);					
				}				
				else if(this.dataType.Equals("IMAGE"))
				{
					// If there is no image then return nothing
 					if (rawAttributeValue is System.DBNull) return "";
					string str = System.Text.Encoding.Unicode.GetString((byte[])this.rawAttributeValue);					
					string[] strArray = str.Split('\n');
					//take out the weird line feeds and only return one 
					return strArray[0] + "...";
				}
				else if(this.dataType.Equals("DATETIME"))
				{
					try 
					{
						if(rawAttributeValue.ToString() != string.Empty)
						{
							DateTime dt = DateTime.Parse(rawAttributeValue.ToString());
							string s = dt.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffK");							
							return s;
						}
					}
					catch(Exception e)
					{
						RollingLog.Log(e.ToString());
						return "";						
					}					
				}
				return this.rawAttributeValue.ToString().Trim();																
			}
		}

		public object RawAttributeValue
		{
			get { return rawAttributeValue; }
			set { rawAttributeValue = value; }
		}

		/// <summary>
		/// Without quotes, every '.' becomes '%'. With quotes, '%' is first turned back into '.';
		/// then a segment starting with a quote runs to the next `".`, so dots inside quotes
		/// survive. Trace: a."b.c".d splits at index 1, then jumps to index 7, giving a%"b.c"%d.
		/// </summary>
		public static string ReplaceDelimiter(string dString)
		{
			StringBuilder sb = new StringBuilder();
			int i = -1;
			int j = -1;

			if (dString.IndexOf('"') < 0)
			{
				// WMI_Computer_System.Manufacturer
				sb.Append(dString);
				sb.Replace('.', '%');
			}
			else
			{
				dString = dString.Replace('%', '.');
				do 
				{
					if (i >= 0) 
					{
						sb.Append(dString.Substring(j + 1, i - (j + 1)));
						sb.Append('%');
					}
					j = i;		
					if (i + 1 < dString.Length) 
					{
							//WMI_..Computer_System.Domain
						if (dString[i + 1] == '\"') 
						{
							i = dString.IndexOf("\".", i + 1);	// Jump to end of quote, next char should be dot to be valid
							if (i >= 0) 
							{
								i++;
							}
						}
						else 
						{
							i = dString.IndexOf('.', i + 1);	// Normal next dot
						}
					}
				} while (i >= 0);
				if (j < dString.Length) 
				{
					sb.Append(dString.Substring(j + 1, dString.Length - (j + 1)));
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Rewrites bnf in place with ReplaceDelimiter. The parent path (with '%' turned back into
		/// '.') and the unquoted attribute name are then sent, with type, mask, key value and raw
		/// value text, to CreateUserDefinedAttribute, whose string result is returned.
		/// </summary>
		public string Write(string primayKeyValue)						
		{						
			this.bnf = ComputerAttribute.ReplaceDelimiter(this.bnf);
			return DBCache.db.IDal.CreateUserDefinedAttribute(DBCache.db.ConnectionString, ((int)this.computerId), 
				Bnf.PopParentClassString(this.bnf).Replace("%","."), Bnf.PopAttribute(this.bnf).Trim(new char[]{'\"'}),  
				this.dataType, this.displayMask, primayKeyValue, this.RawAttributeValue.ToString());
		}
	}
}
