/*
 * Holds a named product bundle with its version range and file size, and can copy itself into a
 * new instance.
 */
namespace CyviVia.ManagementSuite.PatchBiz
{
    /// <summary>
    /// Summary description for PatchProductBundle.
    /// </summary>
    public class PatchProductBundle
    {
        public int PatchProduct_Idn;
        public string _name;
        public string _minVersion;
        public string _maxVersion;
        public int _fileSize;

        public PatchProductBundle()
        {
        }

        /// <summary>
        /// PatchProduct_Idn is not set by this constructor and stays at its default of 0.
        /// </summary>
        public PatchProductBundle(string name, string minVersion, string maxVersion, int fileSize)
        {
            _name = name;
            _minVersion = minVersion;
            _maxVersion = maxVersion;
            _fileSize = fileSize;
        }

        /// <summary>
        /// Returns a new bundle with name, versions and size copied; PatchProduct_Idn is left at 0,
        /// and callers must cast the object result back.
        /// </summary>
        public object Clone()
        {
            PatchProductBundle ppb = new PatchProductBundle();
            ppb._name = _name;
            ppb._minVersion = _minVersion;
            ppb._maxVersion = _maxVersion;
            ppb._fileSize = _fileSize;

            return ppb;
        }
    }
}
