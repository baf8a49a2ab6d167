/*
 * Represents a template-placeholder entry, which includes one template inside a section of
 * another, and keeps it in step with an action-order row that is found by parent template, section
 * and included template id. Refresh loads the fields from that row. Commit writes them back inside
 * a transaction: on first save it adds the include relationship, writes the section and order,
 * then reads back the placeholder id. Variables parsed by ImportXml wait in a hashtable until
 * Commit replaces the stored ones. Name, Guid and the other descriptive values come from the
 * attached included template when there is one, and PUser rights checks gate import, export and
 * most reads.
 */
using System; 
using System.Collections;

using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.KeyValue;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
	public class PTemplate_Placeholder : PTree, IPAction
	{
		/// <summary>
		/// Set by ImportXml so that Commit runs even with no other pending change and replaces the
		/// stored variables; Commit clears it after that step.
		/// </summary>
		protected bool placeholderWasImported = false;
		/// <summary>
		/// Keyed by variable name. It stays null until ImportXml creates it, and ImportVariable
		/// needs it to be non-null.
		/// </summary>
		protected Hashtable importedVariables = null;
		protected int includedTemplateId = 0;
		/// <summary>
		/// Built lazily by the IncludedTemplate getter. Once attached, its ChildTemplateId takes
		/// precedence over includedTemplateId, and its pending changes count toward NeedsToCommit.
		/// </summary>
		protected PTemplate_Included includedTemplate = null;
		protected int templateId = 0;
		protected int sectionId = 0;
		protected int sectionOrder = 0;
		protected string guid = null;
		
		public const string templatePlaceholder_tagstr = "template-placeholder";
		public const string variables_tagstr = "variables";
		public const string variable_tagstr = "variable";
		public const string refName_attrstr = "ref-name";
		public const string name_attrstr = "name";

		public int IncludedTemplateId
		{
			// The getter prefers the attached included template. The setter, like those of
			// TemplateId and SectionId, is ignored once Id is nonzero.
			get
			{
				if (includedTemplate != null)
				{
					return includedTemplate.ChildTemplateId;
				}

				return includedTemplateId;
			}

			set
			{
				if (Id == 0) //Can't change after committed
				{
					needsToCommit = true;
					includedTemplateId = value;
				}
			}
		}

		public PTemplate_Included IncludedTemplate
		{
			// On first access with a nonzero includedTemplateId, this builds a PTemplate_Included
			// from TemplateId and that id. With no id it returns null.
			get
			{
				if (includedTemplate == null && includedTemplateId != 0)
				{
					includedTemplate = new PTemplate_Included(TemplateId, IncludedTemplateId);
				}
				return includedTemplate;
			}

			set
			{
				// A value is attached only when it has the same child template id or the same guid
				// as this placeholder. Any other value, including null, is ignored without an
				// error.
				if (value != null && (value.ChildTemplateId == IncludedTemplateId || value.Guid == Guid))
				{
					includedTemplate = value;
				}
			}
		}

		public int TemplateId
		{
			get
			{
				return templateId;
			}

			set
			{
				if (Id == 0) //Can't change after committed
				{
					needsToCommit = true;
					templateId = value;
				}
			}
		}

		public int SectionId
		{
			get
			{
				return sectionId;
			}

			set
			{
				if (Id == 0) //Can't change after committed
				{
					needsToCommit = true;
					sectionId = value;
				}
			}
		}

		/// <summary>
		/// Unlike the other location fields, the order can change after commit, and Commit's Modify
		/// call writes it to the committed row.
		/// </summary>
		public override int SectionOrder
		{
			get
			{
				return sectionOrder;
			}

			set
			{
				needsToCommit = true;
				sectionOrder = value;
			}
		}

		public string Guid
		{
			// Each read overwrites the cached guid with the included template's guid, so a value
			// given to the setter only survives while no included template can be built. With
			// neither source, the result is an empty string.
			get
			{
				if (IncludedTemplate != null)
				{
					guid = IncludedTemplate.Guid;
				}
				if (guid == null)
				{
					guid = string.Empty;
				}
				return guid;
			}

			set
			{
				guid = value;
			}
		}

		public override string Name
		{
			// Name, Description and Other all follow this pattern: copy the value from the
			// included template into the base field when one exists, and return an empty string
			// instead of null.
			get
			{
				if (IncludedTemplate != null)
				{
					name = IncludedTemplate.Name;
				}
				if (name == null)
				{
					name = string.Empty;
				}
				return name;
			}
		}

		public override string Description
		{
			get
			{
				if (IncludedTemplate != null)
				{
					description = IncludedTemplate.Description;
				}
				if (description == null)
				{
					description = string.Empty;
				}
				return description;
			}
		}

		public override string Other
		{
			get
			{
				if (IncludedTemplate != null)
				{
					other = IncludedTemplate.Other;
				}
				if (other == null)
				{
					other = string.Empty;
				}
				return other;
			}
		}
		 
		public override int OwnerId
		{
			get
			{
				if (IncludedTemplate != null)
				{
					ownerId = IncludedTemplate.OwnerId;
				}
				// A zero owner falls back to PublicOwnerId, so the result is never zero.
				if (ownerId == 0)
				{
					ownerId = PublicOwnerId;
				}
				return ownerId;
			}
		}

		public override bool NeedsToCommit
		{
			get
			{
				// This reads the field rather than the IncludedTemplate property, so checking for
				// pending changes never creates the included template.
				if (includedTemplate == null)
				{
					return needsToCommit;
				}
				else
				{
					return (needsToCommit || includedTemplate.NeedsToCommit);
				}
			}
		}

		public override ElementType Type
		{
			get
			{
				return ElementType.TemplatePlaceHolder;
			}
		}

		/////////////////////////////////////////
		//member functions
		/////////////////////////////////////////
		#region member functions

		public PTemplate_Placeholder()
		{
			// An Id of zero makes Refresh clear every field, which leaves an unsaved placeholder.
			nId = 0;
			Refresh();
		}

		public PTemplate_Placeholder(int placeholderTemplateId)
		{
			// With a positive id, Refresh loads the template, section, order and included template
			// from the action-order row.
			nId = placeholderTemplateId;
			Refresh();
		}

		internal PTemplate_Placeholder(int templatePlaceholderId, int templateId, int sectionId, int sectionOrder, int includedTemplateId) : base(PTree.ElementNodeType.Template_Placeholder, templatePlaceholderId, "", "", 0)
		{
			// Refresh runs with Id zero first so every field is cleared. The values are then
			// assigned directly with no database read, and Read(int, out PTemplate_Placeholder)
			// uses this path.
			nId = 0;
			Refresh();

			nId = templatePlaceholderId;
			this.templateId = templateId;
			this.sectionId = sectionId;
			this.sectionOrder = sectionOrder;
			this.includedTemplateId = includedTemplateId;
		}

		private void ImportVariable(PVariable newVar)
		{
			// When a later variable has the same name, it replaces the earlier one, so the last
			// occurrence in the XML wins.
			if (importedVariables.ContainsKey(newVar.Name))
			{
				importedVariables[newVar.Name] = newVar;
			}
			else
			{
				importedVariables.Add(newVar.Name, newVar);
			}
		}

		public override bool Commit()
		{
			err = null;
			bool ret = true;
			// Commit does nothing and returns true unless there are pending changes or an import
			// is waiting.
			if (NeedsToCommit || placeholderWasImported)
			{
				try
				{
					OleDbHelper.BeginTransaction();
					if (Id == 0) //if it has not been committed
					{
						// For a new placeholder, Create adds the parent-to-child include if it is
						// missing. Modify then writes the section and order to the matching
						// action-order row, and Read looks up that row's FlowEntryIdn to become
						// this object's Id.
						int templatePlaceholderId = 0;
						if (ret)
						{
							ret = Create(TemplateId, IncludedTemplateId, ref err);
						}
						if (ret)
						{
							ret = Modify(TemplateId, IncludedTemplateId, SectionId, SectionOrder, ref err);
						}
						if (ret)
						{
							ret = Read(TemplateId, IncludedTemplateId, SectionId, out templatePlaceholderId, ref err);
						}
						if (ret)
						{
							nId = templatePlaceholderId;
							needsToCommit = false;
						}
					}
					else if (Id > 0) //if it has been committed
					{
						// A committed placeholder with no included template id is reported as an
						// internal error. This check reads the field, not the property.
						if (ret && includedTemplateId == 0)
						{
							err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC, err); 
							ret = false;
						}

						if (ret)
						{
							ret = Modify(templateId, includedTemplateId, SectionId, SectionOrder, ref err);
						}
						if (ret)
						{
							needsToCommit = false;
						}
					}

					// Imported variables replace the stored ones. Every FlowEntry variable under
					// this Id is deleted first, then each imported PVariable is committed with
					// EntryIdn set to the now-known Id. The first failure stops the loop.
					if (ret && placeholderWasImported)
					{
						VariableDef[] currentVars = PVariable.VariableDef_Get(VariableType.FlowEntry, Id);
						if (currentVars != null)
						{
							foreach (VariableDef v in currentVars)
							{
								ret = v.Delete();
								if (!ret)
								{
									err = new PError("L10n.Provisioning.Error.UnableToDeleteVariable", null, PBL.DEBUGLOC, err);
									break;
								}
							}
						}

						if (ret && importedVariables != null)
						{
							foreach (DictionaryEntry dictEntry in importedVariables)
							{
								PVariable pv = dictEntry.Value as PVariable;
								if (pv != null)
								{
									pv.EntryIdn = Id;
									ret = pv.Commit();
								}
								if (!ret)
								{
									break;
								}
							}
						}

						// Cleared here so that a later Commit does not repeat the variable
						// replacement.
						placeholderWasImported = false;
					}

					// The included template is committed last, so a failure there also rolls back
					// the placeholder and variable changes.
					if (includedTemplate != null)
					{
						if (!includedTemplate.Commit())
						{
							ret = false;
						}
					}
				}
				finally
				{
					if (ret)
					{
						OleDbHelper.CommitTransaction();
					}
					else
					{
						OleDbHelper.RollbackTransaction();
					}
				}
					
			}

			return (ret);
		}

		public override bool Delete()
		{
			// A committed placeholder is removed by Id. If it was never committed, or the removal
			// succeeds, the object is reset to empty. On failure the fields are kept and the error
			// is wrapped.
			err = null;
			bool ret = true;
			if (Id > 0)
			{
				ret = Delete(Id, ref err);
			}
			if (Id <= 0 || ret)
			{
				nId = 0;
				Refresh();
			}
			if (!ret)
			{
				err = new PError("L10n.Provisioning.Error.UnableToDeleteTemplatePlaceholder", null, PBL.DEBUGLOC, err);
			}
			return (ret);
		}

		public override void Refresh()
		{
			// For Id 42, the recursive call runs with Id zero and clears all fields. Id is then
			// restored to 42, and Read fills templateId, sectionId, sectionOrder and
			// includedTemplateId from that row. If the read fails, everything is cleared, Id
			// included.
			bool ret = true;
			if (Id > 0)
			{
				int templatePlaceholderId = Id;
				nId = 0;
				Refresh();
				nId = templatePlaceholderId;
				ret = Read(templatePlaceholderId, out templateId, out sectionId, out sectionOrder, out includedTemplateId, ref err);
			}

			if (Id == 0 || !ret)
			{
				nId = 0;
				child = null;
				description = null;
				err = null;
				guid = null;
				importedVariables = null;
				includedTemplate = null;
				includedTemplateId = 0;
				name = null;
				needsToCommit = false;
				nodeType = ElementNodeType.Template_Placeholder;
				ownerId = 0;
				placeholderWasImported = false;
				sectionId = 0;
				sectionOrder = 0;
				templateId = 0;
			}
		}

		internal ImportRet ImportXml(string sXml)
		{
			// The import flag is set before any check, so it stays set even when the import fails.
			placeholderWasImported = true;
			err = null;
			bool ret = true;
			if (ret)
			{
				ret = PUser.ValidateProvisioningCreateRight(ref err);
			}

			System.Xml.XmlDocument xmld = null;
			System.Xml.XmlNode elementNode = null;
			if (ret)
			{
				xmld = new System.Xml.XmlDocument();
				// LoadXml throws on malformed XML, and this method does not catch it.
				xmld.LoadXml(sXml);
				elementNode = xmld.SelectSingleNode(templatePlaceholder_tagstr);
				if (elementNode == null)
				{
					err = new PError("\"<template-placeholder>\" ???.", null, PBL.DEBUGLOC, err);
					ret = false;
				}
			}

			string refName = null;
			if (ret)
			{
				importedVariables = new System.Collections.Hashtable();
				// Only the first ref-name attribute on the root element is used.
				foreach(System.Xml.XmlAttribute attrib in elementNode.Attributes)
				{
					if (attrib.Name == refName_attrstr)
					{
						refName = attrib.Value;
						break; //only get the one refName
					}
				}

				// Only direct children of the root named variables are read. Each element child of
				// those becomes a PVariable, and other children are skipped.
				elementNode = elementNode.FirstChild;
				for ( ; elementNode != null; elementNode = elementNode.NextSibling)
				{
					if (elementNode.Name == variables_tagstr)
					{
						foreach (System.Xml.XmlNode variableNode in elementNode.ChildNodes)
						{
							if (variableNode.NodeType == System.Xml.XmlNodeType.Element)
							{
								// The variable is tagged with the current Id, which is zero for an
								// unsaved placeholder. Commit later sets EntryIdn to the saved Id.
								PVariable pv = PVariable.ImportXml((System.Xml.XmlElement)variableNode, PVariable.Source_Type.Flow, Id);
								if (pv != null)
								{
									ImportVariable(pv);
								}
							}
						}
					}
				}
				// A missing ref-name fails the import even if variables were read.
				if (refName == null)
				{
					err = new PError("\"<ref-name>\" ???.", null, PBL.DEBUGLOC, err);
					ret = false;
				}
			}
			if (ret)
			{
				// On success the ref-name is stored as Other, which export writes back out as the
				// ref-name attribute.
				Other = refName;
			}

			if (!ret)
			{
				err = new PError("L10n.Provisioning.Error.InvalidXml", null, PBL.DEBUGLOC, err);
			}


			// The result is mapped to an ImportRet by Importer.MapImportRet, and the error details
			// remain in err.
			return Importer.MapImportRet(ret, false);
		}

		public System.Xml.XmlElement ExportXml(System.Xml.XmlDocument xmldoc)
		{
			// Both ExportXml overloads and the instance getInstance call the static getInstance.
			return this.getInstance(xmldoc);
		}

		public System.Xml.XmlElement getInstance(System.Xml.XmlDocument xmldoc)
		{
			return (getInstance(xmldoc, this));
		}

		public System.Xml.XmlElement ExportXml(System.Xml.XmlDocument xmldoc, PTemplate_Placeholder theItem)
		{
			return getInstance(xmldoc, theItem);
		}

		public static System.Xml.XmlElement getInstance(System.Xml.XmlDocument xmldoc, PTemplate_Placeholder theItem)
		{
			// The error built here is local. Callers see only null, which results from a missing
			// visible right, an unattached included template, an Id outside the valid range, or a
			// failed variable read.
			PError err = new PError();
			if(!PUser.ValidateProvisioningIsVisibleRight(ref err))
			{
				return null;
			}
			// This checks the field, so the included template must already be attached, for
			// example by reading IncludedTemplate or a descriptive property, before export
			// succeeds.
			if (theItem.includedTemplate == null)
			{
				err = new PError("L10n.Provisioning.Error.InternalError", null, string.Format("{0} Included template not properly connected to template placeholder.", PBL.DEBUGLOC), err);
				return null;
			}
			System.Xml.XmlElement elem = xmldoc.CreateElement(templatePlaceholder_tagstr);
			XmlHelper.AddXmlAttribute(elem, refName_attrstr, theItem.Other);
			if (OleDbHelper.IsValidIdnRange(theItem.Id))
			{
				ArrayList vars = null;
				bool ret = PVariable.ReadAll(PVariable.Source_Type.Flow, theItem.Id, out vars, ref err);
				if (ret)
				{
					//only add the variables element if there are some variables (There won't be 
					//any variables when a globally defined template is included)
					 if (vars.Count > 0)
					 {
						System.Xml.XmlElement VariablesElem = xmldoc.CreateElement(variables_tagstr);
						elem.AppendChild(VariablesElem);
						foreach (PVariable var in vars)
						{
							System.Xml.XmlElement varElem = var.ExportXml(xmldoc);
							if (varElem != null)
							{
								VariablesElem.AppendChild(varElem);
							}
						}
					}
					return elem;
				}
			}

			return null;
		}	
		#endregion member functions

		/////////////////////////////////////
		//static member functions
		/////////////////////////////////////
		#region static member functions

		#region creation / deletion

		public static bool Create(int parentTemplateId, int childTemplateId, ref PError err)
		{
			// When any existing relationship of the parent template already has this child, the
			// add is skipped and the method still returns true. An exception is turned into a
			// DatabaseError.
			bool ret = true;
			if (!ret)
			{
				return false;
			}
			try
			{
				bool templateIncludeAlreadyExists = false;

				TemplateRelationship[] templateIncludes = CyviVia.Provisioning.Data.TemplateRelationship.ReadAllUsingParentIdn(parentTemplateId);
				if (templateIncludes != null)
				{
					foreach (TemplateRelationship rel in templateIncludes)
					{
						if (rel.ChildTemplateIdn == childTemplateId)
						{
							templateIncludeAlreadyExists = true;
							break;
						}
					}
				}

				if (!templateIncludeAlreadyExists)
				{
					ret = PTemplate.AddIncludedTemplate(parentTemplateId, childTemplateId, ref err);
				}
			}
			catch (System.Exception e)
			{
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + e.Message, err);
				ret = false;
			}
			return ret;
		}

		public static bool Delete(int templatePlaceholderId, ref PError err)
		{
			bool ret = true;
			if (!ret)
			{
				return false;
			}
			try
			{
				// This resolves the placeholder's action-order row and removes the include
				// relationship between that row's template and entry. When no row is found,
				// nothing is removed and true is returned. The transaction is committed in finally
				// whatever the outcome.
				OleDbHelper.BeginTransaction();

				if (!ret)
				{
					err = new PError(null, null, PBL.DEBUGLOC, err);
				}

				if (ret)
				{
					ActionOrder ao = PAction.ActionOrder_Get(templatePlaceholderId);
					if (ao != null)
					{
						ret = PTemplate.RemoveIncludedTemplate(ao.TemplateIdn, ao.EntryIdn, ref err);
					}
				}
			}
			catch (System.Exception e)
			{
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + e.Message, err);
				ret = false;
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}
			return ret;
		}

		#endregion creation / deletion

		#region ...
		protected static bool Modify(int parentTemplateId, int childTemplateId, int sectionId, int sectionOrder, ref PError err)
		{
			bool ret = true;
			if (!ret)
			{
				return false;
			}
			try
			{
				// Inside its own transaction and with the create right required, this finds the
				// placeholder row by parent, child and section, sets that row's section and order,
				// and writes it. A write id outside the valid range counts as a failure.
				int templatePlaceholderId = 0;
				OleDbHelper.BeginTransaction();
				if (ret)
				{
					ret = PUser.ValidateProvisioningCreateRight(ref err);
				}
				if (ret)
				{
					ret = Read(parentTemplateId, childTemplateId, sectionId, out templatePlaceholderId, ref err);
				}
				ActionOrder ao = null;
				if (ret)
				{
					ao = PAction.ActionOrder_Get(templatePlaceholderId);
					if (ao == null)
					{
						err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
						ret = false;
					}
				}
				if (ret)
				{
					ao.SectionIdn = sectionId;
					ao.Order = sectionOrder;
					int idn = ao.Write();
					if (! OleDbHelper.IsValidIdnRange(idn))
					{
						err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
						ret = false;
					}
				}
			}
			catch (System.Exception e)
			{
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + e.Message, err);
				ret = false;
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}
			return ret;
		}

		public static bool Read(int parentTemplateId, int childTemplateId, int sectionId, out int templatePlaceholderId, ref PError err)
		{
			templatePlaceholderId = 0;
			bool ret = true;
			if (!ret)
			{
				return false;
			}
			try
			{
				if (ret)
				{
					ret = PUser.ValidateProvisioningCreateRight(ref err);
				}
				if (ret)
				{
					// This scans the rows of one template section and takes the first
					// Template-type entry whose EntryIdn is the child id. For example, with child
					// 7 and rows (Action, 7) and (Template, 7, FlowEntryIdn 31), the result is 31.
					// When nothing matches, the id stays zero and the method still returns true.
					ActionOrder[] aor = PAction.ActionOrder_Get(parentTemplateId, sectionId);
					if (aor == null)
					{
						err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err); 
						ret = false;
					}
					else
					{
						foreach (ActionOrder ao in aor)
						{
							if ((ao.EntryType == FlowEntryType.Template) && (ao.EntryIdn == childTemplateId))
							{
								templatePlaceholderId = ao.FlowEntryIdn;
								break;
							}
						}
					}
				}

			}
			catch (System.Exception e)
			{
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + e.Message, err);
				ret = false;
			}
			if (!ret)
			{
				err = new PError("L10n.Provisioning.Error.UnableToReadTemplate", null, PBL.DEBUGLOC, err);
			}
			return ret;
		}

		public static bool Read(int templatePlaceholderId, out int templateId, out int sectionId, out int sectionOrder, out int templateIncludedId, ref PError err)
		{
			templateId = 0;
			sectionId = 0;
			sectionOrder = 0;
			templateIncludedId = 0;
			bool ret = true;
			if (!ret)
			{
				return false;
			}
			try
			{
				if (ret)
				{
					// This lookup needs the create right, not just the visible right.
					ret = PUser.ValidateProvisioningCreateRight(ref err);
				}
				ActionOrder ao = null;
				if (ret)
				{
					ao = PAction.ActionOrder_Get(templatePlaceholderId);
					if (ao == null)
					{
						err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err); 
						ret = false;
					}
				}
				// A row whose entry is not a template is rejected, so a non-placeholder id cannot
				// fill the outputs.
				if (ret && (ao.EntryType != FlowEntryType.Template))
				{
					err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err); 
					ret = false;
				}

				if (ret)
				{
					templateId = ao.TemplateIdn;
					sectionId = ao.SectionIdn;
					sectionOrder = ao.Order;
					templateIncludedId = ao.EntryIdn;
				}
			}
			catch (System.Exception e)
			{
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + e.Message, err);
				ret = false;
			}
			if (!ret)
			{
				err = new PError("L10n.Provisioning.Error.UnableToReadTemplate", null, PBL.DEBUGLOC, err);
			}
			return ret;
		}

		public static bool Read(int templatePlaceholderId, out PTemplate_Placeholder templatePlaceholder, ref PError err)
		{
			templatePlaceholder = null;
			bool ret = true;
			if (!ret)
			{
				return false;
			}
			try
			{
				// Unlike the other Read overloads, this one performs no rights check. It builds
				// the object through the internal constructor without a second database read.
				ActionOrder ao = null;
				if (ret)
				{
					ao = PAction.ActionOrder_Get(templatePlaceholderId);
					if (ao == null)
					{
						err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err); 
						ret = false;
					}
				}
				if (ret && (ao.EntryType != FlowEntryType.Template))
				{
					err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err); 
					ret = false;
				}
				if (ret)
				{
					templatePlaceholder = new PTemplate_Placeholder(templatePlaceholderId, ao.TemplateIdn, ao.SectionIdn, ao.Order, ao.EntryIdn);
				}
			}
			catch (System.Exception e)
			{
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + e.Message, err);
				ret = false;
			}
			return ret;
		}

		//needed by PAction.GetInstance 
		public static bool Read(int templatePlaceholderId, out PTree templatePlaceholder, ref PError err)
		{
			templatePlaceholder = null;
			bool ret = true;
			if (!ret)
			{
				return false;
			}
			try
			{
				// This delegates to the typed overload and returns the result as a PTree.
				PTemplate_Placeholder tp = null;
				if (ret)
				{
					ret = Read(templatePlaceholderId, out tp, ref err);
				}
				if (ret)
				{
					templatePlaceholder = (PTree)tp;
				}
			}
			catch (System.Exception e)
			{
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + e.Message, err);
				ret = false;
			}
			return ret;
		}
		#endregion ...

		#region other

		public static bool MoveUpDown(int id, int upDownCount, ref PError err)
		{
			// Reordering is delegated entirely to PAction.MoveUpDown.
			return PAction.MoveUpDown(id, upDownCount, ref err);
		}

		#endregion other

		#endregion static member functions
	}
}
