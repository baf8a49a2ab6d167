using System;
using System.Collections.Generic;
using System.Text;

namespace CyviVia.Provisioning.Business
{
    // Server identifier types
    // NOTE: INTERNAL ONLY. do not put this one in the wizard list.
    // Used to determine if we've received a valid or invalid server identifier type.
    // When going through the list of server identifier types to find a match, we increment to LastValid,
    // then do a LastValidSIT comparison, and it doesn't match, it's not valid.
    //
    // IMPORTANT! This will get saved in the provrule parameter for create task for self register, therefore 
    // once you've established a value, you should never change it. Add more if necessary.
    // Loading multiple references to the engine APIs trigger these to co-exist so
    // null reference exceptions occur.   This type is in the business layer, so
    // unnecessary to duplicate a dll reference, because the provisioning dll's don't
    // have to change assemblies - and thus worry about backwards compatible 8.5 reboot
    // issues.
    public enum ServerIdentifierType
    {
        None = 0,
        MACAddress = 1,
        SerialNumber = 2,
        AMT_GUID = 3,
        /// <summary>
        /// Values 4 to 8 are unused. GetTypeFromShortName returns LastValidSIT as its "not found"
        /// result, and getInstance yields null for it and for None, so neither ever appears in the
        /// type list.
        /// </summary>
        LastValidSIT = 9, // this is the first invalid one
    };

    // does the actual construction of the correct object type
    public class ServerIdentifierFactory
    {
        // this holds the individual information about a server identifier type 
        // used when populating wizard UI lists
        public struct ServerIdentifierTypeInfo
        {
            public string shortName;      // like "mac" "amt"
            public string localizedName;  // "MAC Address", "System Serial Number" etc. Used in wizard UI
            public ServerIdentifierType sit; // the actual enum type
        };

        // returns a new instance of a particular ServerIdentifier type
        public static ServerIdentifier getInstance(ServerIdentifierType sit)
        {
            // Only MACAddress, SerialNumber and AMT_GUID produce an object. Callers that
            // dereference the result, like GetShortTypeName, need one of these.
            switch (sit)
            {
                case ServerIdentifierType.MACAddress:
                    return ServerIdentifierMac.getInstance();
                case ServerIdentifierType.SerialNumber:
                    return ServerIdentifierSerial.getInstance();
                case ServerIdentifierType.AMT_GUID:
                    return ServerIdentifierAmt.getInstance();
                default:
                    break;
            }
            return null;
        }

        // returns a new instance of a particular ServerIdentifier type
        public static ServerIdentifier getInstance(ServerIdentifierType sit, string sIdentifier)
        {
            switch (sit)
            {
                case ServerIdentifierType.MACAddress:
                    return ServerIdentifierMac.getInstance(sIdentifier);
                case ServerIdentifierType.SerialNumber:
                    return ServerIdentifierSerial.getInstance(sIdentifier);
                case ServerIdentifierType.AMT_GUID:
                    return ServerIdentifierAmt.getInstance(sIdentifier);
                default:
                    break;
            }
            return null;
        }

        // this is the more common way to create a new instance of a particular server identifier.
        // we have a short name like "mac" or "amt" passed in, and identifier like an actual mac address or guid value
        //
        public static ServerIdentifier getInstance(string sitShortName, string sIdentifier)
        {
            ServerIdentifierType sitLocal = GetTypeFromShortName(sitShortName);

            // None never appears in the type list, so LastValidSIT is the only failure value to
            // test for.
            if (sitLocal == ServerIdentifierType.LastValidSIT) // didn't find a corresponding type
                return null;
         
            return getInstance(sitLocal, sIdentifier); // forward to internal implementation         
        }

