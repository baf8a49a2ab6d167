/*
 * Builds a record of a broken application from Key=Value tokens: the App base constructor reads
 * them first, then Reason, Crashed and Notes are picked out.
 */
using System;

namespace CyviVia.ManagementSuite.PatchBiz.ApplicationMonitor
{
    public class BrokenApp : App
    {
        public int reason;
        public int crashed;        
        public string notes = String.Empty;

        public BrokenApp(string[] tokens) : base(tokens) {
            foreach (String specifier in tokens)
            {
                // Splits on the first '=' only, so a value may itself contain '='; a token with no
                // '=' yields one element, and reading pair[1] throws.
                String[] pair = specifier.Split(new char[] { '=' }, 2);
                String key = pair[0];
                String val = pair[1];

                if (key == "Reason")
                {
                    int.TryParse(val, out this.reason);
                }
                else if (key == "Crashed")
                {
                    int.TryParse(val, out this.crashed);
                }
                else if (key == "Notes")
                {
                    this.notes = App.Base64Decode(val);
                }
            }
        }
    }
}
