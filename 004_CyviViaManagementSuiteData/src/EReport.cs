/*
 * Maps a row of the Report table onto the shared Exportable load, save and delete cycle, covering
 * title, description, chart settings and layout bytes. A layout can be set from raw bytes, from
 * text, or from a canned report file. A layout that loads at exactly 100 bytes is fetched again by
 * ID on first read. Saving a canned report marks its containing groups, and their parents in turn,
 * read-only, and deleting removes its group membership rows first.
 */
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Diagnostics;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data
{
	public class EReport : Exportable
	{
		[EColumn]
		public string Title;
		[EColumn]
		public string Description;
		[EColumn]
		public bool IsCanned;

		/// <summary>
		/// Set by OnLoadFromDB and cleared by the first Layout read or any Layout write, so the
		/// extra query runs at most once per load and never overwrites an assigned value.
		/// </summary>
		bool bMustReloadLayout = false;

		[EColumn]
		public int Type;

		[EColumn]
		public int ReportType;

		[EColumn]
		public string ChartType;

		[EColumn]
		public string ChartField;

		private byte[] _layout;

		[XmlIgnore]
		public int? Query_Idn;

		public EReport()
		{
		}

        public override string TableName
		{
			get { return "Report"; }
		}

		[EColumn]
		public Object Layout
		{
			get
			{
				if ( bMustReloadLayout )
				{
					// Cleared before querying, so a missing row leaves the loaded bytes in place
					// and is not retried on later reads.
					bMustReloadLayout = false;

                    DataRow dr = ((CyviVia.ManagementSuite.Database.Database)DBCache.db).ExecuteRowP("Select Layout from Report where Report_Idn = ?", ID);

					if ( dr != null )
						_layout = RowHelper.GetByteArray(dr,"Layout");
				}
				return _layout; 
			}

			set
			{
				bMustReloadLayout = false;
				if ( value is string )
				{
					string s = value.ToString();
					if ( false == s.StartsWith( "File:" ) )
						_layout = Encoding.UTF8.GetBytes(value.ToString());
					else
					{
						// Only the text between the first and second colon is used:
						// "File:sales.xml" reads reporting\cannedreports\sales.xml in the folder
						// of the executing assembly, stored as UTF-8 bytes.
						string[] filenames = s.Split( ':' );
						string strFileName = Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location );
						strFileName = Path.Combine( strFileName, @"reporting\cannedreports\" + filenames[1] );
						_layout = Encoding.UTF8.GetBytes( File.ReadAllText( strFileName ) );
					}
				}
				else
					_layout = (byte[])value;
			}
		}

		public override GroupMemberType GroupMemberType
		{
			get
			{
				return GroupMemberType.Report;
			}
		}

		public override void OnLoadFromDB(RowHelper rh, DBLoadSaveLevel whatToLoad)
		{
			base.OnLoadFromDB (rh, whatToLoad);

			// report layouts that are too big come back truncated
			// so we need to retrieve it again from the server
			if ( _layout != null && _layout.Length == 100 )
				bMustReloadLayout = true;
		}

		protected override void OnSaveToDB(bool failIfCoresDontMatch, DBLoadSaveLevel whatToSave)
		{
			base.OnSaveToDB(failIfCoresDontMatch, whatToSave);

			if ( IsCanned )
			{
				// When saving out a report specified as cannned true, I'm going
				// to make all the parent groups readonly.

				List<ECustomGroup> groups = FindGroupsMemberBelongsTo();
				MakeGroupsReadonly( groups );
			}
		}

		private void MakeGroupsReadonly( List<ECustomGroup> groups )
		{
			foreach ( ECustomGroup group in groups )
			{
				try
				{
					string strSql = "update customgroup set readonly = 1 where  consoleuser_idn = ? and type = ? and customgroup_idn = ?";
                    ((CyviVia.ManagementSuite.Database.Database)DBCache.db).ExecuteNonQueryP(strSql, -1, OwnerID.Value, (int)GroupMemberType, group.ID);
				}
				catch(Exception e)
				{
					LogForNet.GetLogger( "EReport" ).Debug( "Exception updating groups to be read-0nly: " + e.Message );
					// The failure is logged and rethrown, so groups after the failing one are not
					// updated and the save sees the exception.
					throw;
				}

				// Recursion climbs through each group's own containing groups while it has a
				// parent, so the whole chain above the report is marked.
				if ( group.parentID > 0 )
					MakeGroupsReadonly( group.FindGroupsMemberBelongsTo() );
			}
		}

		public override void OnDeleteFromDB()
		{
            ((CyviVia.ManagementSuite.Database.Database)DBCache.db).ExecuteNonQueryP("delete from CustomGroupReport where Member_Idn = ?", -1, ID);

			// Membership rows in CustomGroupReport are removed before the base delete runs.
			base.OnDeleteFromDB();
		}

		public static EReport Find( int report_idn )
		{
			try
			{
				return (EReport)EReport.LoadFromDB (typeof( EReport),report_idn);
			}
			catch
			{
				// Any exception from loading yields null rather than propagating.
				return null;
			}
		}
	}
}
