/*
 * Pairs a folder path with its list of right names and renders them as text in the form
 * path|right1,right2.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{

	public class TrustedFolder
	{
		
		public string Path;
		
		public List<string> Rights = new List<string>();
		
		public override string ToString()
		{
			System.Text.StringBuilder buff = new StringBuilder();
			buff.Append(this.Path);
			// Example: Rights {BypassAll} gives just the path, while {BypassAll, NetListen} keeps
			// the pipe; an empty list yields "path|" because only trailing commas are trimmed.
			if (this.Rights.Count == 1 && this.Rights[0] == RightString.BypassAll)
				return buff.ToString(); //BypassAll ==> no need to specify rights
			buff.Append("|");
			foreach (string right in this.Rights)
			{
				buff.Append(right);
				buff.Append(",");
			}
			return buff.ToString().TrimEnd(',');
		}
	}
}
