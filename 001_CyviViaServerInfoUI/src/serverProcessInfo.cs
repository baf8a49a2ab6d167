/*
 * Holds one process's fields taken from a "process" XML element and copies them into a DataRow.
 * Set clears the fields, then uses the Linux layout when the element has exactly 6 child nodes and
 * the Windows layout otherwise. FillInDataRow writes only the columns the target table defines and
 * converts size text to numbers.
 */
using System;
using System.Xml;
using System.Data;

namespace CyviVia.ServerInfo.UI
{
	public class serverProcessInfo
	{
		protected string m_program = string.Empty;
		protected string m_owner = string.Empty;
		protected string m_pid = string.Empty;
		protected string m_cpuTime = string.Empty;
		protected string m_memUsage = string.Empty;
		protected string m_handles = string.Empty;
		protected string m_virtSize = string.Empty;
		protected string m_threads = string.Empty;
		protected bool m_IsWindowsProvider;

		public void clear()
		{
			m_program = string.Empty;
			m_owner = string.Empty;
			m_pid = string.Empty;
			m_cpuTime = string.Empty;
			m_memUsage = string.Empty;
			m_handles = string.Empty;
			m_virtSize =string.Empty;
			m_threads = string.Empty; 
		}

		/// <summary>
		/// Clearing first stops values from the previous process carrying over when one instance is
		/// reused for every node.
		/// </summary>
		public void Set(XmlNodeList ndel)
		{
			clear();
			if(ndel.Count == 6)
			{
				m_IsWindowsProvider = false;
				FillInLinuxColumns(ndel);
			}
			else
			{
				m_IsWindowsProvider = true;
				FillInWindowsColumns(ndel);
			}
		}

		/// <summary>
		/// Windows order is program, CPU time, memory, virtual size, handles, threads, pid. The
		/// null checks cover shorter lists, because XmlNodeList's indexer returns null past the
		/// end.
		/// </summary>
		public void FillInWindowsColumns(XmlNodeList ndel)
		{
			if (ndel[0] != null)
				m_program = ndel[0].InnerText;

			if (ndel[1] != null)
				m_cpuTime = ndel[1].InnerText;

			if (ndel[2] != null)
				m_memUsage = ndel[2].InnerText;
			
			if (ndel[3] != null)
				m_virtSize = ndel[3].InnerXml;

			if (ndel[4] != null)
				m_handles = ndel[4].InnerText;

			if (ndel[5] != null)
				m_threads = ndel[5].InnerText;

			if (ndel[6] != null)
				m_pid = ndel[6].InnerText;
		}

		/// <summary>
		/// Linux order is program, owner, CPU time, memory, virtual size, pid.
		/// </summary>
		public void FillInLinuxColumns(XmlNodeList ndel)
		{
			if (ndel[0] != null)
				m_program = ndel[0].InnerText;

			if (ndel[1] != null)
				m_owner = ndel[1].InnerText;

			if (ndel[2] != null)
				m_cpuTime = ndel[2].InnerXml;
			
			if (ndel[3] != null)
				m_memUsage = ndel[3].InnerText;

			if (ndel[4] != null)
				m_virtSize = ndel[4].InnerText;

			if (ndel[5] != null)
				m_pid = ndel[5].InnerText;
		}

		/// <summary>
		/// Empty numeric fields leave their cells as DBNull. Sizes drop a " KB" suffix and are
		/// divided by 1024: "20480 KB" becomes 20 in an Int32 column (integer division truncates),
		/// while "1536 KB" becomes 1.5 in a Decimal column. An Int32 memory column whose value
		/// contains "." is left unset.
		/// </summary>
		public void FillInDataRow(DataRow dr)
		{
			DataTable dtHdr = dr.Table;

			if (dtHdr.Columns.Contains("program"))
				dr["program"] = m_program;

			if (dtHdr.Columns.Contains("user"))
				dr["user"] = m_owner;

			if (dtHdr.Columns.Contains("pid") && m_pid != string.Empty)
				dr["pid"] = Convert.ToInt32(m_pid);

			if (dtHdr.Columns.Contains("cputime"))
				dr["cputime"] = m_cpuTime;

			if (dtHdr.Columns.Contains("memoryusage") && m_memUsage != string.Empty)
			{
				if (dtHdr.Columns["memoryusage"].DataType == typeof(Int32) && m_memUsage.IndexOf(".") == -1)
				{
					//conver from KB to MB
					dr["memoryusage"] = Convert.ToInt32(m_memUsage.Replace(" KB", "")) / 1024;
				}
				else if (dtHdr.Columns["memoryusage"].DataType == typeof(Decimal))
				{
					dr["memoryusage"] = Convert.ToDecimal(m_memUsage.Replace(" KB", "")) / 1024M;
				}

			}

			if (dtHdr.Columns.Contains("virtualsize") && m_virtSize != string.Empty)
				dr["virtualsize"] = Convert.ToInt32(m_virtSize.Replace(" KB", "")) / 1024;

			if (dtHdr.Columns.Contains("handles") && m_handles != string.Empty)
				dr["handles"] = Convert.ToInt32(m_handles);

			if (dtHdr.Columns.Contains("threads") && m_threads != string.Empty)
				dr["threads"] = Convert.ToInt32(m_threads);
		}
	}
}
