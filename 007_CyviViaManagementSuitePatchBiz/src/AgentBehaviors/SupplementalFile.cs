/*
 * Holds the source and destination paths of an extra file, together with its MD5 and SHA1 hash
 * strings.
 */
#region using


#endregion using

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    public class SupplementalFile
    {

        #region fields/properties
        public string SourcePath;


        public string DestPath;


        public string MD5;

        public string SHA1;
        #endregion fields/properties

    }
}
