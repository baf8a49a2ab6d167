/*
 * Models patch commands as a type name plus a list of named string arguments, serialised to XML
 * through XmlSerializer attributes. PatchCommandArg keeps each value in ValueSerialized. For an
 * argument named "password", the Value property encrypts on write and decrypts on read through
 * AgentBehavior, except for values containing '%'. PatchCommand reports its Type as ShellScript or
 * RunVBScript depending on whether any argument value starts with "#!". It maps command enums to
 * display names from a table built once, and CreatePatchCommand seeds each known command with
 * default arguments. AddNewArgs adds arguments that an existing Execute command may lack.
 */
using System;
using System.Collections;
using System.Xml.Serialization;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.ManagementSuite.PatchBiz
{
	public class PatchCommandArg
	{
		/// <summary>
		/// Serialised as the short attributes N and V. Only ValueSerialized is written, because
		/// Value is XmlIgnore, so a password is stored in its encrypted form.
		/// </summary>
		[XmlAttribute("N")] public string Name;
		[XmlAttribute("V")] public string ValueSerialized;

		public PatchCommandArg()
		{
		}

		/// <summary>
		/// Goes through the Value setter, so a "password" value is encrypted here unless it
		/// contains '%'.
		/// </summary>
		public PatchCommandArg(string name, string val)
		{
			Name = name;
			Value = val;
		}

		/// <summary>
		/// For a password argument this tests the decrypted value, which is only available on a
		/// core database.
		/// </summary>
		public bool ValueIsShellScript
		{
			get
			{
				if (string.IsNullOrEmpty(Value)) return false;
				return Value.StartsWith("#!");
			}
		}

		[System.Xml.Serialization.XmlIgnore] public string Value
		{
			get
			{
				// A stored value containing '%' is returned as stored, so placeholders such as
				// %ORIGINALMSIPASSWORD% are never decrypted. On a non-core database,
				// DataStrings.DecryptNotAvailable is returned in place of the password.
				if( ShouldEncrypt() )
				{
					#region CCE Remediate DEC_PWD excpt
					if( ValueSerialized is string && ValueSerialized.Contains("%"))
					{
						// .. Read as is for windows%Variable (on core or pub)
						return ValueSerialized;
					}

					CyviViaDatabase lDedb = DBCache.db;
					if (((CyviVia.ManagementSuite.Database.Database)lDedb).IsCore)
						return AgentBehavior.DecryptString(ValueSerialized);
					else 
						return DataStrings.DecryptNotAvailable;
					#endregion
				}
				else
					return ValueSerialized;
			}
			// Writing the DecryptNotAvailable marker back leaves ValueSerialized unchanged. A
			// value read on a non-core database can therefore be assigned again without losing the
			// stored cipher text.
			set
			{
				if (ShouldEncrypt())
				{
					#region CCE Remediate ENC_PWD excpt
					if( value is string && value.Contains("%"))
					{
						// .. Write as is for windows%Variable
						ValueSerialized = value;
						return;
					}

					if( value != DataStrings.DecryptNotAvailable)
						ValueSerialized = AgentBehavior.EncryptString(value);
					return;
					#endregion
				}
				ValueSerialized = value;
			}
		}
		/// <summary>
		/// The comparison is exact and case-sensitive; only the name "password" triggers
		/// encryption.
		/// </summary>
		private bool ShouldEncrypt()
		{
			if (Name == "password")
				return true;

			return false;
		}

		/// <summary>
		/// Setting Value and then ValueSerialized leaves the copy with exactly the source's stored
		/// form, whatever the Value setter encrypted in between.
		/// </summary>
		public object Clone()
		{
			PatchCommandArg newArg = new PatchCommandArg();
			newArg.Name = this.Name;
			newArg.Value = this.Value;
			newArg.ValueSerialized = this.ValueSerialized;
			return newArg;
		}

	}

	public class PatchCommand
	{
		private string _type;
		protected ArrayList _args;
		/// <summary>
		/// Maps ValidPatchCommands values to display strings; it is filled once in the static
		/// constructor and only read afterward.
		/// </summary>
		private static Hashtable _translations;

		/// <summary>
		/// Several enum values share one resource: Unzip and UNZIPFILE both map to
		/// Commands.UnzipFile, and Copy and COPYFILE both map to Commands.CopyFile.
		/// </summary>
		static PatchCommand()
		{
			_translations = new Hashtable();
			_translations[ValidPatchCommands.ButtonClick] = PatchResources.GetString("Commands.ButtonClick");
			_translations[ValidPatchCommands.Copy] = PatchResources.GetString("Commands.CopyFile");
			_translations[ValidPatchCommands.Execute] = PatchResources.GetString("Commands.ExecuteProgram");
			_translations[ValidPatchCommands.ReplaceInFile] = PatchResources.GetString("Commands.ReplaceTextInFile");
			_translations[ValidPatchCommands.RunVbScript] = PatchResources.GetString("Commands.RunVbScript");
			_translations[ValidPatchCommands.StartService] = PatchResources.GetString("Commands.StartService");
			_translations[ValidPatchCommands.StopService] = PatchResources.GetString("Commands.StopService");
			_translations[ValidPatchCommands.Unzip] = PatchResources.GetString("Commands.UnzipFile");
			_translations[ValidPatchCommands.UNZIPFILE] = PatchResources.GetString("Commands.UnzipFile");
			_translations[ValidPatchCommands.WriteRegistryValue] = PatchResources.GetString("Commands.WriteRegistryValue");
			_translations[ValidPatchCommands.COPYFILE] = PatchResources.GetString("Commands.CopyFile");
			_translations[ValidPatchCommands.EXECUTEFILE] = PatchResources.GetString("Commands.ExecuteProgram");
			_translations[ValidPatchCommands.REPLACETEXTINFILE] = PatchResources.GetString("Commands.ReplaceTextInFile");
			_translations[ValidPatchCommands.SERVICECONTROL] = PatchResources.GetString("Commands.ServiceControl");
			_translations[ValidPatchCommands.REBOOT] = PatchResources.GetString("Commands.Reboot");
			_translations[ValidPatchCommands.ConnectToShare] = PatchResources.GetString("Commands.ConnectToShare");
		}

		/// <summary>
		/// Falls back to the enum's own name when the table has no string for it or the lookup
		/// throws.
		/// </summary>
		public static string GetDisplayName(ValidPatchCommands command)
		{
			try
			{
				if (_translations != null)
				{
					String val = _translations[command] as string;
					if (null != val)
						return val;
					return command.ToString();
				}
			}
			catch
			{
			}
			return command.ToString();
		}

		/// <summary>
		/// ShellScript is turned into RunVBScript before the case-insensitive parse, so both show
		/// the same name. A Type that does not parse gives the UnknownCommand text with Type
		/// inserted.
		/// </summary>
		public string DisplayName
		{
			get
			{
				try
				{
					string t = Type;
					if (0 == string.Compare(t, @"ShellScript", true))
					{
						t = @"RunVBScript";
					}
					return GetDisplayName((ValidPatchCommands)(Enum.Parse(typeof(ValidPatchCommands), t, true)));
				}
				catch
				{
					return string.Format(PatchResources.GetString("PatchCommand.UnknownCommand"), Type);
				}
			}
		}

		public PatchCommand()
		{
		}

		/// <summary>
		/// Reading Type may rewrite _type. RunVBScript becomes ShellScript when any argument value
		/// starts with "#!", and ShellScript becomes RunVBScript otherwise, ignoring case; other
		/// types are returned as set. The serialised Type therefore follows the argument contents.
		/// </summary>
		[XmlAttribute("Type")] public string Type
		{
			get
			{
				if (CommandArgIsShellScript)
				{
					if (0 == string.Compare(_type, @"RunVBScript", true))
					{
						_type = @"ShellScript";
					}
				}
				else
				{
					if (0 == string.Compare(_type, @"ShellScript", true))
					{
						_type = @"RunVBScript";
					}

				}

				return _type;
			}
			set
			{
				_type = value;
			}
		}

		/// <summary>
		/// False for a null or empty list; true as soon as one argument value starts with "#!".
		/// </summary>
		private bool CommandArgIsShellScript
		{
			get
			{
				//Guard
				if (null == _args) return false;
				if (0 == _args.Count) return false;

				foreach(PatchCommandArg pca in _args)
				{
					if( pca.ValueIsShellScript ) 
						return true;
				}

				return false;

			}
		}

		/// <summary>
		/// Serialised as an Args element holding Arg elements. It may be null until AddArg or the
		/// setter assigns a list.
		/// </summary>
		[XmlArray("Args")]
		[XmlArrayItem("Arg", typeof (PatchCommandArg))]
		public ArrayList Arguments
		{
			get { return _args; }
			set { _args = value; }
		}

		/// <summary>
		/// Creates the list on first use; duplicate names are not checked.
		/// </summary>
		public void AddArg(PatchCommandArg arg)
		{
			if (_args == null)
				_args = new ArrayList();
			_args.Add(arg);
		}

		/// <summary>
		/// Sets every argument whose name matches ignoring case, not just the first. Arguments must
		/// not be null here, unlike in the lookups below.
		/// </summary>
		public void SetArgumentValue(string argName, string argValue)
		{
			foreach (PatchCommandArg arg in Arguments)
			{
				if (string.Compare(arg.Name, argName, true) == 0)
				{
					arg.Value = argValue;
				}
			}
		}

		public bool DoesArgExist(string argName)
		{
			if (Arguments == null)
				return false;
			foreach (PatchCommandArg arg in Arguments)
			{
				if (string.Compare(arg.Name, argName, true) == 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the Value of the first case-insensitive match, decrypted for a password, or null
		/// when there is no match or no list.
		/// </summary>
		public string GetArgValue(string argName)
		{
			if (Arguments == null)
				return null;
			foreach (PatchCommandArg arg in Arguments)
			{
				if (string.Compare(arg.Name, argName, true) == 0)
				{
					return arg.Value;
				}
			}
			return null;
		}

		/// <summary>
		/// Type is set to the enum's name, for example "EXECUTEFILE". A command with no case below
		/// keeps Arguments null, while REBOOT gets an empty list.
		/// </summary>
		public static PatchCommand CreatePatchCommand(ValidPatchCommands cmd)
		{
			PatchCommand dcmd = new PatchCommand();

			dcmd.Type = cmd.ToString();

			switch (cmd)
			{
				case ValidPatchCommands.Execute:
				case ValidPatchCommands.EXECUTEFILE:
					dcmd.AddArg(new PatchCommandArg("PATH", @"%SDMCACHE%%PATCHFILENAME%"));
					dcmd.AddArg(new PatchCommandArg("ARGS", ""));
					dcmd.AddArg(new PatchCommandArg("TIMEOUT", "%DEFAULTTIMEOUT%"));
					dcmd.AddArg(new PatchCommandArg("WAIT", "true"));

					dcmd.AddArg(new PatchCommandArg("CURDIR", ""));
					// The same default list that AddNewArgs adds to existing Execute commands.
					dcmd.AddArg(new PatchCommandArg("RETCODES", @"0, 3010, 3011, 1641"));
					break;
				case ValidPatchCommands.ButtonClick:
				case ValidPatchCommands.PUSHBUTTON:
					dcmd.AddArg(new PatchCommandArg("Required", "true"));
					dcmd.AddArg(new PatchCommandArg("buttonIDOrCaption", ""));
					dcmd.AddArg(new PatchCommandArg("TIMEOUT", "25"));
					dcmd.AddArg(new PatchCommandArg("WindowCaption", ""));
					break;
				case ValidPatchCommands.COPYFILE:
				case ValidPatchCommands.Copy:
					dcmd.AddArg(new PatchCommandArg("dest", ""));
					dcmd.AddArg(new PatchCommandArg("source", ""));
					break;

				case ValidPatchCommands.UNZIPFILE:
				case ValidPatchCommands.Unzip:
					dcmd.AddArg(new PatchCommandArg("dest", "%TempDir%"));
					dcmd.AddArg(new PatchCommandArg("source", @"%SDMCACHE%%PATCHFILENAME%"));
					break;

				case ValidPatchCommands.SERVICECONTROL:
					dcmd.AddArg(new PatchCommandArg("runningStatus", "STOP"));
					dcmd.AddArg(new PatchCommandArg("service", "%SQLInstanceName"));
					dcmd.AddArg(new PatchCommandArg("startupStatus", "-1"));
					break;
				case ValidPatchCommands.StopService:
					dcmd.AddArg(new PatchCommandArg("service", ""));
					break;
				case ValidPatchCommands.StartService:
					dcmd.AddArg(new PatchCommandArg("service", ""));
					break;

				case ValidPatchCommands.REPLACETEXTINFILE:
				case ValidPatchCommands.ReplaceInFile:
					dcmd.AddArg(new PatchCommandArg("filename", ""));
					dcmd.AddArg(new PatchCommandArg("ReplaceWith", ""));
					dcmd.AddArg(new PatchCommandArg("OriginalText", ""));
					break;

				case ValidPatchCommands.WriteRegistryValue:
					dcmd.AddArg(new PatchCommandArg("key", ""));
					dcmd.AddArg(new PatchCommandArg("type", @"REG_SZ"));
					dcmd.AddArg(new PatchCommandArg("valueName", ""));
					dcmd.AddArg(new PatchCommandArg("valueData", ""));
					dcmd.AddArg(new PatchCommandArg("writeIfDataEmpty", "false"));
					break;

				case ValidPatchCommands.RunVbScript:
					dcmd.AddArg(new PatchCommandArg("ScriptCode", ""));
					break;

				case ValidPatchCommands.REBOOT:
					dcmd.Arguments = new ArrayList();
					break;
				case ValidPatchCommands.ConnectToShare:
					dcmd.AddArg(new PatchCommandArg("share", "%ORIGINALMSILOCATION%"));
					dcmd.AddArg(new PatchCommandArg("username", "%ORIGINALMSIUSERNAME%"));
					// This default contains '%', so the Value setter stores it as plain text
					// rather than encrypting it.
					dcmd.AddArg(new PatchCommandArg("password", "%ORIGINALMSIPASSWORD%"));
					break;
			}
			return dcmd;
		}

		/// <summary>
		/// Type is copied through the getter, which may already have rewritten it. Arguments are
		/// copied one by one, and a null list stays null in the clone.
		/// </summary>
		public object Clone()
		{
			PatchCommand clone = new PatchCommand();
			clone.Type = this.Type;
			if (this.Arguments != null)
			{
				foreach (PatchCommandArg arg in this.Arguments)
				{
					clone.AddArg((PatchCommandArg)arg.Clone());
				}
			}
			return clone;
		}

		/// <summary>
		/// Skips a null list; each element must be a PatchCommand.
		/// </summary>
		internal static void AddNewArgsToCommands(ArrayList _commands)
		{
			if (_commands != null)
			{
				foreach (PatchCommand command in _commands)
				{
					command.AddNewArgs();
				}
			}
		}

		/// <summary>
		/// Matches "ExecuteFile" or "Execute" ignoring case, so an EXECUTEFILE command qualifies.
		/// Only the missing CURDIR and RETCODES are added, so a second call changes nothing.
		/// </summary>
		internal void AddNewArgs()
		{
			if ((0 == string.Compare(@"ExecuteFile", this.Type, true)) ||
				(0 == string.Compare(@"Execute", this.Type, true)))
			{
				if (!DoesArgExist("CURDIR")) AddArg(new PatchCommandArg("CURDIR", ""));
				if (!DoesArgExist("RETCODES")) AddArg(new PatchCommandArg("RETCODES", "0, 3010, 3011, 1641"));
			}
		}
	}
}
