/*
 * Loads prov_delivery.dll from the current assembly's folder on every call, creates its
 * Prov_Delivery.DeliveryMethodLocator by reflection, and returns that provider's delivery method
 * list for the requested type.
 */
namespace CyviVia.Provisioning.Business
{
	using System;
	using System.Collections;

	public class DeliveryMethodLookup
	{
		protected PRollingLog _log;
		public DeliveryMethodLookup()
		{
			_log = new PRollingLog("DeliveryMethodLookup");
		}
		public ArrayList GetDeliveryMethods(DeliveryMethodInfoTypes dmt)
		{
			string prov_filePath = System.IO.Path.Combine(InstallInfo.GetCurrentAssemblyPath(), "prov_delivery.dll");

			IDeliveryMethodLookup provider = (IDeliveryMethodLookup) System.Activator.CreateInstance( System.Reflection.Assembly.LoadFile(prov_filePath).GetType("Prov_Delivery.DeliveryMethodLocator") );

			// When the provider is null, the path is logged as an error and null is returned, so
			// callers must check for null.
			if( provider != null )
				return provider.GetDeliveryMethods(dmt);
			else
				_log.Log(PRollingLog.logLevel.ERROR, "Unable to load Prov_Delivery at path {0}", prov_filePath);

			return null;
		}
	}
}
