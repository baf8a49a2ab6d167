/*
 * Turns a License into a one-line status text for display.
 */
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.PatchBiz
{
    public class FeatureInfo
    {
        private License _license;

        public string Details
        {
            get
            {
                // IsAuthorized only changes the wording; any purchased license also shows its UTC
                // expiration date, formatted month/day/year.
                return _license.IsPurchased
                    ? string.Format("{0} (Exp: {1:M/d/yyyy})", _license.IsAuthorized ? "Valid license" : "Invalid license", _license.UtcExpirationDate)
                    : "Not purchased";
            }
        }

        public FeatureInfo(License license)
        {
            _license = license;
        }
    }
}
