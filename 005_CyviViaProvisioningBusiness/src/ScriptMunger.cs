/*
 * Turns a provisioning script into its final form using a munger picked from the target OS: Vista
 * or other Windows for Microsoft, RedHat, SuSE for Novell, ESX3 for VMware, and the pass-through
 * GenericMunger for any other vendor. The chosen munger parses the input script, then
 * AppendProvisioning writes outScript using the action, next-action and task numbers.
 */
namespace CyviVia.Provisioning.Business
{
    public class ScriptMunger
    {
        public static bool MungeScript(int actionIdn, int nextActionIdn,
            int ldTaskIdn, POSDef os, string inScript, out string outScript, ref PError err)
        {
            bool result = true;
            outScript = string.Empty;

            MungerBase munger = null;
	        if(os.Vendor == POSVendor.Microsoft)
	        {
		        if(os.IsVista())
		        {
			        munger = new VistaMunger();		
		        }
		        else
		        {
			        munger = new WindowsMunger();
		        }

	        }
	        else if(os.Vendor == POSVendor.RedHat)
	        {
		        munger = new RedHatMunger();
	        }
	        else if(os.Vendor == POSVendor.Novell)
	        {
		        munger = new SuSEMunger();
	        }
	        else if(os.Vendor == POSVendor.VMware)
	        {
		        munger = new ESX3Munger();
	        }
	        else
	        {
		        munger = new GenericMunger();
	        }
                    		
	        if(munger == null)
	        {
		        return false;
	        }

	        // Parse must run first, since AppendProvisioning works from the source it stored.
	        munger.Parse(inScript);
	        result = munger.AppendProvisioning(actionIdn, nextActionIdn, ldTaskIdn , ref outScript);
            if (result == false)
            {
                return false;
            }
	        return result;
        }
    }
}