        public static List<ServerIdentifierTypeInfo> GetServerIdentifierTypes()
        {
            List<ServerIdentifierTypeInfo> infoList = new List<ServerIdentifierTypeInfo>();
            // Enum.GetValues returns values in numeric order, so the list comes out as MAC,
            // serial, AMT. None and LastValidSIT are dropped by the null check below.
            ServerIdentifierType[] enumVals = (ServerIdentifierType[]) Enum.GetValues(typeof(ServerIdentifierType));

            // loop through each valid enum value, use the instance object to get real instance information.
            foreach (ServerIdentifierType sit in enumVals)
            {
                ServerIdentifier si = getInstance(sit);
                if (si != null)
                {
                    ServerIdentifierTypeInfo sitInfo = new ServerIdentifierTypeInfo();
                    sitInfo.shortName = si.ShortTypeName;
                    sitInfo.localizedName = si.LocalizedTypeName;
                    sitInfo.sit = sit;
                    infoList.Add(sitInfo);
                }                
            }

            return infoList;
        }

        /// <summary>
        /// Precondition: sit has a concrete class. Otherwise getInstance returns null and the
        /// property access throws.
        /// </summary>
        public static string GetShortTypeName(ServerIdentifierType sit)
        {
            ServerIdentifier si = ServerIdentifierFactory.getInstance(sit);
            return si.ShortTypeName;
        }

        public static string GetLocalizedTypeName(ServerIdentifierType sit)
        {
            ServerIdentifier si = ServerIdentifierFactory.getInstance(sit);
            return si.LocalizedTypeName;
        }

        public static ServerIdentifierType GetTypeFromShortName(string shortName)
        {
            // Rebuilds the whole type list on every lookup.
            List<ServerIdentifierTypeInfo> infoList = GetServerIdentifierTypes();
            foreach(ServerIdentifierTypeInfo sitInfo in infoList) 
            {
                // Exact, case-sensitive match: "MAC" or "Mac" gives LastValidSIT.
                if (sitInfo.shortName == shortName)
                    return sitInfo.sit;
            }
            return ServerIdentifierType.LastValidSIT;
        }
    }

    // baseclass for a server identifier object.
    // server identifier types are attributes (we call them like a logical condition) that
    // a managed device that's been booted using the bootable media we create can check for:
    //   * which box do you want us to overlay the OS image on?
    //   * which box do you want to create the Auto-Approved provsioning node for self register?
    //
    // server identifier types will have a type, and a corresponding server identifier.  That's all you really need to know.
    //
    // This used to just be an enum - ServerIdentifierType, which was fine but not extensible.   We'd like the 
    // variety of types we can use to easily be extended where we can use different business logic in the future - like
    // Active Directory group name with a different validation method.
    //
    public class ServerIdentifier
    {
        public ServerIdentifierType sit; // default is LastValidSIT - "SIT" stands for Server Identifer Type.
        /// <summary>
        /// Stays null unless passed to a constructor. Serial's Validate calls Contains on it, so
        /// set it first.
        /// </summary>
        public string sIdentifier;       // default is empty string

        // ************** construction, copy **********************
        protected ServerIdentifier()
        {
            // Marks a bare base instance with the invalid-type value rather than None.
            sit = ServerIdentifierType.LastValidSIT;
        }

        protected ServerIdentifier(ServerIdentifierType sit)
        {
            this.sit = sit;
        }

        protected ServerIdentifier(ServerIdentifierType sitIn, string sIdIn)
        {
            sit = sitIn;
            sIdentifier = sIdIn;
        }

        // Default (no type or id specified) getInstance - default 'abstract' instance.  
        public static ServerIdentifier getInstance()
        {
            return new ServerIdentifier();
        }

        // added for when we're actually trying to fill in an applicable identifier for an instance (e.g. MAC address).
        // Say an item like "00:01:02:03:04:05"
        public static ServerIdentifier getInstance(ServerIdentifierType sitIn, string sIdIn)
        {
            return new ServerIdentifier(sitIn, sIdIn);
        }

        // ***************** public methods **************
        // returns true or false if this server identifier validates - some validate, some
        // don't - if it does something useful like sequence number, the sequence number will be true
        // and it will never fail. 
        // validation depends on what the identifier is.  i.e. mac val has a separate function than guid or serial
        // id functions - implement accordingly in the abstract instance's child.
        public virtual bool Validate(out string err)
        {
            err = string.Empty;
            return true;
        }

        public virtual string ShortTypeName
        {
            get
            {
                return string.Empty; ;
            }
        }

