/*
 * Orders Patch objects by UniqueFilename, ignoring case, for sorts that take an IComparer.
 */
using System;
using System.Collections;

namespace CyviVia.ManagementSuite.PatchBiz
{	
	public class PatchSortClass : IComparer  
	{
		int IComparer.Compare( Object x, Object y )  
		{
			return( ( new CaseInsensitiveComparer() ).Compare( ((Patch)x).UniqueFilename, ((Patch)y).UniqueFilename) );
		}
	}
}
