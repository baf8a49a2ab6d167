using System;
using System.Globalization;

namespace CyviVia.ManagementSuite.Database
{
    public partial class Bnf
    {
        /// <summary>A number as its column's display mask shows it (a .NET numeric format); the value as it is when it isn't a number or there is no mask.</summary>
        public static string ApplyMask(string value, string mask)
        {
            decimal d;
            if (string.IsNullOrEmpty(mask) || !decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                return value;
            return d.ToString(mask, CultureInfo.CurrentCulture);
        }
    }
}
