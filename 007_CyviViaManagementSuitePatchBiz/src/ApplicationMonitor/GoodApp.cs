/*
 * Builds a record of a working application from Key=Value tokens after the App base constructor
 * reads them, taking Reason and passing Notes through App.Base64Decode.
 */
using System;

namespace CyviVia.ManagementSuite.PatchBiz.ApplicationMonitor
{
    public class GoodApp : App
    {
        public int reason;
        public string notes = String.Empty;

        public GoodApp(string[] tokens) : base(tokens) {
            foreach (String specifier in tokens)
            {
                String[] pair = specifier.Split(new char[] { '=' }, 2);
                String key = pair[0];
                String val = pair[1];

                if (key == "Reason")
                {
                    // A Reason that is not a number leaves reason at 0, and keys other than these
                    // two are ignored.
                    int.TryParse(val, out this.reason);
                }
                else if (key == "Notes")
                {
                    this.notes = App.Base64Decode(val);
                }
            }
        }
    }
}
