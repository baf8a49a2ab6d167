/*
 * Pairs an IDN number with a Name; GetInstance builds a filled instance through the private
 * two-argument constructor.
 */
namespace CyviVia.Provisioning.Business
{
	public class DeliveryMethodInfo
	{
		public int IDN;
		public string Name;

		private  DeliveryMethodInfo(int idn, string name)
		{
			IDN			= idn;
			Name		= name;
		}
		public DeliveryMethodInfo()
		{
		}
		public static DeliveryMethodInfo  GetInstance(int idn, string name)
		{
			return new DeliveryMethodInfo(idn, name);
		}		 
	}	 
}
