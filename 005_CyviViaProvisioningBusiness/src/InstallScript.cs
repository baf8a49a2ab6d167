/*
 * C# Class to parse installation scripts
 * - KickStart
 * - AutoYast
 * - UnAttended.txt
 * - Syprep.ini
 * 
 */

using System;
using System.Xml;
using System.IO;
using System.Collections;
using System.Text.RegularExpressions;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// Holds one OS installation script (kickstart, AutoYaST, unattend.txt or sysprep) as raw text,
	/// together with network and install-source settings. The make...Assumptions methods read
	/// settings out of the text, and the create...BoilerPlate methods write them back into a copy
	/// of it. The settings default to %ld...% placeholder tokens, so generated output carries those
	/// tokens unless the caller sets real values.
	/// </summary>
	public class InstallScript
	{
	    private int m_errcode                   = 0;
        
		public int errno
		{
			get {return m_errcode;}
		}

	    /// <summary>
	    /// Holds the message from the last failed XML load in the AutoYaST methods; nothing here
	    /// clears it.
	    /// </summary>
	    private string m_errmsg                 = string.Empty;
		
		public string errormessage
		{
			get {return m_errmsg;}
		}

        public enum script_types   { UNKNOWN, KICKSTART, AUTOYAST, UNATTEND, SYSPREP };
        public enum address_protocols {DHCP, STATIC};
        public enum install_protocols { UNKNOWN, CDROM, SMB, NFS, HTTP, FTP, TFTP };

        private script_types        m_scriptType      = script_types.UNKNOWN; 
        private string              m_name            = "" ;
        private string              m_data            = "" ;
        private int                 m_targetos        = 0;
        
        // dynamic data replacements
        private string              m_hostname        = "%ldHostname%" ;
        private string              m_hostdomain      = "%ldDNSDomain%";
        private address_protocols   m_AddressProtocol = address_protocols.DHCP;
        private string              m_IPAddress       = "%ldIPAddress%" ;
        private string              m_NetMask         = "%ldNetmask%" ;
        private string              m_Gateway         = "%ldGateway%";
        /// <summary>
        /// Two placeholder name servers by default; the nameservers property joins them with
        /// commas.
        /// </summary>
        private string []           m_NameServers     = new string [] {"%ldNameserver1%","%ldNameserver2%"};
        private string              m_InstallServer   = "%ldInstallServer%";
        private install_protocols   m_InstallProtocol = install_protocols.HTTP;
        private string              m_InstallPath     = "%ldInstallDir%";

        // assumptions about the targeted installation net adapter
        private string              m_targetNetAdapter = "eth0";

        public InstallScript()
        {
            m_name       = "" ;
        }

		public script_types scriptType
        {
            get { return m_scriptType;  }
            set { m_scriptType = value; }
        }
		public string name
        {
            get  { return m_name;  }
            set  { m_name = value; }
        }

        public string data()
        {
            return m_data;
        }
        /// <summary>
        /// Assigning data runs detection, but makeDataAssumptions does nothing unless scriptType is
        /// still UNKNOWN. Setting scriptType first therefore skips detection and leaves the network
        /// settings as they were.
        /// </summary>
        public void data(string val)
        {
            m_data = val;
            this.makeDataAssumptions();
        }

        public int targetOs
        {
            get  { return m_targetos;  }
            set  { m_targetos = value; }
        }

        public string hostname
        {
            get  { return m_hostname;  }
            set  { m_hostname = value;  }
        }

        public string domain
        {
            get  { return m_hostdomain;  }
            set  { m_hostdomain = value; }
        }

        public address_protocols IPAddressType
        {
            get  { return m_AddressProtocol;  }
            set  { m_AddressProtocol = value; }
        }

        public string ipdaddr
        {
            get  { return m_IPAddress;  }
            set  { m_IPAddress = value; }
        }

        public string netmask
        {
            get  { return m_NetMask;  }
            set  { m_NetMask = value; }
        }

        public string gateway
        {
            get  { return m_Gateway;  }
            set  { m_Gateway = value; }
        }

        public string nameservers
        {
            get  
            { 
                // Example: two entries a and b give "a,b"; an empty array gives "".
                string ret = string.Empty; 
                for( int i = 0; i < m_NameServers.Length; i ++ )
                {
                    if ( ret.Length > 0) ret += ",";
                    ret += m_NameServers[i];
                }
                return ret;
            }
            // Splits on ',' without trimming, so "a, b" stores " b" with its leading space.
            set  { m_NameServers = value.Split(',');  }
        }

        public string installserver
        {
            get  { return m_InstallServer;  }
            set  { m_InstallServer = value; }
        }

        public install_protocols installMethod
        {
            get  { return m_InstallProtocol;  }
            set  { m_InstallProtocol = value;  }
        }

        public string installpath
        {
            get  { return m_InstallPath;  }
            set  { m_InstallPath = value; }
        }

        public string FileSuffix
        {
            get 
            {
                // getFileType maps ".yst", not ".xml", to AUTOYAST, so an AutoYAST script saved
                // with this suffix and read back through readScript gets the type UNKNOWN.
                string sfx = string.Empty;
                switch( scriptType )
                {
                    case script_types.AUTOYAST:
                        sfx = ".xml";
                        break;
                    case script_types.KICKSTART:
                        sfx = ".ks";
                        break;
                    case script_types.SYSPREP:
                        sfx = ".ini";
                        break;
                    case script_types.UNATTEND:
                        sfx = ".txt";
                        break;
                    default:
                        sfx = ".dat";
                        break;
                }
                return sfx;
            }
        }
        public void makeDataAssumptions()
        {
            // The checks run in a fixed order. A line starting "[Unattended]" is tested first:
            // with a KeepPageFile line it is SYSPREP, otherwise unattend. Then comes a line
            // starting "install" for kickstart, then the AutoYaST DOCTYPE. Text matching none of
            // these stays UNKNOWN. Multiline makes ^ match at the start of every line, and all
            // matches are case-sensitive.
            if( scriptType == script_types.UNKNOWN )
            {
                // parse the data with regular expressions to determine the script type

                // 
                // Now, we'll parse some common axiomatic options for all the script files.
                //
                Match matchResult;

                Regex ks_head_pattern           =  new Regex("^install",RegexOptions.Multiline);
                Regex yst_head_pattern          =  new Regex("<!DOCTYPE profile SYSTEM",RegexOptions.Multiline);
                Regex ini_pageFile_pattern      =  new Regex(@"^\s*KeepPageFile\s*.*",RegexOptions.Multiline);
                Regex unattend_head_pattern     =  new Regex(@"^\[Unattended\].*",RegexOptions.Multiline);

                // Test For a sysprep script, we test only on the 'KeepPageFile' setting.
                // the [Unattend] test is only to capture the other types of files
                matchResult = unattend_head_pattern.Match(m_data);
                if( matchResult.Success )
                {
                    matchResult = ini_pageFile_pattern.Match(m_data);
                    if( matchResult.Success )
                    {
                        
                        // Sysprep detection sets only the type; no network settings are read from
                        // the text.
                        scriptType = script_types.SYSPREP;
                        return;
                    }
                    else
                    {
                        this.makeUnattendedAssumptions();
                        return;
                    }
                }
                
                matchResult = ks_head_pattern.Match(m_data);
                if( matchResult.Success )
                {
                    this.makeKickstartAssumptions();
                    return;
                }

                matchResult = yst_head_pattern.Match(m_data);
                if( matchResult.Success )
                {
                    this.makeAutoYastAssumptions();
                    return;
                }

            }
        }

        /// <summary>
        /// The address protocol is STATIC when some line starting "network" contains "--bootproto"
        /// followed by "static" (spaces and '=' allowed between), and DHCP otherwise. The install
        /// method is taken from the first match in this order: url with http, url with ftp, nfs. If
        /// none matches, it is HTTP.
        /// </summary>
        public void makeKickstartAssumptions()
        {
            //
            // First we'll say that this is a kickstart script...
            //
            scriptType = script_types.KICKSTART;
            
            //
            // Now, we'll parse some common axiomatic options for all the ks files.
            //
            Match matchResult;

            Regex ks_static_ip_pattern      =  new Regex(@"^network.*--bootproto\s*[=]*\s*static\s*.*$",RegexOptions.Multiline|RegexOptions.IgnorePatternWhitespace);
            matchResult = ks_static_ip_pattern.Match(m_data);
            if( matchResult.Success )
            {
                m_AddressProtocol = address_protocols.STATIC;
            }
            else
            {
                m_AddressProtocol = address_protocols.DHCP;
            }

            ks_static_ip_pattern      =  new Regex(@"^url\s*.*--url\s+http.*$\s*.*",RegexOptions.Multiline|RegexOptions.IgnorePatternWhitespace);
            matchResult = ks_static_ip_pattern.Match(m_data);
            if( matchResult.Success )
            {
                installMethod = install_protocols.HTTP;
                
                return;
            }

            ks_static_ip_pattern      =  new Regex(@"^url\s*.*--url\s+ftp.*$\s*.*",RegexOptions.Multiline|RegexOptions.IgnorePatternWhitespace);
            matchResult = ks_static_ip_pattern.Match(m_data);
            if( matchResult.Success )
            {
                installMethod = install_protocols.FTP;
                return;
            }

            ks_static_ip_pattern      =  new Regex(@"^nfs\s*.*--server*.*",RegexOptions.Multiline|RegexOptions.IgnorePatternWhitespace);
            matchResult = ks_static_ip_pattern.Match(m_data);
            if( matchResult.Success )
            {
                installMethod = install_protocols.NFS;
                return;
            }

            // A script with none of the recognised source lines, such as a cdrom install, falls
            // back to HTTP.
            installMethod = install_protocols.HTTP;
	    }

        public void makeAutoYastAssumptions()
        {
            //
            // First we'll say that this is an autoyast script...
            //
            scriptType  = script_types.AUTOYAST;
            //
            // Now, we'll parse the data.
            //
            System.Xml.XmlDocument xdoc = new System.Xml.XmlDocument();
            // A null resolver stops the expected DOCTYPE from having its external DTD fetched
            // while loading.
            xdoc.XmlResolver   = null;
            try
            {
                // A load failure only records the message. The document then has no root, so apart
                // from scriptType nothing changes.
                xdoc.LoadXml(m_data);
            }
            catch( System.Xml.XmlException e )
            {
                m_errmsg = e.Message;
            }
            catch( System.NullReferenceException e )
            {
                m_errmsg = e.Message;
            }
            catch( System.Exception e )
            {
                m_errmsg = e.Message;
            }

            System.Xml.XmlElement root = xdoc.DocumentElement;
            // For each interfaces block, the first bootproto element decides: exactly "dhcp" means
            // DHCP and any other text means STATIC. A later block overwrites the result of an
            // earlier one. If no bootproto is found, the previous value stays.
            if( root != null && root.HasChildNodes )
            {
                System.Xml.XmlNodeList netsections = root.GetElementsByTagName("networking");
                for(int i = 0;  i < netsections.Count; i ++ )
                {
                    System.Xml.XmlNodeList ifsections = ((XmlElement)netsections[i]).GetElementsByTagName( "interfaces" );
                    for(int j = 0; j < ifsections.Count; j ++ )
                    {
                        System.Xml.XmlNodeList ifData = ((XmlElement)ifsections[j]).GetElementsByTagName( "bootproto" );
                        if( ifData.Count > 0 )
                        {
                            if( ifData[0].InnerText == "dhcp" )
                            {
                                m_AddressProtocol = address_protocols.DHCP;
                            }
                            else
                            {
                                m_AddressProtocol = address_protocols.STATIC;
                            }
                        }
                    }
                }
            }
	    }
        
        public void makeUnattendedAssumptions()
        {
            //
            // First we'll say that this is an unattended script...
            //
            scriptType        = script_types.UNATTEND;
            // Before parsing, these are reset to SMB and DHCP, so earlier values do not carry
            // over.
            installMethod     = install_protocols.SMB;
            m_AddressProtocol = address_protocols.DHCP; // assume DHCP;
            
            //
            // Now, we'll parse the data.
            //
            
            // bootproto options ...
            IniData inifile = new IniData(m_data);

            // Follows a chain of lookups. MS_TCPIP in [NetProtocols] names a parameters section,
            // whose AdapterSections value lists adapter sections. Example: MS_TCPIP=params.TCPIP,
            // then AdapterSections=params.TCPIP.Adapter1, then DHCP=No in that adapter section
            // gives STATIC, and the target adapter becomes params.TCPIP.Adapter1. Values keep any
            // quotes and spaces they have in the file, so quoted names are looked up with their
            // quotes.
            string netProto = inifile.getSectionValue("NetProtocols","MS_TCPIP");
            
            if( netProto != null )
            {
                string adapterSections = inifile.getSectionValue(netProto,"AdapterSections");
                if( adapterSections != null )
                {
                    // Split always returns at least one element, so the first adapter is always
                    // taken once AdapterSections exists.
                    string [] adapters = adapterSections.Split(',');
                    if( adapters.Length > 0 )
                    {
                        // get only the first adpater, now..
                        m_targetNetAdapter = adapters[0];
                        string dhcp = inifile.getSectionValue(m_targetNetAdapter,"DHCP");
                        if( dhcp != null && dhcp.ToLower() == "no")
                        {
                            m_AddressProtocol = address_protocols.STATIC;
                        }
                    }
                }
            }
	    }

        /// <summary>
        /// Expects an ArrayList of ArrayList pairs, with the section name at [0] and a Hashtable of
        /// values at [1]. Entries with fewer than two items are skipped. Returns the first matching
        /// Hashtable, or null if none matches.
        /// </summary>
        public static Hashtable getIniKeyValues( ArrayList list, string keyname ) {
	        
            Hashtable inivar = null;
	        int i;
	        for( i=0;i<list.Count;i++) {
		        ArrayList kvpair = (ArrayList) list[i];
		        if( kvpair.Count >= 2) {
			        if( kvpair[0].ToString() == keyname ) {
				        inivar = (Hashtable) kvpair[1];
				        break;
			        }
		        }
	        }
	        return inivar;
        }

        /// <summary>
        /// Returns an empty string, not null, when the section or the key is missing.
        /// </summary>
        public static string getIniKeyValue( ArrayList list, string section, string name ) {
            string ret = string.Empty;
            Hashtable sect = getIniKeyValues( list, section );
	        if( sect != null && sect.Contains(name) )
            {
		        ret = sect[name].ToString();
	        }
	        return ret;
        }
	    public static InstallScript.script_types getFileType(string filename)
	    {
		    string ext      = Path.GetExtension(filename);
		    script_types type = script_types.UNKNOWN;
		    // The extension is matched case-sensitively, so ".KS" gives UNKNOWN, as does ".xml".
		    switch(ext)
		    {
		        case ".ks":
		           type = script_types.KICKSTART;
		        break;
		      case ".yst":
		           type = script_types.AUTOYAST;
		        break;
		      case ".ini":
		           type = script_types.SYSPREP;
		        break;
		      case ".txt":
		           type = script_types.UNATTEND;
		        break;
		   }
		   return type;
	    }


    /// <summary>
    /// Returns 1 when it read some content, and 0 when the file is missing or empty.
    /// Reading sets the type from the extension, so the data is not re-detected.
    /// </summary>
    public int readScript( string filename )
    {
        int ret = 0; // fail
        if(! File.Exists(filename) )
        {
            Console.WriteLine("{0} could not be found.",filename);  
            return ret;
        }
        // The type comes from the extension, and m_data is assigned directly, so
        // makeDataAssumptions does not run. Network and install settings keep their previous
        // values.
        m_scriptType = getFileType(filename);
        using( FileStream file       = new FileStream(filename, FileMode.Open) )
        using( StreamReader reader   = new System.IO.StreamReader(file) )
        {
            m_data                = reader.ReadToEnd();
        }
        if( m_data.Length > 0 )
            ret = 1;
        return ret;
    }

    public int writeScript( string filename )
    {
        int ret = 0; // fail

        // Writes the raw m_data, not the boilerplate output, and creates or overwrites the file.
        // The method returns 0 on every path; I/O failures surface as exceptions.
        using( StreamWriter wr = new StreamWriter( filename ) )
        {
            wr.Write( m_data );
            wr.Close();
        }
        return ret;
    }


    public string createBoilerPlate()
    {
       string retVal = "";

       // SYSPREP shares the unattend generator, and UNKNOWN returns the text unchanged. None of
       // the generators modifies m_data.
       switch( this.scriptType )
       {
           case script_types.KICKSTART:
               retVal = this.createKickstartBoilerPlate();
               break;
            case script_types.AUTOYAST:
               retVal = this.createAutoYastBoilerPlate();
               break;
            case script_types.UNATTEND:
               retVal = this.createUnattendedBoilerPlate();
               break;
            case script_types.SYSPREP:
               retVal = this.createUnattendedBoilerPlate();
               break;
            case script_types.UNKNOWN:
            default:
               retVal = m_data;
               break;
       }
       return retVal;
    }
    /// <summary>
    /// create a kickstart script, replacing certain variables that are
    /// common to all linux/unix based installations.
    /// </summary>
    /// <returns></returns>
    public string createKickstartBoilerPlate()
    {
        // All edits are made to this copy, and m_data is left unchanged.
        string tempData = m_data;
        string          netopts = "";
        switch( m_AddressProtocol )
        {
            case address_protocols.DHCP:
                netopts = "network --bootproto=dhcp";
                break;
            case address_protocols.STATIC:
                netopts = "network --bootproto static --ip " + ipdaddr.ToString() 
                                + " --netmask " + netmask.ToString() 
                                + " --gateway " + gateway.ToString() 
                                + " --nameserver " + nameservers;
                break;
        }
        // The default hostname is a placeholder and so is non-empty. An empty hostname drops both
        // --hostname and the domain.
        if( hostname.Length > 0 )
        {
            netopts += " --hostname " + hostname;
            if( domain.Length > 0 )
            {
                netopts += "." + domain;
            }
        }

        Regex ks_network_pattern      =  new Regex(@"^(network\s+.*)$",RegexOptions.Multiline);
        Match matchResult       = ks_network_pattern.Match(tempData);
        if( matchResult.Success )
        {
            // Replace rewrites every line that starts with "network" plus whitespace, so several
            // network lines all become this single line. Without a match, the line is appended at
            // the end.
            tempData = ks_network_pattern.Replace(tempData,netopts);
        }
        else
        {
            tempData += "\n" + netopts;
        }

        // install server parameters...
        string ssopts = "";
        switch( installMethod )
        {
            case install_protocols.NFS:
                // This NFS line writes the literal placeholder tokens, not the installserver and
                // installpath values.
                ssopts = "nfs --server %ldInstallServer% --dir %ldInstallDir%";
                ks_network_pattern      =  new Regex(@"^(nfs\s+.*)$",RegexOptions.Multiline);
                matchResult       = ks_network_pattern.Match(tempData);
                if( matchResult.Success )
                {
                    tempData = ks_network_pattern.Replace(tempData,ssopts);
                }
                else
                {
                    tempData += "\n" + ssopts;
                }
                break;
            case install_protocols.FTP:
                ssopts = "url --url ftp://" + installserver + installpath;
                ks_network_pattern      =  new Regex(@"^(url\s+.*)$",RegexOptions.Multiline);
                matchResult       = ks_network_pattern.Match(tempData);
                if( matchResult.Success )
                {
                    tempData = ks_network_pattern.Replace(tempData,ssopts);
                }
                else
                {
                    tempData += "\n" + ssopts;
                }
                break;
            
            case install_protocols.HTTP:
            default:
                ssopts = "url --url http://" + installserver + installpath;
                ks_network_pattern      =  new Regex(@"^(url\s+.*)$",RegexOptions.Multiline);
                matchResult       = ks_network_pattern.Match(tempData);
                // This fallback chain first replaces existing url lines, then cdrom lines, then
                // inserts the url line before %packages, and as a last resort puts it at the start
                // of the text.
                if( matchResult.Success )
                {
                    tempData = ks_network_pattern.Replace(tempData,ssopts);
                }
                else
                {
                    ks_network_pattern      =  new Regex(@"^cdrom.*$",RegexOptions.IgnoreCase|RegexOptions.Multiline);
                    matchResult       = ks_network_pattern.Match(tempData);
                    if( matchResult.Success )
                    {
                        tempData = ks_network_pattern.Replace(tempData,ssopts);
                    }
                    else
                    {
                        ks_network_pattern      =  new Regex(@"^%packages",RegexOptions.IgnoreCase|RegexOptions.Multiline);
                        matchResult             =  ks_network_pattern.Match(tempData);
                        if( matchResult.Success )
                        {
                            // Replacing the %packages marker with the url line plus the marker
                            // puts the url line directly above the package section.
                            tempData = ks_network_pattern.Replace(tempData,ssopts + "\n%packages");
                        }
                        else
                        {
                            tempData = ssopts + tempData;
                        }
                    }
                }
                break;
        }
        return tempData;
    }

    /// <summary>
    /// Replace the appropriate variablels with either sensible variables, or static definitions
    /// for an autoyast installation
    /// </summary>
    /// <returns></returns>
    public string createAutoYastBoilerPlate()
    {
        // Returns the text unchanged when the root is missing or empty, and an empty string with
        // m_errmsg set when loading fails.
        string tempData = m_data;
        // 
        // Now, we'll parse the data...
        //
        System.Xml.XmlDocument xdoc = new System.Xml.XmlDocument();
        xdoc.XmlResolver   = null;
        // Keeping whitespace lets OuterXml reproduce the original layout, apart from the edited
        // elements.
        xdoc.PreserveWhitespace = true;
        try
        {
            xdoc.LoadXml(m_data);
        }
        catch( System.Xml.XmlException e )
        {
            m_errmsg = e.Message;
            return string.Empty;
        }
        catch( System.NullReferenceException e )
        {
            m_errmsg = e.Message;
            return string.Empty;
        }
        catch( System.Exception e )
        {
            m_errmsg = e.Message;
            return string.Empty;
        }

        System.Xml.XmlElement root = xdoc.DocumentElement;
        if( root != null && root.HasChildNodes )
        {
            System.Xml.XmlNodeList netsections = root.GetElementsByTagName("networking");
            
            for(int i = 0;  i < netsections.Count; i ++ )
            {
                System.Xml.XmlNodeList dnssections  = ((XmlElement)netsections[i]).GetElementsByTagName( "dns" );
                
                for(int j = 0;  j < dnssections.Count; j ++ )
                {
                    System.Xml.XmlNodeList dnsData;

                    dnsData = ((XmlElement)dnssections[j]).GetElementsByTagName( "hostname" );
                    // Only the first hostname element in each dns block is set; the break stops
                    // after one.
                    foreach( XmlElement element in dnsData )
                    {
                        element.InnerText = this.hostname;
                        break;
                    }

                    dnsData = ((XmlElement)dnssections[j]).GetElementsByTagName( "domain" );
                    foreach( XmlElement element in dnsData )
                    {
                        element.InnerText = this.domain;
                        break;
                    }

                    dnsData = ((XmlElement)dnssections[j]).GetElementsByTagName( "nameservers" );
                    
                    if( dnsData.Count > 0)
                    {
                        {
                            // The first nameservers element is rebuilt with one <nameserver> per
                            // non-empty server, with each value inserted as raw markup. Example:
                            // servers a and b give two nameserver lines indented with three tabs.
                            string namesvs = "\n";
                            for( int k = 0; k < m_NameServers.Length; k ++)
                            {
                                if( m_NameServers[k].Length > 0 )
                                {
                                    namesvs += "\t\t\t<nameserver>" + m_NameServers[k] + "</nameserver>\n";
                                }
                            }
                            ((XmlElement)(dnsData[0])).InnerXml = namesvs;
                        }
                    }
                }

                System.Xml.XmlNodeList ifsections     = ((XmlElement)netsections[i]).GetElementsByTagName( "interfaces" );
                for(int j = 0; j < ifsections.Count; j ++ )
                {
                    System.Xml.XmlNodeList ifData;

                    ifData = ((XmlElement)ifsections[j]).GetElementsByTagName( "interface" );
                    // Interface edits apply only to STATIC. For an interface whose first bootproto
                    // is "static", an existing first ipaddr is overwritten, and its netmask and
                    // gateway are left as they are. Without an ipaddr, the ipaddr and any missing
                    // netmask or gateway are appended, and the loop then stops for that interfaces
                    // block.
                    if( this.IPAddressType == address_protocols.STATIC )
                    {
                        for( int k = 0; k < ifData.Count; k ++ )
                        {
                            System.Xml.XmlNodeList bootproto    = ((XmlElement)ifData[k]).GetElementsByTagName("bootproto");
                            System.Xml.XmlNodeList ipaddr       = ((XmlElement)ifData[k]).GetElementsByTagName("ipaddr");
                            System.Xml.XmlNodeList netmask      = ((XmlElement)ifData[k]).GetElementsByTagName("netmask");
                            System.Xml.XmlNodeList gateway      = ((XmlElement)ifData[k]).GetElementsByTagName("gateway");
                            if( bootproto.Count > 0 && ((XmlElement)bootproto[0]).InnerText == "static" )
                            {
                                if( ipaddr.Count > 0 )
                                {
                                    ((XmlElement)ipaddr[0]).InnerText = this.ipdaddr;
                                }
                                else
                                {
                                    string elements = "<ipaddr>" + this.ipdaddr + "</ipaddr>";
                                    if( netmask.Count == 0 ) elements += "<netmask>" + this.netmask + "</netmask>";
                                    if( gateway.Count == 0 ) elements += "<gateway>" + this.gateway + "</gateway>";
                                    ((XmlElement)ifData[k]).InnerXml += elements;
                                    break;
                                }
                            }
                        }
                    }
                }
                System.Xml.XmlNodeList routingSections= ((XmlElement)netsections[i]).GetElementsByTagName( "routing" );
                for(int j = 0; j < routingSections.Count; j ++ )
                {
                    System.Xml.XmlNodeList routes;
                    routes  = ((XmlElement)routingSections[j]).GetElementsByTagName( "routes" );
                    
                    for( int k = 0; k < routes.Count; k ++ )
                    {
                        if( this.IPAddressType == address_protocols.STATIC )
                        {
                            System.Xml.XmlNodeList destination  = ((XmlElement)routes[k]).GetElementsByTagName("destination");
                            System.Xml.XmlNodeList netmask      = ((XmlElement)routes[k]).GetElementsByTagName("netmask");
                            System.Xml.XmlNodeList gateway      = ((XmlElement)routes[k]).GetElementsByTagName("gateway");
                            // Route edits apply only to STATIC. If the first destination in a
                            // routes element is "default", that route gets netmask "-" and the
                            // configured gateway, each overwritten or appended. Otherwise a
                            // complete default route is appended to the routes element.
                            if( destination.Count > 0 && ((XmlElement)destination[0]).InnerText == "default" )
                            {
                                if( netmask.Count > 0 )
                                {
                                    ((XmlElement)netmask[0]).InnerText = "-";
                                }
                                else
                                {
                                    ((XmlElement)destination[0].ParentNode).InnerXml += "<netmask>-</netmask>";
                                }
                                if( gateway.Count > 0 )
                                {
                                    ((XmlElement)gateway[0]).InnerText = this.gateway;
                                }
                                else
                                {
                                    ((XmlElement)destination[0].ParentNode).InnerXml += "<gateway>" + this.gateway + "</gateway>";
                                }
                            }
                            else
                            {
                                // add a new thingee...
                                string elements = "<route><destination>default</destination><device>-</device><gateway>" + this.gateway + "</gateway><netmask>-</netmask></route>";
                                ((XmlElement)routes[k]).InnerXml += elements;
                            }
                        }
                    }
                }
            } // end for each network section...

            // Serialises the whole edited document, including any XML declaration.
            tempData = xdoc.OuterXml;
        } // end if has Children...
        return tempData;
    }

    /// <summary>
    /// Replace the appropriate variablels with either sensible variables, or static definitions
    /// for an unattend.txt installation file.
    /// </summary>
    /// <returns></returns>
    public string createUnattendedBoilerPlate()
    {
        // The header line sits outside every section, so parsing this output again drops it rather
        // than repeating it.
        string retVal = "# CyviVia unattend.txt boilerplate\r\n";
        // parse the whole data input...
        IniData data = this.replaceUnattendedMacros();
        retVal += data.ToString();
        return retVal;
    }

    public IniData replaceUnattendedMacros()
    {
        // The script text is reparsed, so m_data is left unchanged. Lines before the first section
        // are lost, and ';' comment lines come back out as bare keys.
        IniData   inifile = new IniData ( m_data );

        // Each setSectionValue call creates its section at the end if it is missing and replaces
        // the first existing key.
        inifile.setSectionValue("UserData","ComputerName",this.m_hostname);

        if( this.m_AddressProtocol == address_protocols.DHCP )
        {
             // The adapter section is the one found by makeUnattendedAssumptions, or "eth0" if
             // that method never set one.
             inifile.setSectionValue(this.m_targetNetAdapter,"DHCP","yes");
        }
        else
        {
           inifile.setSectionValue(this.m_targetNetAdapter,"DHCP","no");          
           inifile.setSectionValue(this.m_targetNetAdapter,"IPAddress",this.m_IPAddress);
           inifile.setSectionValue(this.m_targetNetAdapter,"DefaultGateway",this.m_Gateway);
           inifile.setSectionValue(this.m_targetNetAdapter,"SubnetMask",this.m_NetMask);
           inifile.setSectionValue(this.m_targetNetAdapter,"DNSDomain",this.domain);

           // Only the first two name servers are written. With a single server,
           // DNSServerSearchOrder is not set at all.
           if( m_NameServers.Length > 1 )
           {
               string nservers = string.Format("{0},{1}",m_NameServers[0],m_NameServers[1]);
               inifile.setSectionValue(this.m_targetNetAdapter,"DNSServerSearchOrder",nservers);
           }
        
        }

        return inifile;
    }

    public int replaceVars( Hashtable vardata )
    {
	    int ret = 0;

	    // The outer loop runs once per entry and each pass enumerates every entry, so each pair is
	    // applied Count times and the return value is Count squared: 3 entries give 9, and an
	    // empty table gives 0.
	    for( int i = 0; i < vardata.Count; i ++ )
        {
            IDictionaryEnumerator  enu = vardata.GetEnumerator();
            
            while( enu.MoveNext() )
            {
                Console.WriteLine("Replacing: \t{0}:\t{1}",enu.Key.ToString(),enu.Value.ToString() );
                // Keys are regular expression patterns and values are replacement strings, so
                // characters such as '.' in a key or '$' in a value have regex meaning.
                string tmp      = Regex.Replace(m_data, enu.Key.ToString(),enu.Value.ToString());
                m_data             = tmp;
                ret++;
            }
        }

    return ret;
    }
}
}
