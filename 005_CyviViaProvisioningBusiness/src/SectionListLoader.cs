/*
 * Reads a sectionlist XML element and syncs its action types and section types into the data
 * layer, inserting new records or updating existing ones. Load requires the root to be named
 * sectionlist and handles the actions child before the sections child. That order matters because
 * LoadActions fills ht, which maps each action's internalName to its database idn. Section loading
 * then reads ht to link each actiondef child to its section. Actions are matched to existing
 * records through PActionType.GetIdn by enum value and internalName, and sections through
 * PSectionType.GetIdn by section_order. A missing actions or sections child makes Load return
 * false.
 */
using System;
using System.Xml;
using System.Collections;

using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
	// Sections loader handles the loading of the pre-defined
	// sections list needed for creation of templates.
	public class SectionListLoader : GenericLoader
	{
		/// <summary>
		/// Maps action internalName to action idn; filled by LoadActions and read by
		/// LoadSectionActionLinks. Hashtable.Add throws on a repeated key, and the table is never
		/// cleared, so internalName values must be unique for the loader's lifetime.
		/// </summary>
		Hashtable ht;

		private const string sectionlist_tagstr = "sectionlist";
		private const string sections_tagstr = "sections";
		private const string section_tagstr  = "section";
		private const string actions_tagstr = "actions";
		private const string action_tagstr  = "action";
		private const string actiondef_tagstr  = "actiondef";

		private const string name_attrstr  = "name";
		private const string description_attrstr  = "description";
		private const string business_enum_value_attrstr  = "business_enum_value";
		private const string internalName_attrstr  = "internalName";
		private const string might_reboot_attrstr  = "might_reboot";

		private const string section_order_attrstr  = "section_order";
		private const string sectionType_attrstr  = "sectionType";
		private const string prebootRequired_attrstr  = "prebootRequired";
		private const string value_attrstr  = "value";

		public SectionListLoader()
		{
			ht = new Hashtable();
		}

		public override bool Load(XmlNode node)
		{
			// Case-sensitive match, so any other root name is rejected before anything is written.
			if( String.Compare(node.Name, sectionlist_tagstr, false) != 0 )
				return false;
			
			XmlNode nodeActions = node.SelectSingleNode(actions_tagstr);
			if (nodeActions == null)
				return false;

			if( LoadActions(nodeActions) == false )
				return false;

			// Sections are read only after actions, so every actiondef can resolve through ht.
			XmlNode nodeSections = node.SelectSingleNode(sections_tagstr);
			if (nodeSections == null)
				return false;

            if (LoadSections(nodeSections) == false)
				return false;
			
			return true;
		}

		bool LoadActions(XmlNode root)
		{
			int idn = -1;
			foreach(XmlNode node in root.ChildNodes)
			{
				if (String.Compare(node.Name, action_tagstr, false) == 0)
				{
					// Load Action...
					string name = String.Empty;
					string desc = string.Empty;
					string internalName = string.Empty;
					int enumVal = 0;
					bool rebootFlag = false;

					// Convert.ToInt32 and Convert.ToBoolean throw FormatException on malformed
					// values, and that propagates out of Load; absent attributes keep the defaults
					// above.
					foreach(XmlAttribute xe in node.Attributes)
					{
						switch(xe.Name)
						{
							case name_attrstr: 
								name = xe.Value; break;
							case description_attrstr:
								desc = xe.Value; break;
							case business_enum_value_attrstr:
								enumVal = Convert.ToInt32(xe.Value); break;
							case internalName_attrstr:
								internalName = xe.Value; break;
							case might_reboot_attrstr: 
								rebootFlag = Convert.ToBoolean(xe.Value); break;
						}
					}

					// An entry without a name, or with business_enum_value missing, zero or
					// negative, is skipped and never reaches ht, so sections cannot link to it.
					if (name.Length > 0 && enumVal > 0)
					{
						idn = PActionType.GetIdn(enumVal, internalName);
						// An idn outside the valid range means no matching record exists, so a new
						// one is inserted and Insert supplies the idn; otherwise the existing
						// record is reloaded by idn and every field is overwritten from the XML.
						if (OleDbHelper.IsValidIdnRange(idn) == false)
						{
							PActionType pActionType = new PActionType(name, internalName, enumVal, desc, rebootFlag);
							pActionType.Insert(out idn);
						}
						else // object already exists
						{
							try
							{
								PActionType pActionType = new PActionType(idn);
								pActionType.Name = name;
								pActionType.Description = desc;
								pActionType.EnumVal = enumVal;
								pActionType.MightReboot = rebootFlag;
								pActionType.InternalName = internalName;
								pActionType.Commit();
							}
							catch (ArgumentOutOfRangeException)
							{
								// Shouldn't happen but we're catching it anyway.
							}
						}
						// Keep track so we can make sure we allow the
						// proper actions into the specific section
						ht.Add(internalName, idn);
					}
				}
			}
			return true;
		}

		bool LoadSections(XmlNode root)
		{
			int idn = -1;
			foreach(XmlNode node in root)
			{
				if (String.Compare(node.Name, section_tagstr, false) == 0)
				{
					// Load Section...
					string name = String.Empty;
					string desc = string.Empty;
					int order = -1;
					int prebootReq = 0;
					SectionType sectionType = 0;

					foreach(XmlAttribute xe in node.Attributes)
					{
						switch(xe.Name)
						{
							case name_attrstr: 
								name = xe.Value; break;
							case description_attrstr:
								desc = xe.Value; break;
							case section_order_attrstr:
								order = Convert.ToInt32(xe.Value); break;
							case sectionType_attrstr:
								sectionType = STypeFromString(xe.Value); break;
							case prebootRequired_attrstr:
								prebootReq = Convert.ToInt32(xe.Value); break;
						}
					}

					// section_order defaults to -1, so a section without it, or without a name, is
					// skipped.
					if (name.Length > 0 && order >= 0)
					{
						PSectionType pst = null;
						// section_order acts as the identity key: a section whose order matches an
						// existing record updates that record even if its name differs.
						pst = PSectionType.GetIdn(order);

						if (pst == null) // not found, add new record
						{
							pst = new PSectionType(name, order, desc, sectionType, prebootReq);
							pst.Insert(out idn);
						}
						else // object already exists
						{
							try
							{
								pst.Description = desc;
								pst.Name = name;
								pst.Order = order;
								pst.RequiredPreboot = prebootReq;
								pst.SectionType = sectionType;
								pst.Commit();
							}
							catch (ArgumentOutOfRangeException)
							{
								// Shouldn't happen but we're catching it anyway.
							}
							// The existing record's IDN is taken even when Commit threw, so its
							// action links are still loaded.
							idn = pst.IDN;
						}

						// Load linked actions...
						if (pst != null && OleDbHelper.IsValidIdnRange(idn) == true)
							LoadSectionActionLinks(node, idn, pst);

					}
				}
			}
			return true;
		}

		// sectionIdn, # -> idn -> actiontype
		bool LoadSectionActionLinks(XmlNode root, int iSectionIDN, PSectionType pst)
		{
			foreach(XmlNode node in root)
			{
				if (String.Compare(node.Name, actiondef_tagstr, false) == 0)
				{
					XmlAttribute xa = node.Attributes[value_attrstr];
					// The value must equal an internalName loaded by LoadActions, since the ht
					// lookup below unboxes the stored idn directly.
					if (xa != null)
					{
						// Get the action idn...
						int actionIdn = (int)ht[xa.Value];

						// Allow this action into the specified section...
						if (PSectionType.IsActionTypeAllowed(actionIdn, iSectionIDN) == false)
						{
							// Links are added only when missing, so loading the same list again
							// does not duplicate them.
							Console.WriteLine("Allowing Section {0}, action {1}", iSectionIDN, actionIdn);
							pst.AllowActionType(actionIdn);
						}
						else
							Console.WriteLine("Already allowed Section {0}, action {1}", iSectionIDN, actionIdn);
					}
				}
			}
			return true;
		}

		private SectionType STypeFromString(string str)
		{
			// Both OsInstallation and OsInstall map to SectionType.OsInstall; any unrecognized
			// string falls back to Unknown rather than failing.
			switch(str)
			{
				case "Unknown": return SectionType.Unknown;
				case "SystemMigration": return SectionType.SystemMigration;
				case "PreOsInstall": return SectionType.PreOsInstall;
				case "OsInstallation": return SectionType.OsInstall;
				case "OsInstall": return SectionType.OsInstall;
				case "PostOsInstall": return SectionType.PostOsInstall;
				case "SystemConfiguration": return SectionType.SystemConfiguration;
				default:   return SectionType.Unknown;
			}			
		}

	}
}
