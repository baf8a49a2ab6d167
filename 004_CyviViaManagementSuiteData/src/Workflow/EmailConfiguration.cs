using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Data.Utils;

namespace CyviVia.ManagementSuite.Data.Workflow
{
    /// <summary>
    /// Mail settings for workflow notifications, stored as XML under the "EmailConfiguration" patch
    /// setting. Only the encrypted password is serialized.
    /// </summary>
    [Serializable]
    public class EmailConfiguration
    {
        public string Sender;
        public string SMTPServer;
        public ushort SMTPServerPort = 25;
        public string Username;
        public string PasswordEnc;       // Do not use this. This is a Legacy variable.
        public bool useSSL;
        public List<string> Recipients = new List<string>();

        /// <summary>
        /// Kept out of the XML. SerializeToString fills PasswordEnc from this property and
        /// DeserializeFromString fills this property back from PasswordEnc.
        /// </summary>
        [XmlIgnore]
        public string Password { get; set; }

        /// <summary>
        /// Never returns null. Missing or unreadable XML gives default settings.
        /// </summary>
        public static EmailConfiguration LoadFromPatchSettings()
        {
            string val = PatchSettings.GetStringValue("EmailConfiguration");
            return DeserializeFromString(val);
        }

        public void SaveToPatchSettings()
        {
            string val = SerializeToString();
            PatchSettings.SetStringValue("EmailConfiguration",val);
        }

        public string SerializeToString()
        {
            // The placeholder text must never be encrypted as if it were a real password, or the
            // stored PasswordEnc would be overwritten with it.
            if( Password != DataStrings.DecryptNotAvailable )   
            //Legacy forked passwords that we could never decrypt will file to retain their state as <Not Available>.
            {
                PasswordEnc = AgentBehavior.EncryptString(Password);
            }
            return XMLSerializationHelper.GetBasicXML<EmailConfiguration>(this);
        }

        public static EmailConfiguration DeserializeFromString(string text)
        {
            EmailConfiguration emailconfig = null;
            emailconfig = XMLSerializationHelper.DeserializeFromString<EmailConfiguration>(text);
            if( emailconfig == null )
            {
                emailconfig = new EmailConfiguration();
            }
            if( string.IsNullOrEmpty(emailconfig.PasswordEnc) ) //if it's empty or null, we're all set.  Password is already ""
            {
                emailconfig.Password = string.Empty;
            } 
            else if(((Database.Database)Database.DBCache.db).IsCore)
            {
                emailconfig.Password = AgentBehavior.DecryptString( emailconfig.PasswordEnc );
            }
            else
            {
                //This has a legacy forked hive on LDMS with the breaking change.  Let's not take it out and save it.
                emailconfig.Password = DataStrings.DecryptNotAvailable;
            }
            return emailconfig;
        }
    }
}
