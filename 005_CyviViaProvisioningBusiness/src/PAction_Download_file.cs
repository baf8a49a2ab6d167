/*
 * Presents an action record as a download-file step. It is valid for type code 1, on Windows, Mac
 * and Linux final systems and in the WindowsPE, Netboot and bootixLinuxPE preboot environments.
 * Source and destination are read and written directly in the action's HDParameters, while the
 * proxy address, port, login flag, user name and password go through the base class helpers. The
 * password is stored encrypted or as plain text depending on pIsVariable, which also writes a
 * second flag recording whether the stored password is encrypted.
 */
using System;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// Summary description for PAction_Download_file.
	/// </summary>
	public class PAction_Download_file : PAction_Base
	{
		protected const string pDestination_HashtableKey							= "destination";
		protected const string pSource_HashtableKey									= "source";
		protected const string pUseProxy_HashtableKey								= "useProxy";
		protected const string pAddress_HashtableKey								= "address";
		protected const string pPort_HashtableKey									= "port";
		protected const string pRequiresLogin_HashtableKey							= "requiresLogin";
		protected const string pUsername_HashtableKey								= "username";
		protected const string pPassword_HashtableKey								= "password";
		protected const string pIsVariable_HashtableKey								= "PasswordIsVariable";
		protected const string pIsEncrypted_HashtableKey							= "PasswordIsEncrypted";

		public PAction_Download_file(IParameters action)
		{
			_action=action;
		}
		/// <summary>
		/// pPassword is set before pIsVariable here; on a fresh action pIsVariable reads false, so
		/// the empty password goes through PPassword.Encrypt.
		/// </summary>
		public void InitializeDefaults()
		{
			pSource = "";
			pDestination = "";
			this.pUseProxy = false;
			this.pAddress = "";
			this.pPort = "";
			this.pRequiresLogin = false;
			this.pUsername = "";
			this.pPassword = "";
			this.pIsVariable = false;
		}

		public override bool Valid
		{
			get
			{
				if ((_action!=null) && ((int)_action.ActionType == 1) )
					return true;
				else
					return false;
			}
		}
		#region OSBoundTasks

		public override bool ValidForFinalOS(POSDef os)
		{
			switch (os.Family)
			{
				case POSFamily.Windows:
					return true;
				case POSFamily.Mac:
					return true;
				case POSFamily.Linux:
					return true;				
				default:
					return false;
			}
		}
		public override bool ValidForPrebootOS(PreBoot_Environments pe)
		{
			switch (pe)
			{
				case PreBoot_Environments.WindowsPE:
					return true;
				case PreBoot_Environments.Netboot:
					return true;
				case PreBoot_Environments.bootixLinuxPE:
					return true;
				default:
					return false;
			}
		}
	
		#endregion OSBoundTasks

		#region Destination
		public string pDestination 
		{ 
			get
			{
				// Returns an empty string when the step is not valid or no destination is stored.
				if (Valid && _action.HDParameters.Contains(pDestination_HashtableKey))
				{
					return _action.HDParameters[pDestination_HashtableKey].ToString();
				}
				return string.Empty;
			}
			set 
			{
				// Writes are ignored unless Valid holds; an existing entry is replaced, otherwise
				// one is added, and in both cases the action is flagged for commit.
				if (Valid)
				{
					if (_action.HDParameters.Contains(pDestination_HashtableKey))
					{
						_action.HDParameters[pDestination_HashtableKey] = value;
					}
					else
					{
						_action.HDParameters.Add(pDestination_HashtableKey, value);
					}
					_action.NeedsToCommit = true;
				}
			}
		}
		#endregion Destination

		#region Source
		public string pSource 
		{ 
			get
			{
				if (Valid && _action.HDParameters.Contains(pSource_HashtableKey))
				{
					return _action.HDParameters[pSource_HashtableKey].ToString();
				}
				return string.Empty;
			}
			set 
			{
				if (Valid)
				{
					if (_action.HDParameters.Contains(pSource_HashtableKey))
					{
						_action.HDParameters[pSource_HashtableKey] = value;
					}
					else
					{
						_action.HDParameters.Add(pSource_HashtableKey, value);
					}
					_action.NeedsToCommit = true;
				}
			}
		}
		#endregion Source

		#region pUseProxy
		/// <summary>
		/// flag that indicates we should use an alternate proxy for connecting to the internet
		/// </summary>
		public bool pUseProxy
		{ 
			get
			{
				return GetBoolValueByKey(pUseProxy_HashtableKey).GetValueOrDefault();
			}
			set 
			{
				SetBoolValueByKey(pUseProxy_HashtableKey, value);
			}
		}
		#endregion pUseProxy

		#region pAddress
		/// <summary>
		/// address of the alternate proxy server
		/// </summary>
		public string pAddress
		{ 
			get
			{
				return GetStringValueByKey(pAddress_HashtableKey);
			}
			set 
			{
				SetStringValueByKey(pAddress_HashtableKey,value);
			}
		}
		#endregion pAddress

		#region pPort
		/// <summary>
		/// port number of the alternate proxy server
		/// </summary>
		public string pPort
		{ 
			get
			{
				// The port is kept as text; no range or number check happens here.
				return GetStringValueByKey(pPort_HashtableKey);
			}
			set 
			{
				SetStringValueByKey(pPort_HashtableKey,value);
			}
		}
		#endregion pPort

		#region pRequiresLogin
		/// <summary>
		/// flag that indicates the proxy server requires a username and password to login
		/// </summary>
		public bool pRequiresLogin
		{ 
			get
			{
				return GetBoolValueByKey(pRequiresLogin_HashtableKey).GetValueOrDefault();
			}
			set 
			{
				SetBoolValueByKey(pRequiresLogin_HashtableKey, value);
			}
		}
		#endregion pRequiresLogin

		#region pUsername
		/// <summary>
		/// username for the proxy server
		/// </summary>
		public string pUsername
		{ 
			get
			{
				return GetStringValueByKey(pUsername_HashtableKey);
			}
			set 
			{
				SetStringValueByKey(pUsername_HashtableKey,value);
			}
		}
		#endregion pUsername

		#region pPassword
		/// <summary>
		/// password for the proxy server
		/// </summary>
		public string pPassword
		{ 
			get
			{
				// The flag is read at access time, so the same stored text is decrypted when
				// pIsVariable is false and returned unchanged when it is true.
				string val = GetStringValueByKey(pPassword_HashtableKey);
				//Check if pPassword is variable, if so, don't decrypt else return decrypted password
				if(!pIsVariable)
				{
					return PPassword.Decrypt(val);
				}
				else
					return val;
			}
			set 
			{
				// Set pIsVariable first: the setter picks encryption from the current flag, and
				// flipping the flag afterwards makes the getter treat the stored text the other
				// way.
				if(!pIsVariable)
				{
					SetStringValueByKey(pPassword_HashtableKey,PPassword.Encrypt(value));
				}
				else
				{
					SetStringValueByKey(pPassword_HashtableKey,value);
				}
			}
		}
		#endregion pPassword

		#region pIsVariable
		public bool pIsVariable
		{ 
			get
			{
				return GetBoolValueByKey(pIsVariable_HashtableKey).GetValueOrDefault();
			}
			set 
			{
				// Both flags are written together as opposites; for example, true stores
				// PasswordIsVariable as true and PasswordIsEncrypted as false.
				SetBoolValueByKey(pIsVariable_HashtableKey, value);
				SetBoolValueByKey(pIsEncrypted_HashtableKey, !value);
			}
		}
		#endregion pIsVariable



	}
}
