/*
 * Describes one operating-system definition (family, vendor, major and minor version,
 * architecture, type, display name) and keeps two process-wide catalogs of them, each built from
 * the installed PLuggableOS entries the first time it is asked for. Both catalogs start with a
 * placeholder entry of id 0 whose fields are all the All values and whose name is a localized "not
 * applicable" text. The lookup and filter methods all go through GetAllOSDef, then filter or
 * de-duplicate its shared list. They report failure through a bool result and a PError passed by
 * ref. ExportXml turns a single definition into a fragment of child elements.
 */
using System;
using System.Collections;
using System.Xml;

using L10n = CyviVia.ManagementSuite.Localization.Localization;

using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
	public class POSDef
	{

		#region family

		/// <summary>
		/// Id that GetOS matches on; only the private constructor sets it, so instances made with
		/// the public constructor keep 0, the same id as the placeholder entry.
		/// </summary>
		private int			_osId;

		private POSVendor	_vendor;

		private int			_majorVersion;
		private int			_minorVersion;

		private POSArchitecture _architecture;

		private POSType		_type;

        private POSFamily _family = POSFamily.Windows;
        private string _name = String.Empty;

		#endregion

		#region private

		#region static declaration

		/// <summary>
		/// Cache filled once by GetPrimaryOSDef and then handed out as is; it is separate from the
		/// full catalog in list.
		/// </summary>
		static ArrayList PrimaryList;
		/// <summary>
		/// Full catalog cache filled once by GetAllOSDef; GetOS also assigns it, through the same
		/// call, when it is still null.
		/// </summary>
		static ArrayList list;
		#endregion
		#endregion

		public int OSID
		{
			get
			{
				return _osId;
			}
		}

		public POSFamily Family
		{
			get
			{
				return _family;
			}
		}

		public POSVendor Vendor
		{
			get
			{
				return _vendor;
			}
		}

		public int MajorVersion
		{
			get
			{
				return _majorVersion;
			}
		}

		public int MinorVersion
		{
			get
			{
				return _minorVersion;
			}
		}

		public POSArchitecture Architecture
		{
			get
			{
				return _architecture;
			}
		}

		public POSType Type
		{
			get
			{
				return _type;
			}
		}

		public string Name
		{
			get
			{
				return _name;
			}
		}

		/// <summary>
		/// Builds a definition with no OS id (OSID reads 0); the catalogs themselves use the
		/// private overload that also stores the id.
		/// </summary>
		public POSDef(POSFamily family, POSVendor vendor, int major, int minor,
					POSArchitecture architecture, POSType type,	string name)
		{
            _family = family;

            _vendor = vendor;

            _majorVersion = major;
            _minorVersion = minor;

            _architecture = architecture;
            _type = type;

            _name = name;
		}

        private POSDef(int id, POSFamily family, POSVendor vendor, int major, int minor,
                    POSArchitecture architecture, POSType type, string name)
        {
            _osId = id;

            _family = family;

            _vendor = vendor;

            _majorVersion = major;
            _minorVersion = minor;

            _architecture = architecture;
            _type = type;

            _name = name;
        }

		#region public methode

		/// <summary>
		/// Wraps the fragment overload around a fresh XmlDocument; on false, sXml is left null.
		/// </summary>
		public bool ExportXml(out string sXml)
		{
			sXml = null;
			XmlDocument _xmldoc = new XmlDocument();
			XmlDocumentFragment _xmldoc_fragment = this.ExportXml(_xmldoc);
			if( _xmldoc_fragment != null)
			{
				sXml = _xmldoc_fragment.OuterXml;
				return true;
			}
			else
				return false;
		}

		/// <summary>
		/// Emits name, type-id, family-id, vendor-id, major-ver, minor-ver and architecture in that
		/// order, with enum values written by their ToString names; any exception while building
		/// makes the whole result null rather than a partial fragment.
		/// </summary>
		protected internal XmlDocumentFragment ExportXml(XmlDocument xmldoc)
		{
			XmlDocumentFragment _xmldoc_fragment = null;
			try
			{
				_xmldoc_fragment = xmldoc.CreateDocumentFragment();

				_xmldoc_fragment.AppendChild(XmlHelper.CreateXmlElement(xmldoc, "name", Name));
				_xmldoc_fragment.AppendChild(XmlHelper.CreateXmlElement(xmldoc, "type-id", Type.ToString()));
				_xmldoc_fragment.AppendChild(XmlHelper.CreateXmlElement(xmldoc, "family-id", Family.ToString()));
				_xmldoc_fragment.AppendChild(XmlHelper.CreateXmlElement(xmldoc, "vendor-id", Vendor.ToString()));
				_xmldoc_fragment.AppendChild(XmlHelper.CreateXmlElement(xmldoc, "major-ver", MajorVersion.ToString()));
				_xmldoc_fragment.AppendChild(XmlHelper.CreateXmlElement(xmldoc, "minor-ver", MinorVersion.ToString()));
				_xmldoc_fragment.AppendChild(XmlHelper.CreateXmlElement(xmldoc, "architecture", this.Architecture.ToString()));
			}
			catch(Exception)
			{
				_xmldoc_fragment = null;
			}
			return _xmldoc_fragment;
		}

		/// <summary>
		/// A plain version test: major 6 or 10 gives true, 5 gives false, and catalog entries with
		/// major -1 give false.
		/// </summary>
		public bool IsVista()
		{
			return MajorVersion >= 6;
		}

		#endregion

		#region static function
		
		/// <summary>
		/// Drops every entry whose vendor is POSVendor.All, which includes the id 0 placeholder,
		/// and returns a new list, so the caller may change it freely.
		/// </summary>
		public static bool GetAllOSDefWithoutFamily(out ArrayList defList, ref PError err)
		{
    		ArrayList al = null;
			defList = null;
            if( !GetAllOSDef(out al, ref err) )
				return false;
			
			ArrayList newal = new ArrayList();
            foreach (POSDef posDef in al)
            {
				if(posDef._vendor != POSVendor.All)
					newal.Add(posDef);
            }
    
			defList = newal;
			return true;
		}
		
		/// <summary>
		/// Keeps the placeholder and then only installed OSes whose MajorVer is -1. Once built, the
		/// same ArrayList is returned on every call, so changes a caller makes to it are seen by
		/// all later callers, and OSes installed later in the process are not added.
		/// </summary>
		public static bool GetPrimaryOSDef(out ArrayList defList, ref PError err)
		{
			if(PrimaryList == null)
			{
			    PrimaryList = new ArrayList();
				if (PrimaryList == null)
				{
					defList = null;
					err = new PError("L10n.Provisioning.Error.MemoryAllocation", null, PBL.DEBUGLOC, err);
					return false;
				}

				PrimaryList.Add(new POSDef(0,
					POSFamily.All,POSVendor.All,0,0,	POSArchitecture.All, POSType.All, 
					L10n.GetString("Provisioning.OSName.NotApplicable")));

				PLuggableOS[] ops = PLuggableOSFactory.GetAllInstalled(out err);
				foreach (PLuggableOS os in ops)
				{
					// Entries with any real major version are left to the full catalog built by
					// GetAllOSDef.
					if (-1 == os.MajorVer)
					{
						PrimaryList.Add(new POSDef(os.OSID, os.Family, os.Vendor, os.MajorVer, os.MinorVer,
							os.Architecture,	os.Type, L10n.GetString(os.Name)));
					}
				}
			}
			defList = PrimaryList;
			
			return true;
		}

		/// <summary>
		/// Adds every installed OS after the placeholder, so index 0 is always the placeholder. err
		/// receives whatever PLuggableOSFactory hands back through its out parameter. Later calls
		/// return the same shared ArrayList without querying the factory again.
		/// </summary>
		public static bool GetAllOSDef(out ArrayList defList, ref PError err)
		{
			if(list == null)
			{
			    list = new ArrayList();
				if (list == null)
				{
					defList = null;
					err = new PError("L10n.Provisioning.Error.MemoryAllocation", null, PBL.DEBUGLOC, err);
					return false;
				}

				list.Add(new POSDef(0,
					POSFamily.All,POSVendor.All,0,0,
					POSArchitecture.All, POSType.All, 
					L10n.GetString("Provisioning.OSName.NotApplicable")));

				PLuggableOS[] ops = PLuggableOSFactory.GetAllInstalled(out err);
				foreach (PLuggableOS os in ops)
				{
					list.Add(new POSDef(os.OSID, os.Family, os.Vendor, os.MajorVer, os.MinorVer, 
						os.Architecture,	os.Type, L10n.GetString(os.Name)));
				}
			}
			defList = list;

			return true;
		}

        /// <summary>
        /// Bitwise filter: an entry passes when its Family shares at least one bit with the family
        /// mask and its Vendor shares at least one bit with the vendor mask. The result is a new
        /// list, and the order of the full catalog is kept.
        /// </summary>
        public static bool GetAllOSDef(POSFamily family, POSVendor vendor, out ArrayList defList, ref PError err)
        {
            ArrayList allDefList = null;
            defList = null;
            bool bOk = GetAllOSDef(out allDefList, ref err);
            if (bOk)
            {
                defList = new ArrayList();
                foreach (POSDef posdef in allDefList)
                {
                    if (((posdef.Family & family) > 0) && ((posdef.Vendor & vendor) > 0))
                    {
                        defList.Add(posdef);
                    }
                }
            }

            return bOk;
        }

		/// <summary>
		/// Collects each distinct Family value in catalog order; the placeholder's family is
		/// therefore the first item.
		/// </summary>
		public static bool GetAllFamily(out ArrayList familyList, ref PError err)
		{
			ArrayList osList = null;
			bool bOk = true;
			familyList = null;
			if (bOk)
			{
				bOk = GetAllOSDef(out osList, ref err);
			}
			if (bOk)
			{
				familyList = new ArrayList();
				foreach (POSDef posdef in osList)
				{
					if (!familyList.Contains(posdef.Family))
					{
						familyList.Add(posdef.Family);
					}
				}
			}

			return bOk;
		}

		/// <summary>
		/// Returns the first catalog entry with a matching id, so id 0 yields the placeholder. An
		/// unknown id yields false with an OSNotDefined PError built on top of the previous error.
		/// </summary>
		public static bool GetOS(int osId, out POSDef os, ref PError err)
		{
			os = null;
			bool bOk = true;

			if (bOk && list == null)
			{
				bOk = GetAllOSDef(out list, ref err);
			}

			if (bOk)
			{
				foreach(POSDef pp in list)
				{
					if (pp.OSID == osId)
					{
						os = pp;
						break;
					}
				}
			}

			if (bOk && os == null)
			{
				err = new PError("L10n.Provisioning.Error.OSNotDefined", null, PBL.DEBUGLOC, err);
				bOk = false;
			}

			return bOk;
		}

		/// <summary>
		/// Distinct vendors, in catalog order, of the entries whose family shares a bit with the
		/// given mask; the placeholder can contribute its vendor value too.
		/// </summary>
		public static bool GetVendor(POSFamily family, out ArrayList vendorList, ref PError err)
		{
			ArrayList osList = null;
			bool bOk = true;
			vendorList = null;

			if (bOk)
			{
				bOk = GetAllOSDef(out osList, ref err);
			}
			
			if (bOk)
			{
				vendorList = new ArrayList();
				foreach (POSDef posdef in osList)
				{
					if (((posdef.Family & family) > 0) && !vendorList.Contains(posdef.Vendor))
					{
						vendorList.Add(posdef.Vendor);
					}
				}
			}

			return bOk;
		} 
		#endregion

		public override string ToString()
		{
			return Name;
		}
	}
}
