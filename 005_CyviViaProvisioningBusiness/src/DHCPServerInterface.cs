/*
 * Keeps PXE boot reservations for computers in the PXEConfig table and pushes a matching target
 * list to each PXE representative. addReservation and removeReservation keep one row per computer,
 * plus an optional config file named after the computer's first MAC address. DoPXEConfiguration
 * runs setDevicePXEOptions, which fills m_PXEServerList from InitializePXEServerList and
 * m_ReservationList from InitializePXETargetList. It then builds lease XML with
 * BuildLDPXEConfigXMLs, writes it with SaveTargetList and sends files with ConfigureLDPXE.
 * Initialize must be called first, because it creates the log that most instance methods write to;
 * int results use 0 for success, except in CallWebService and DoPXEConfigRemote.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using CyviVia.ManagementSuite.Data;
using CyviVia.Provisioning.Data;
using dhcp_server_types = CyviVia.ManagementSuite.Database.dhcp_server_types;
namespace CyviVia.Provisioning.Business
{
	public class DHCPServerInterface
	{
        public enum tftp_server_types { UNKNOWN, GENERIC };
		private tftp_server_types m_tftpServerType = tftp_server_types.UNKNOWN;

		public tftp_server_types tftpServerType
		{
			get{return m_tftpServerType;}
			set{m_tftpServerType = value;}
		}

		private string m_tftpAddress = string.Empty;

		public string tftpAddress
		{
			get{return m_tftpAddress;}
			set{m_tftpAddress = value;}
		}

		private IPAddress m_dhcp_range_start;

		public IPAddress dhcp_range_start
		{
			get{return m_dhcp_range_start;}
			set{m_dhcp_range_start = value;}
		}

		private IPAddress m_dhcp_range_end;

		public IPAddress dhcp_range_end
		{
			get{return m_dhcp_range_end;}
			set{m_dhcp_range_end = value;}
		}

		private string m_dhcpScope = string.Empty;
		public string dhcpScope
		{
			get{return m_dhcpScope;}
			set{m_dhcpScope = value;}
		}

        private string m_corename = string.Empty;
        public string corename
        {
            get{return m_corename;}
            set{m_corename = value;}
        }

        private string m_corecert = string.Empty;
        public string corecert
        {
            get{return m_corecert;}
            set{m_corecert = value;}
        }

		/// <summary>
		/// Filled by InitializePXETargetList with ReservationStruct items and read by
		/// BuildLDPXEConfigXMLs; it is public, so callers can also add reservations directly.
		/// </summary>
		public ArrayList m_ReservationList = new ArrayList();

		/// <summary>
		/// Set by Initialize; when true, setDevicePXEOptions still builds the XML but copies
		/// nothing to any PXE server.
		/// </summary>
		private bool m_IsTest;

		/// <summary>
		/// Holds a PXEServerStruct for each representative that InitializePXEServerList found a
		/// valid address for; setDevicePXEOptions loops over it.
		/// </summary>
		private ArrayList m_PXEServerList = new ArrayList();

		/// <summary>
		/// Created in Initialize, so Initialize must run before any instance method that logs, or
		/// the Log call is made on null.
		/// </summary>
		private PRollingLog m_log;

        private const string PXESystemPath = @"%SERVICE_HOST_PATH%\..\pxe\system";

		public DHCPServerInterface()
		{

		}

		/// <summary>
		/// Returns 0 whenever it returns; it only records the test flag and creates the log.
		/// </summary>
		public int Initialize(bool IsTest)
		{
			int rc = 0;

			m_IsTest = IsTest;
			m_log = new PRollingLog("DHCPServerInterface");

			return rc;
		}

		/// <summary>
		/// Fills {0} and {1} of the append line with the given core name and certificate. The text
		/// sets local as the default label and defines ldlinux as a second label.
		/// </summary>
		public string generatePxelinuxConfig(string corename, string corecert)
        {
            return String.Format
                (
                    " PXELinux config file\n" +
                    "timeout 300\n" +
                    "serial 0 38400n8\n" +
                    "default local\n" +
                    "\n" +
                    "label ldlinux\n" +
                    "\tkernel ldlinuz\n" +
                    "\tappend initrd=ldlinux.img ramdisk_size=16777216 root=/dev/ram0 boottype=managedboot bootlog=5 corename={0} corecert={1}\n" +
                    " \n",
                    corename,
                    corecert
                );
        }

        [DllImport("PXEConfigRemote.dll", EntryPoint="DoPXEConfig", CharSet=CharSet.Ansi)]
        static extern bool DoPXEConfig(string HostName);

		
		/// <summary>
		/// Delegates to CallWebService, so it returns 1 on success and 0 on any failure.
		/// </summary>
		public int DoPXEConfigRemote(string corename, NetworkCredential credential)
		{
			return CallWebService(corename, credential);
		}

	    const int MAX_CLEANUP_WAIT = 10000;
		/// <summary>
		/// Asks the core's secure provisioning web service, reached over HTTPS by host name, to
		/// start PXE configuration, with the given credentials sent up front. Unlike the other int
		/// results in this class, 1 means success here; 0 stands for any exception, and the
		/// exception's details are dropped.
		/// </summary>
		private int CallWebService(string corename, NetworkCredential credential)
		{
			CertificatePolicyAllowCBA8Certificates certificatePolicy = new CertificatePolicyAllowCBA8Certificates();
			// ServicePointManager is process-wide, so this validation callback stays in effect for
			// every later HTTPS request the process makes, not only for this call.
			System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CertificatePolicyAllowCBA8CertificatesEx.ValidateServerCertificate);
			try
			{
				ICredentials creds = credential;
				CyviVia.Provisioning.Business.Provisioning.Secure.ProvisioningSecure service = new CyviVia.Provisioning.Business.Provisioning.Secure.ProvisioningSecure();
				service.Credentials = creds;
				service.Url = String.Format("https://{0}/cyvivia/managementsuite/core/provisioning.secure/provisioningsecure.asmx", corename);
				service.PreAuthenticate = true;
				service.StartPXEConfiguration();
			}
			catch (Exception)
			{
				// something failed during configuration; handle it appropriately
				return 0;
			}
			return 1;
		}


		/// <summary>
		/// Handles only the LD_PXEPROXY type and passes on setDevicePXEOptions' code unchanged;
		/// exceptions are logged and rethrown to the caller.
		/// </summary>
		public int DoPXEConfiguration()
		{
			int rc = 0;

			try
			{
				rc = setDevicePXEOptions(dhcp_server_types.LD_PXEPROXY);
                m_log.Log(PRollingLog.logLevel.VERBOSE, "In DHCPServerInterface, setDevicePXEOptions() return: " + rc.ToString());
			}
			catch (Exception e)
			{
				m_log.Log(PRollingLog.logLevel.ERROR, "DoPXEConfiguration: Exception {0}: ", e.Message);
				throw(e);
			}

			return(rc);
		}


		/// <summary>
		/// For LD_PXEPROXY, loads the server list and then the reservations. For each server it
		/// builds the XML with that server's TFTPAddress, copies the config files, then saves and
		/// copies the target list with cleanup. rc starts at 1 and only the final copy-and-cleanup
		/// step replaces it, so it reflects the last server processed. It stays 1 when a list fails
		/// to load, no server exists, test mode is on or every SaveTargetList fails; ICS_DHCPD and
		/// MS_DHCP do nothing and return 0, and any other type returns 1.
		/// </summary>
		public int setDevicePXEOptions(dhcp_server_types DHCPServerType)
		{
			int rc = 1;

			switch(DHCPServerType)
			{
				case dhcp_server_types.LD_PXEPROXY:
                    // && short-circuits, so reservations are read only after
                    // InitializePXEServerList returns 0.
                    if (InitializePXEServerList() == 0 && InitializePXETargetList() == 0)
                    {
                        m_log.Log(PRollingLog.logLevel.VERBOSE, "In DHCPServerInterface, in setDevicePXEOptions(), m_PXEServerList #: " + m_PXEServerList.Count.ToString());
                        foreach (PXEServerStruct curPXEServer in m_PXEServerList)
                        {
                            PXEListStruct PXEListXmls;
                            BuildLDPXEConfigXMLs(curPXEServer.TFTPAddress, out PXEListXmls);
                            m_log.Log(PRollingLog.logLevel.DEBUGGING, "In DHCPServerInterface, in setDevicePXEOptions(), BuildLDPXEConfigXMLs() done");
                            string SourceTargetListFile = string.Empty;
                            string DestTargetListFile = string.Empty;
                            if (!m_IsTest)
                            {
                                // Config image, script, config files copy to PXE server
                                foreach (string curfile in PXEListXmls.alConfig)
                                {
                                    // Each file goes to the path GetConfigDestFile picks, without
                                    // cleanup, and its result is not kept in rc.
                                    ConfigureLDPXE(curPXEServer, curfile, curPXEServer.GetConfigDestFile(curfile), false);
                                }
                                // Write Target list xml (pxeconfig.xml) to disk and send to the PXE system folder
                                if (SaveTargetList(PXEListXmls.szTargetListXML, curPXEServer, out SourceTargetListFile, out DestTargetListFile) == 0)
                                {
                                    // The target list is sent last and is the only step that runs
                                    // cleanup, so cleanup runs only after every other file for
                                    // this server was sent.
                                    rc = ConfigureLDPXE(curPXEServer, SourceTargetListFile, DestTargetListFile, true);
                                }
                            }
                        }
                    }
					break;
				// No work is done for these two types; they report 0.
				case dhcp_server_types.ICS_DHCPD:
					rc = 0;
					break;
				case dhcp_server_types.MS_DHCP:
					rc = 0;
					break;
			}
			return rc;
		}
        /// <summary>
        /// Static cache shared by all instances; it stays null until the registry read or the
        /// setter gives it a value.
        /// </summary>
        private static string coreName;
        public static string CoreName
        {
            // try to get the core name assuming we are running on the core server
            get
            {
                // The registry is read again on every get while the cache is null or empty; errors
                // are swallowed, and the getter then returns null or an empty string.
                if (coreName == null || coreName.Length <= 0)
                {
                    try
                    {
                        using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\CyviVia\\ManagementSuite"))
                        {
                            if (key != null)
                            {
                                // Reads the CoreServer value under
                                // HKLM\SOFTWARE\CyviVia\ManagementSuite; whatever type it has is
                                // turned into a string with ToString.
                                object key2 = key.GetValue("CoreServer");
                                if (key2 != null)
                                {
                                    coreName = key2.ToString();
                                }
                                key.Close();
                            }
                        }
                    }
                    catch {}
                }

                return coreName;
            }

            set{coreName = value;}
        }

        /// <summary>
        /// The core name from TaskApi comes first, and CoreName is used only when that is empty;
        /// the result always ends with a directory separator so a file name can be appended.
        /// </summary>
        public static string GetTargetListFilePath()
        {
			string coreServerName;

			// See if we can find the real core or not
			TaskApi tmpApi = new TaskApi();
			// The out value may come back null or empty, which sends the lookup to the
			// registry-based CoreName.
			tmpApi.GetCoreServerName(out coreServerName);
			if(coreServerName == null || coreServerName.Length <= 0)
			{
				coreServerName = CoreName;
			}

			// Example: core name core01 gives \\core01\ldmain\Provisioning\TargetLists\ before
			// CoreSharePath is applied.
			return InstallInfo.CoreSharePath(String.Format
				(
				   @"\\{0}\ldmain\Provisioning\TargetLists\",
				   coreServerName
				));
        }
        
        // Save XML file containing the target list to disk
        public int SaveTargetList(string TargetListXML, PXEServerStruct PXEServer, out string SourceFile, out string DestFile)
		{
			// Returns 0 once the file is written and DestFile is set, and 1 on any exception, with
			// DestFile left empty. SourceFile is set before the try, so it holds a name even on
			// failure. DestFile is pxeconfig.xml inside the server's PXESystemDir.
			int rc = 1;
			DestFile = String.Empty;
            SourceFile = String.Format(@"{0}{1}-pxeconfig.xml", GetTargetListFilePath(), PXEServer.DHCPHost);
            try
			{
				DirectoryInfo di = new DirectoryInfo(GetTargetListFilePath());
				// Create leaves an existing directory as it is, so repeated saves do not fail
				// here.
				di.Create();

                // Write Target list xml (pxeconfig.xml) to disk 
				StreamWriter sr = new StreamWriter(SourceFile, false);
				// The writer was opened with append false, so earlier content in this file is
				// replaced; WriteLine adds a trailing newline.
				sr.WriteLine(TargetListXML);				
				sr.Close();

                // figure out the target file name
                DestFile = System.IO.Path.Combine(PXEServer.PXESystemDir, "pxeconfig.xml");
				rc = 0;
			}
			catch(Exception e)
			{
				m_log.Log(PRollingLog.logLevel.ERROR, "Business.DHCPServerInterface.SaveTargetList: Exception: " + e.Message);
			}
			return rc;
		}


        /// <summary>
        /// Copies SourcePath to DestPath on the server's DHCPAddress when the source exists, then,
        /// if asked, runs the server's PXECleanupPath there. The return code comes from the last
        /// step that ran, so with cleanup the copy result is overwritten. With no existing source
        /// and no cleanup, or after an exception, it stays 1.
        /// </summary>
        public int ConfigureLDPXE(PXEServerStruct PXEServer, string SourcePath, string DestPath, bool bRunPXECleanup)
		{
			int rc = 1;
			try
			{
 				// A missing source is not an error by itself: the copy is skipped and cleanup can
 				// still run.
 				if(File.Exists(SourcePath))
				{
					rc = CPPRaxferWrapper.PutFile(PXEServer.DHCPAddress.ToString(), "", SourcePath, DestPath);
					m_log.Log(PRollingLog.logLevel.VERBOSE, "Business.DHCPServerInterface.ConfigureLDPXE: PutFile rv: " + rc.ToString() + "  for " + SourcePath + " and " + DestPath);
				}
				if(bRunPXECleanup)
				{
					rc = CPPRaxferWrapper.RemoteExecute(PXEServer.DHCPAddress.ToString(), "", PXEServer.PXECleanupPath, "", false);
					m_log.Log(PRollingLog.logLevel.VERBOSE, "Business.DHCPServerInterface.ConfigureLDPXE: RemoteExeucte rv: " + rc.ToString() + "  for " + PXEServer.PXECleanupPath);
				}
			}
			catch(Exception e)
			{
				m_log.Log(PRollingLog.logLevel.ERROR, "Business.DHCPServerInterface.ConfigureLDPXE. NOT the core server: Exception: " + e.Message);
			}
			return rc;
		}

		/// <summary>
		/// Element names of the target list XML produced by BuildLDPXEConfigXMLs.
		/// </summary>
		public const string pxeconfig_tagstr = "PXECONFIG";
		public const string lease_tagstr = "Lease";
		public const string macaddr_tagstr = "macaddr";
		public const string zone_tagstr = "zone";
		public const string bootimage_tagstr = "bootimage";
		public const string tftphost_tagstr = "tftphost";
		public const string script_tagstr = "script";
		public const string config_tagstr = "config";

		/// <summary>
		/// Returns an element holding only the file-name part of path, so C:\images\a.img is
		/// written as a.img. A null or empty path returns null, so the caller can leave the element
		/// out.
		/// </summary>
		protected XmlElement CreatePathElement(XmlDocument xmldoc, string tagName, string path)
		{
			if(path != null && path.Length > 0)
			{
				return XmlHelper.CreateXmlElement(xmldoc, tagName, System.IO.Path.GetFileName(path));
			}
			return null;
		}
		
		/// <summary>
		/// Produces one Lease element per MAC address of each reservation, under a PXECONFIG root
		/// with an XML declaration. It returns that XML formatted, together with the full paths of
		/// the files to send. A reservation whose computer has no MAC address adds no Lease and
		/// none of its files. Example: a reservation with two MACs and a script gives two Leases
		/// that share bootimage, tftphost and script name, but the script path goes into Scripts
		/// once.
		/// </summary>
		public void BuildLDPXEConfigXMLs(string tftpAddress, out PXEListStruct TargetXML)
		{
			bool bTargetFileNamesFound = false;
			System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
			ArrayList Scripts = new ArrayList ();
			ArrayList Bootimgs = new ArrayList ();
			ArrayList Configs = new ArrayList ();
			XmlElement myElem = doc.CreateElement(pxeconfig_tagstr);
			doc.AppendChild(myElem);
			XmlDeclaration xmldecl = doc.CreateXmlDeclaration("1.0", "utf-8",null);
			doc.InsertBefore(xmldecl, doc.DocumentElement);	
			
			foreach(ReservationStruct curRes in m_ReservationList)
			{
				// Reset for each reservation, so its files are listed only when this computer
				// produced at least one Lease.
				bTargetFileNamesFound = false;
				ArrayList alMacAddrs = ComputerInfo.GetMACAddresses(curRes.iComputer_Idn); 
				foreach(string curMacAddr in alMacAddrs)
				{
					XmlElement myElem1 = doc.CreateElement(lease_tagstr);
					// MACs are written with colons here, e.g. 001122334455 becomes
					// 00:11:22:33:44:55.
					myElem1.AppendChild(XmlHelper.CreateXmlElement(doc, macaddr_tagstr, DHCPServerInterface.AddColonsToMACAddress(curMacAddr)));
					// zone is written empty in every Lease.
					myElem1.AppendChild(XmlHelper.CreateXmlElement(doc, zone_tagstr, String.Empty));
					myElem1.AppendChild(XmlHelper.CreateXmlElement(doc, bootimage_tagstr, curRes.szBootimg));
					myElem1.AppendChild(XmlHelper.CreateXmlElement(doc, tftphost_tagstr, tftpAddress));
					// We don't really want to send a script to the PXE server if it is not set.
					XmlElement xmlScript = CreatePathElement(doc, script_tagstr, curRes.szScript);
					if(xmlScript != null)
					{
						myElem1.AppendChild(xmlScript);
					}
					// We don't really want to send a config to the PXE server if it is not set.
					XmlElement xmlConfig = CreatePathElement(doc, config_tagstr, curRes.szConfig);
					if(xmlConfig != null)
					{
						myElem1.AppendChild(xmlConfig);
					}
					myElem.AppendChild(myElem1);
					bTargetFileNamesFound = true;
				}
				if(bTargetFileNamesFound)
				{
					// The boot image is listed even when empty, while script and config are listed
					// only when set; the same file appears more than once if several reservations
					// share it.
					Bootimgs.Add(curRes.szBootimg);
					if(curRes.szScript != null && curRes.szScript.Length > 0)
					{
						Scripts.Add(curRes.szScript);
					}
					if(curRes.szConfig != null && curRes.szConfig.Length > 0)
					{
						Configs.Add(curRes.szConfig);
					}
				}
			}
			TargetXML = new PXEListStruct(XmlHelper.FormatXMLForHumans(doc.OuterXml), Bootimgs, Scripts, Configs);
		}

		public int getLeaseList()
		{
			int rc = 0;
		
			return rc;
		}


        /// <summary>
        /// Reads the PXE holding queue and, only when it has entries, walks every available PXE
        /// representative in the database. For each one it works out the pxe\system folder and an
        /// address, and adds a PXEServerStruct when the address is valid. Servers without a valid
        /// address are logged and skipped. rc is never changed, so failures show only as a shorter
        /// m_PXEServerList or as an exception.
        /// </summary>
        public int InitializePXEServerList()
        {
            int rc = 0;
           
            ArrayList list = null;
            // The queue is only counted; with no entries, no server is added.
            list = PxeHoldingQueue.Get();

            CyviVia.ManagementSuite.Database.DbApi db = new CyviVia.ManagementSuite.Database.DbApi();

            m_log.Log(PRollingLog.logLevel.DEBUGGING, "Business.DHCPServerInterface.InitializePXEServerList:  list.Count: " + list.Count.ToString());

            CyviVia.ManagementSuite.Database.PxeHoldingQueueServer server = default(CyviVia.ManagementSuite.Database.PxeHoldingQueueServer);
            if(list.Count > 0)
            {
                // dhcpHost is shared across the loop and set once, from the first server that gets
                // a valid address; each later PXEServerStruct receives that same value.
                IPAddress dhcpAddr = new IPAddress(0);
                string dhcpHost = String.Empty;
                bool bAvail = db.FindFirstAvailablePxeRep(ref server);
                while(bAvail)
                {
                    string szPXESysDir = String.Empty;
                    string curServName = server.serverName;
                    if (PXEServerStruct.IsCoreServer(curServName))
                    {
                        RegistryKey theKey = Registry.LocalMachine;
                        const string sKey = @"SOFTWARE\INTEL\PXE\Mtftpd";
                        using (RegistryKey subkey = theKey.OpenSubKey(sKey))
                        {
                            if (subkey != null)
                            {
                                object oSPath = subkey.GetValue("BASE_DIR");
                                if (oSPath != null)
                                {
                                    szPXESysDir = oSPath.ToString();
                                    // Cuts BASE_DIR at its last backslash, e.g.
                                    // C:\PXE\system\images becomes C:\PXE\system.
                                    szPXESysDir = szPXESysDir.Substring(0, szPXESysDir.LastIndexOf("\\"));
                                }
                            }
                        }
                    }
                    else
                    {
                        // For other servers, drops the last part of the client path and appends
                        // pxe\system, e.g. D:\app\client becomes D:\app\pxe\system.
                        szPXESysDir = CyviVia.ManagementSuite.Database.ClientDirectoryMacros.GetClientPath(db.Database, server.objId);
                        szPXESysDir = Path.GetDirectoryName(szPXESysDir);
                        szPXESysDir = Path.Combine(szPXESysDir, @"pxe\system");
                    }

                    m_log.Log(PRollingLog.logLevel.DEBUGGING, "Business.DHCPServerInterface.getPXEServerList:  Destination pxe\\system path: " + szPXESysDir);


                    bool configureThisPxeServer = false;

                    try
                    {
                        // curServName is passed by ref and may be replaced, so the success log and
                        // the stored struct use the returned name, while the error logs use the
                        // database name.
                        if (NetworkUtils.FindValidAddresses(server.objId, ref curServName, out dhcpAddr, m_log))
                        {
                            // FindValidAddresses will "correct" the dhcpAddr field
                            configureThisPxeServer = true;
                            m_log.Log(PRollingLog.logLevel.VERBOSE, "Configuring PXE server named [{0}] at address [{1}]", curServName, dhcpAddr);
                        }
                        else
                        {
                            m_log.Log(PRollingLog.logLevel.ERROR, "Not configuring PXE server [{0}] because no valid addresses were found.", server.serverName);
                        }
                    }
                    catch( Exception ex)
                    {
                        m_log.Log(PRollingLog.logLevel.ERROR, "Unable to get a network address for PXE server {0}: {1}", server.serverName, ex.Message);
                    }

                    // the first one in the list will be the TFTPAddress...
                    if (configureThisPxeServer && dhcpHost == String.Empty)
                    {
                        dhcpHost = dhcpAddr.ToString();
                    }

                    if(configureThisPxeServer)
                    {
                        m_PXEServerList.Add(new PXEServerStruct(curServName, dhcpAddr, dhcpHost, szPXESysDir, dhcp_server_types.LD_PXEPROXY));
                    }
                    // The cursor moves on after every server, skipped ones included, until no
                    // representative is left.
                    bAvail = db.FindNextAvailablePxeRep(ref server);
                }
            }
			return rc;
		}

		/// <summary>
		/// Appends one ReservationStruct per computer that has a PXEConfig row, using that row's
		/// image and script and the path from GetConfigFilePath. A failure for one computer is
		/// logged and that computer is skipped; only a failure outside the loop, such as reading
		/// the id list, returns 1.
		/// </summary>
		public int InitializePXETargetList()
		{
			int rc = 0;

			try
			{
                m_log.Log(PRollingLog.logLevel.DEBUGGING, "Business.DHCPServerInterface.InitializePXETargetList: Begin");
                int[] computer_idns = PXEConfig.GetAllComputerIdnValues();

                // A null id list counts as no computers and returns 0.
                if (computer_idns != null)
                {
                    foreach (int computer_idn in computer_idns)
					{
						try
						{
							m_log.Log(PRollingLog.logLevel.DEBUGGING, "Business.DHCPServerInterface.InitializePXETargetList: Computer_Idn: " + computer_idn.ToString());
							// dig up image and script file name(s)
                            PXEConfig iTask = PXEConfig.Get( computer_idn );
                            if (iTask != null)
                            {
                                m_log.Log(PRollingLog.logLevel.DEBUGGING, "Business.DHCPServerInterface.InitializePXETargetList: Got PXEConfig");
                                // The path is derived from the first MAC whether or not a file
                                // exists there; without a MAC it points at DefaultConfig.
                                string configFileName = GetConfigFilePath(computer_idn);
                                m_ReservationList.Add(new ReservationStruct(iTask.ComputerIdn, iTask.ImageName, iTask.ScriptName, configFileName, iTask.ComputerName));
                            }
						}
						catch(Exception e)
						{
							m_log.Log(PRollingLog.logLevel.ERROR, "Business.DHCPServerInterface.InitializePXETargetList: Exception in for loop: " + e.Message);
						}
					}
				}
			}
			catch(Exception e)
			{
				rc = 1;
				m_log.Log(PRollingLog.logLevel.ERROR, "Business.DHCPServerInterface.InitializePXETargetList: Exception: " + e.Message);
			}
			return rc;
		}

        /// <summary>
        /// Passes null as the config text, so no config file is written.
        /// </summary>
        public int      addReservation(int Computer_Idn, int LdTaskIdn, String Bootimg, String Script)
        {
            return addReservation( Computer_Idn, LdTaskIdn, Bootimg, Script, null);
        }

        /// <summary>
        /// Replaces the computer's PXEConfig row inside one transaction and, when ConfigFileText is
        /// given, first writes it to the computer's config file. Returns 0 on success, and 1 when
        /// the insert reports false or anything throws. The file write is not part of the
        /// transaction, and CreateConfigFile logs its own errors, so a failed write does not change
        /// rc.
        /// </summary>
        public int addReservation(int Computer_Idn, int LdTaskIdn, String Bootimg, String Script, string ConfigFileText)
        {
            int rc = 0;

            try
            {
                OleDbHelper.BeginTransaction();

                string fileText = null;
                if(ConfigFileText != null && ConfigFileText.Length > 0)
                {
                    // write the setup_class contents to a file on disk
                    fileText = CreateConfigFile(Computer_Idn, ConfigFileText);
                }

                // Deleting first makes the insert act as a replace, so an existing reservation for
                // the computer is overwritten rather than added to.
                PXEConfig.DeleteRow( Computer_Idn );

				bool bInserted = PXEConfig.InsertRow(Computer_Idn, LdTaskIdn, Bootimg, Script);
				if(!bInserted)
				{
					m_log.Log(PRollingLog.logLevel.WARNING, "DHCPServerInterface.addReservation: failed to insert");
					rc = 1;
				}
            }
            catch(Exception e)
            {
                rc = 1;
                m_log.Log(PRollingLog.logLevel.ERROR, "DHCPServerInterface.addReservation: Exception: " + e.Message);
            }
            finally
            {
                // A failure rolls back the delete too, so the old reservation is kept.
                if(rc == 0)
                    OleDbHelper.CommitTransaction();
                else
                    OleDbHelper.RollbackTransaction();
            }

            return(rc);
        }

        /// <summary>
        /// Deletes the computer's config file and its PXEConfig row inside a transaction; returns 1
        /// if anything throws, otherwise 0.
        /// </summary>
        public int removeReservation(int Computer_Idn)
        {
            int rc = 0;

            try
            {
                OleDbHelper.BeginTransaction();

                // DeleteConfigFile swallows its own errors, and File.Delete does not throw for a
                // missing file, so the row delete still runs when no file exists.
                DeleteConfigFile(Computer_Idn);

                PXEConfig.DeleteRow( Computer_Idn );
            }
            catch(Exception e)
            {
                rc = 1;
                m_log.Log(PRollingLog.logLevel.ERROR, "Business.DHCPServerInterface.removeReservation: Exception: " + e.Message);
            }
            finally
            {
                OleDbHelper.CommitTransaction();
            }

            return rc;
        }

		/// <summary>
		/// Filled on first get from InstallInfo.ProvConfigPath; setting it to null or empty makes
		/// the next get fall back to that default again.
		/// </summary>
		private string m_baseConfigFilePath;

        public string ConfigFilePath
        {
            get
            {
                if (m_baseConfigFilePath == null || m_baseConfigFilePath.Length == 0)
                {
                    m_baseConfigFilePath = InstallInfo.ProvConfigPath;
                }
                return m_baseConfigFilePath;
            }
            set{m_baseConfigFilePath = value;}
        }

        // If no MAC address is known for the computer, returns the default
        public string GetConfigFilePath(int Computer_Idn)
        {
            // Example: MAC 001122334455 gives <ConfigFilePath>\01-00-11-22-33-44-55. Only the
            // first MAC listed is used, and a lookup error leaves the DefaultConfig path.
            string configFileName = System.IO.Path.Combine(ConfigFilePath, "DefaultConfig");
            try
            {
                ArrayList macAddrs = ComputerInfo.GetMACAddresses(Computer_Idn);
                if(macAddrs != null && macAddrs.Count > 0)
                {
                    configFileName = System.IO.Path.Combine(ConfigFilePath, AddDashesToMACAddress(macAddrs[0].ToString()));
                }
            }
            catch(Exception e)
            {
                m_log.Log(PRollingLog.logLevel.ERROR, "Business.DHCPServerInterface.GetConfigFilePath: Exception: " + e.Message);
            }
            return configFileName;
        }

        /// <summary>
        /// Writes the text to the path from GetConfigFilePath and returns that path, even when the
        /// write failed and was only logged.
        /// </summary>
        public string CreateConfigFile(int Computer_Idn, string ConfigFileText)
        {
            string configFileName = GetConfigFilePath(Computer_Idn);
            try
            {
                //Create overwrites any existing files
                StreamWriter sr = new StreamWriter(configFileName, false);
                sr.WriteLine(ConfigFileText);				
                sr.Close();
            }
            catch(Exception e)
            {
                m_log.Log(PRollingLog.logLevel.ERROR, "Business.DHCPServerInterface.CreateConfigFile: Exception: " + e.Message);
            }

            return configFileName;
        }

        /// <summary>
        /// Returns the path it tried to delete, whether or not the delete succeeded.
        /// </summary>
        public string DeleteConfigFile(int Computer_Idn)
        {
            string configFileName = GetConfigFilePath(Computer_Idn);
            try
            {
                File.Delete(configFileName);
            }
            catch(Exception e)
            {
                m_log.Log(PRollingLog.logLevel.ERROR, "Business.DHCPServerInterface.DeleteConfigFile: Exception: " + e.Message);
            }            

            return configFileName;
        }

        /// <summary>
        /// Length of a MAC written as 12 hex digits with no separators; the formatters below leave
        /// shorter strings unchanged.
        /// </summary>
        public const int MAC_ADDR_LEN = 12;
        /// <summary>
        /// Inserts delim at positions 10, 8, 6, 4 and 2, working right to left so each insert
        /// leaves the earlier positions unshifted. Example: 001122334455 with - gives
        /// 00-11-22-33-44-55. Characters past the twelfth stay attached to the last group. Fewer
        /// than 10 characters makes Insert throw, and both callers check for 12 first.
        /// </summary>
        public static string InsertDelimIntoMAC(string mac, string delim)
        {
            return mac.Insert(MAC_ADDR_LEN-2, delim).
                Insert(MAC_ADDR_LEN-4, delim).
                Insert(MAC_ADDR_LEN-6, delim).
                Insert(MAC_ADDR_LEN-8, delim).
                Insert(MAC_ADDR_LEN-10, delim);
        }

        public static string AddDashesToMACAddress(string MACAddress)
        {
            string newString = MACAddress;
            try
            {
                //http://technet2.microsoft.com/WindowsServer/en/library/a835a109-6aab-45f0-9155-a642ace905281033.mspx?mfr=true
                //Hardware type Ethernet 10Mb – Type 1(1-byte)
                //Hardware type 128Mb Node ID - Type 2(1-byte)
                if (MACAddress != null && MACAddress.Length >= MAC_ADDR_LEN)
                {
                    // Example: 001122334455 becomes 01-00-11-22-33-44-55; the 01- prefix is added
                    // only when the input is long enough.
                    newString = "01-" +  InsertDelimIntoMAC(MACAddress, "-");
                }
            }
            catch(Exception e)
            {
                // A static method cannot reach m_log, so it creates its own log for the error.
                PRollingLog log = new PRollingLog("DHCPServerInterface");
                log.Log(PRollingLog.logLevel.ERROR, "Business.DHCPServerInterface.AddDashesToMACAddress: Exception: " + e.Message);
            }

            return newString;
        }

		public static string AddColonsToMACAddress(string MACAddress)
		{
			string newString = MACAddress;
			try
			{
				if (MACAddress != null && MACAddress.Length >= MAC_ADDR_LEN)
				{
					// Example: 001122334455 becomes 00:11:22:33:44:55; null or shorter input is
					// returned unchanged.
					newString = InsertDelimIntoMAC(MACAddress, ":");
				}
			}
			catch(Exception e)
			{
				PRollingLog log = new PRollingLog("DHCPServerInterface");
				log.Log(PRollingLog.logLevel.ERROR, "Business.DHCPServerInterface.AddColonsToMACAddress: Exception: " + e.Message);
			}
			return newString;
		}

        /// <summary>
        /// Answers from PXEConfig data, not from m_ReservationList, so it needs no Initialize call.
        /// </summary>
        public static bool IsConfiguredToPxeBoot(int computerIdn)
        {
            // dig up image and script file name(s)
            return PXEConfig.IsConfiguredToPxeBoot(computerIdn);
        }

		/// <summary>
		/// debugMessage reads only the verbose flag; switching either flag on creates
		/// m_debugMessages.
		/// </summary>
		protected bool m_DEBUG = false;
		protected bool m_VerboseDEBUG = false;

        /// <summary>
        /// Stays null until a flag is set true or a list is assigned; while it is null, debug
        /// messages are dropped.
        /// </summary>
        public ArrayList m_debugMessages = null;

        public bool debugOn
        {
            set
            {
                m_DEBUG = value;
                // Turning the flag off keeps the list, and messages keep being stored until the
                // list is set to null.
                if ( m_DEBUG && m_debugMessages == null )
                {
                    m_debugMessages = new ArrayList();
                }
            }
            get{ return m_DEBUG;}
        }

        public bool verboseDebugOn
        {
            set{ m_VerboseDEBUG = value; 
                if(m_VerboseDEBUG && m_debugMessages == null )
                {
                    m_debugMessages = new ArrayList();
                }
            }
            get{ return m_VerboseDEBUG;}
        }

        public ArrayList debugMessagesArray
        {
            set{ m_debugMessages = value;}
            get{ return m_debugMessages;}
        }

        /// <summary>
        /// Empties the list but keeps it, so collecting continues.
        /// </summary>
        public void debugReset()
        {
            if ( m_debugMessages != null ) m_debugMessages.Clear();
        }
        public void debugMessageT(String message)
        {
            if ( m_debugMessages != null )
            {
                DateTime now = DateTime.Now;
                // Example entry: cba8Interface: Time:14:05:09.123456: text, with six
                // fractional-second digits.
                m_debugMessages.Add( "cba8Interface: Time:" + now.ToString("HH:mm:ss.ffffff") + ": " + message );
            }
        }

        /// <summary>
        /// In verbose mode the entry is timestamped through debugMessageT; otherwise it carries
        /// only the prefix. Neither path stores anything while the list is null.
        /// </summary>
        public void debugMessage(String message)
        {
            if ( verboseDebugOn )
            {
                debugMessageT( message );
            }
            else
            {
                if ( m_debugMessages != null )
                    m_debugMessages.Add( "cba8Interface: " + message);
            }
        }
	}
}
