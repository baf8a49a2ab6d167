/*
 * Holds one shared proxy that forwards reads and writes of the driver-file root path, root URL and
 * driver-list update date to a storage object fixed when the proxy is built.
 */
namespace CyviVia.Provisioning.Business.HII
{
    public class HiiRelocProxy
    {
        private readonly IHiiLocStorage storage = null;
        #region singleton implementation
        /// <summary>
        /// Built once during type initialization with a new HiiLocationConfig; Instance() and
        /// InstanceProp both return this same object.
        /// </summary>
        private static readonly HiiRelocProxy proxy = new HiiRelocProxy(new HiiLocationConfig ());

        public static HiiRelocProxy Instance()
        {
            return HiiRelocProxy.proxy;
        }
        public static HiiRelocProxy InstanceProp
        {
            get { return HiiRelocProxy.proxy; }
        }
        #endregion singleton
        #region ctor
        /// <summary>
        /// Leaves storage null; the singleton field uses only the constructor that takes a storage
        /// object.
        /// </summary>
        private HiiRelocProxy()
        { }
        private HiiRelocProxy(IHiiLocStorage stor)
        {
            storage = stor;
        }
        #endregion ctor
        public string GetHIIDriverFilesRootPath()
        {
            return storage.GetHIIDriverFilesRootPath();
        }
        public string GetHIIDriverFilesRootUrl()
        {
            return storage.GetHIIDriverFilesRootUrl();
        }
        public string GetDriverListUpdateDate()
        {
            return storage.GetDriverListUpdateDate();
        }

        /// <summary>
        /// Setters pass values straight to storage without checks here.
        /// </summary>
        public void SetHIIDriverFilesRootPath(string path)
        {
            storage.SetHIIDriverFilesRootPath(path);
        }
        public void SetHIIDriverFilesRootUrl(string url)
        {
            storage.SetHIIDriverFilesRootUrl(url);
        }
        public void SetDriverListUpdateDate(string date)
        {
            storage.SetDriverListUpdateDate(date);
        }
    }
}