        public virtual string LocalizedTypeName
        {
            get
            {
                return string.Empty; ;
            }
        }
    }

    // knows it's a mac address, not a serial number or an AMT GUID.
    public class ServerIdentifierMac : ServerIdentifier
    {
        /// <summary>
        /// Private constructors force creation through getInstance.
        /// </summary>
        private ServerIdentifierMac() : base(ServerIdentifierType.MACAddress)
        {
        }

        private ServerIdentifierMac(string identifier) : base(ServerIdentifierType.MACAddress, identifier)
        {            
        }
        public static ServerIdentifierMac getInstance()
        {
            return new ServerIdentifierMac();
        }

        public static ServerIdentifierMac getInstance(string identifier)
        {
            return new ServerIdentifierMac(identifier);
        }

        public override bool Validate(out string err)
        {
            err = string.Empty;
            if (PluggableActionValidation.IsValidMACAddress(this.sIdentifier) == false)
            {
                err = L10n.GetString("ServerIdentifier.Mac.InvalidFormat");
                return false;
            }
            return true;
        }

        public override string ShortTypeName
        {
            get
            {
                // Short names are what GetTypeFromShortName matches against. Changing one breaks
                // lookup of identifiers stored under the old name.
                return "mac";
            }
        }

        public override string LocalizedTypeName
        {
            get
            {
                return L10n.GetString("ServerIdentifier.Mac.LocalizedName");
            }
        }

    } // end class ServerIdentifierMac

    // knows it's a serial number.  When you get a particular ServerIdentifierSerial object, you need to put in a 
    // value in to the "this.identifier" property.
    public class ServerIdentifierSerial : ServerIdentifier
    {
        private ServerIdentifierSerial()
            : base(ServerIdentifierType.SerialNumber)
        {
        }

        private ServerIdentifierSerial(string identifier)
            : base(ServerIdentifierType.SerialNumber, identifier)
        {
        }
        public static ServerIdentifierSerial getInstance()
        {
            return new ServerIdentifierSerial();
        }

        public static ServerIdentifierSerial getInstance(string identifier)
        {
            return new ServerIdentifierSerial(identifier);
        }

        public override bool Validate(out string err)
        {
            err = string.Empty;
            // Only the space character is rejected. Tabs and an empty string pass.
            if (this.sIdentifier.Contains(" "))
            {
                err = L10n.GetString("ServerIdentifier.Serial.NoSpaces");
                return false;
            }
            return true;
        }

        public override string ShortTypeName
        {
            get
            {
                return "ser";
            }
        }

        public override string LocalizedTypeName
        {
            get
            {
                return L10n.GetString("ServerIdentifier.Serial.LocalizedName");
            }
        }
    } // end class ServerIdentifierSerial

    // knows it's an AMT GUID
    public class ServerIdentifierAmt : ServerIdentifier
    {

        private ServerIdentifierAmt()
            : base(ServerIdentifierType.AMT_GUID)
        {
        }

        private ServerIdentifierAmt(string identifier)
            : base(ServerIdentifierType.AMT_GUID, identifier)
        {
        }

        public static ServerIdentifierAmt getInstance()
        {
            return new ServerIdentifierAmt();
        }

        public static ServerIdentifierAmt getInstance(string identifier)
        {
            return new ServerIdentifierAmt(identifier);
        }

        public override bool Validate(out string err)
        {
            err = string.Empty;
            // Braces are refused even when IsValidGuid accepts them, so AMT GUIDs must be given in
            // bare form.
            if ((PluggableActionValidation.IsValidGuid(this.sIdentifier) == false) || (this.sIdentifier.Contains("{")))
            {
                err = L10n.GetString("ServerIdentifier.Amt.InvalidFormat");
                return false;
            }
            return true;
        }

        public override string ShortTypeName
        {
            get
            {
                return "amt"; ;
            }
        }

        public override string LocalizedTypeName
        {
            get
            {
                return L10n.GetString("ServerIdentifier.Amt.LocalizedName"); ;
            }
        }
    } // end class ServerIdentifierAmt
 
} // end namespace
