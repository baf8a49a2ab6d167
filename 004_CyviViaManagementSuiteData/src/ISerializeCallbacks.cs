/*
 * Declares internal hooks for work before export and after import.
 */
using System.Xml.Serialization;

namespace CyviVia.ManagementSuite.Data
{
	internal interface ISerializeCallbacks
	{
		void BeforeExport();
		void AfterImport();
	}
}
