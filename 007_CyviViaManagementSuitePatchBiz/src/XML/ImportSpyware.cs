
/*
 * Thin facade over a CeapiAESpywareImporter built from the constructor's arguments: Go runs the
 * import, and Message and toc forward that importer's results.
 */
namespace CyviVia.ManagementSuite.PatchBiz.XML
{
	public class ImportSpyware
	{
		private SpywareImporter _importer;
		public ImportSpyware(Vulnerability.Statuses autoStatus, string url, string spywareDescription)
		{
			_importer = new CeapiAESpywareImporter(autoStatus, url, spywareDescription);
		}

		public bool Go()
		{
			return _importer.Go();
		}

		public string Message
		{
			get
			{
				return _importer.Message;
			}
		}

		public VulnerabilityTOC toc
		{
			get
			{
				return _importer.toc;
			}
		}
	}
}
