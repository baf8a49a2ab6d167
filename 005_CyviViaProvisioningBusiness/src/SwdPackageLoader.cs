/*
 * Lists software distribution packages by late binding to a business assembly loaded from the
 * install directory. The constructor loads that assembly and caches the
 * PackageSummaries.GetAvailableSummaries method along with the Name and Id properties of
 * PackageSummary. LoadSWDPackages then invokes the method and copies each returned summary's name
 * and id into a PackageInfo.
 */
using System;
using System.Reflection;
using System.Collections;

namespace CyviVia.Provisioning.Business
{
	public class PackageInfo
	{
		public string strName;
		public int iPackageId;
	}

	public class SwdPackageLoader
	{
		
		System.Reflection.Assembly aBusiness;
		System.Type tpPackageTypes;
		System.Reflection.MethodInfo miGetPackageTypes;
		System.Type tpPackage;
		System.Reflection.PropertyInfo piPackageName;
		System.Reflection.PropertyInfo piPackageId;

		public SwdPackageLoader()
		{
			string strPath;
			// The path is built by plain concatenation, so InstallPath must end with a directory
			// separator.
			strPath = GetLdmainPath () + "CyviVia.ManagementSuite.SoftwareDistribution.Business.dll";
			aBusiness = Assembly.LoadFrom (strPath);
			tpPackageTypes = aBusiness.GetType ("CyviVia.ManagementSuite.SoftwareDistribution.Business.PackageSummaries");
			tpPackage = aBusiness.GetType ("CyviVia.ManagementSuite.SoftwareDistribution.Business.PackageSummary");

			miGetPackageTypes = tpPackageTypes.GetMethod ("GetAvailableSummaries");
			piPackageName = tpPackage.GetProperty ("Name");
			piPackageId = tpPackage.GetProperty ("Id");

		}

		private string GetLdmainPath() {
			return InstallInfo.InstallPath;
		}

		public PackageInfo[] LoadSWDPackages(int templateOwnerId, bool bAdministrator)
		{

			ArrayList arrPackageInfo = new ArrayList ();
			{
				object[] rgoParams = new object[]{ templateOwnerId,  bAdministrator};
				// Invoked with a null target, so GetAvailableSummaries must be static; the
				// arguments go in the order owner id, then administrator flag.
				object GetPackageTypes = miGetPackageTypes.Invoke (null, rgoParams);
				Type t = GetPackageTypes.GetType ();
				// A non-array result yields an empty PackageInfo array rather than an error.
				if (t.IsArray == true) {
					Array atypes = (Array)GetPackageTypes;
					for (int iIndex = 0; iIndex < atypes.Length; ++iIndex) {
						object oElement = atypes.GetValue (iIndex);
						PackageInfo PackageInfo = new PackageInfo ();
						PackageInfo.strName = (string)piPackageName.GetValue (oElement, null);
						PackageInfo.iPackageId = (int)piPackageId.GetValue (oElement, null);
						arrPackageInfo.Add (PackageInfo);
					}
				}
			}
			PackageInfo[] Packages = (PackageInfo[]) arrPackageInfo.ToArray(Type.GetType("CyviVia.Provisioning.Business.PackageInfo") );
			return Packages;
		}
	}
}
