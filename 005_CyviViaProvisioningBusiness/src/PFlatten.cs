/*
 * Turns a template that includes other templates through placeholders into a new single-level
 * template with the same description, OS fields and owner. Each action and condition is cloned
 * into the new template, and each placeholder pulls in the matching section of the included
 * template. Flow variables are read from each original node and written against the clone only
 * after the template is committed and refreshed. Template-level variables from every included
 * template and the root are gathered and written against the new template's Id at the end.
 * Flatten(int) also takes the newest included modification time, and FlattenAndShortcut also links
 * the result into a database group.
 */
using System;
using System.Collections.Specialized;
using CyviVia.Provisioning.Data;
using CyviVia.ManagementSuite.KeyValue;
using CyviVia.ManagementSuite.SoftwareDistribution.Business;

namespace CyviVia.Provisioning.Business
{
	public class PFlatten
	{
		/// <summary>
		/// Reloads the template only after a successful commit; returns the commit result.
		/// </summary>
		protected static bool SynchronizeTemplate(ref PTemplate template)
		{
			bool success = template.Commit();

			if(success)
				template.Refresh();

			return success;
		}

		/// <summary>
		/// Clones each action and condition into flatTemplate in order, and recurses into the
		/// included template for a placeholder. A placeholder's flow variables stay in
		/// order_variables. They are written together with those of the next node cloned after it,
		/// and a same-named variable of that node wins.
		/// </summary>
		private static void CopySectionContents(PSection section, ref PTemplate flatTemplate, HybridDictionary order_variables, HybridDictionary template_variables)
		{
			foreach(PTree childNode in section.Child)
			{
				if(childNode.NodeType == PTree.ElementNodeType.Action)
				{
					PAction origAction = (PAction)childNode;

					PAction newAction = origAction.Clone(); 

					flatTemplate.AddAction(newAction);

					GetVariables(PVariable.Source_Type.Flow, childNode.Id, order_variables);
					SynchronizeTemplate(ref flatTemplate);
					InsertVariables(PVariable.Source_Type.Flow, newAction.Id, order_variables);				
				}
				else if(childNode.NodeType == PTree.ElementNodeType.Condition)
				{
					PCondition ifaction = (PCondition)childNode;

					PCondition newIfAction = ifaction.Clone();

					flatTemplate.AddAction(newIfAction);

					GetVariables(PVariable.Source_Type.Flow, childNode.Id, order_variables);
					SynchronizeTemplate(ref flatTemplate);
					InsertVariables(PVariable.Source_Type.Flow, newIfAction.Id, order_variables);	
				}
				else if(childNode.NodeType == PTree.ElementNodeType.Template_Placeholder)
				{
					PTemplate_Placeholder placeHolder = (PTemplate_Placeholder)childNode;

					GetVariables(PVariable.Source_Type.Flow, placeHolder.Id, order_variables);
					FlattenActions(ref flatTemplate, placeHolder.IncludedTemplateId, section.Id, order_variables, template_variables);
				}
			}
		}

		/// <summary>
		/// Copies only the sections of the included template whose Id equals section_idn, the Id of
		/// the section holding the placeholder, then adds that template's template-level variables.
		/// </summary>
		protected static void FlattenActions(ref PTemplate flattenTemplate, int template_idn, int section_idn, HybridDictionary order_variables, HybridDictionary template_variables)
		{
			PTemplate template = new PTemplate(template_idn);

			foreach(PSection section in template.Child)
			{
				if(section.Id == section_idn)
				{
					CopySectionContents(section, ref flattenTemplate, order_variables, template_variables);
				}
			}

			GetVariables(PVariable.Source_Type.Template, template_idn, template_variables);
		}

		/// <summary>
		/// The name gets a date-time suffix. The root's variables are read last, so on a name clash
		/// they replace those of included templates; HybridDictionary(true) compares names without
		/// case.
		/// </summary>
		protected static PTemplate FlattenActions(int template_idn, int owner_idn, HybridDictionary template_variables)
		{
			PTemplate template = new PTemplate(template_idn);

			HybridDictionary order_variables = new HybridDictionary(true);

			PTemplate flatTemplate = new PTemplate();

			flatTemplate.Description = template.Description;
			flatTemplate.Final_OS = template.Final_OS;
			flatTemplate.Name = String.Format("{0}{1}", template.Name, Provisioner.GetDateTimeStringForUIAppend());
			flatTemplate.Preboot_OS = template.Preboot_OS;
			flatTemplate.OwnerId = owner_idn;

			foreach(PSection section in template.Child)
			{
				CopySectionContents(section, ref flatTemplate, order_variables, template_variables);
			}

			GetVariables(PVariable.Source_Type.Template, template_idn, template_variables);


			return flatTemplate;
		}

		/// <summary>
		/// It is up to the user to call BeginTransaction and CommitTransaction
		/// </summary>
		protected static void GetVariables(PVariable.Source_Type type, int object_idn, HybridDictionary variables)
		{
			System.Collections.ArrayList iVariables = new System.Collections.ArrayList();
			PError rPError = new PError();

			if(PVariable.ReadAll(type, object_idn, out iVariables, ref rPError))
				foreach(PVariable curVar in iVariables)
					variables[curVar.Name] = curVar;
		}

		/// <summary>
		/// It is up to the user to call BeginTransaction and CommitTransaction
		/// </summary>
		protected static void InsertVariables(PVariable.Source_Type type, int object_idn, HybridDictionary variables)
		{
			// Writes a clone of each stored variable, tagged with the new owner type and Id, then
			// clears the dictionary so the next node starts empty.
			foreach(System.Collections.DictionaryEntry curEntry in variables)
			{
				PVariable newVariable = curEntry.Value as PVariable;

				if(newVariable != null)
				{
					newVariable = newVariable.Clone();
					newVariable.EnumEntryType = type;
					newVariable.EntryIdn = object_idn;
					newVariable.Commit();
				}
			}

			variables.Clear();
		}

		/// <summary>
		/// Returns the flattened template, or null when flattening or the shortcut fails; only a
		/// group of type Database gets a shortcut.
		/// </summary>
		public static PTemplate FlattenAndShortcut(int template_idn, int group_idn)
		{
			PTemplate flatTemplate = null;

			PError rPError = null;

			bool success = true;

			try
			{
				OleDbHelper.BeginTransaction();

				PTemplate.Flatten(template_idn, out flatTemplate, ref rPError);

				if(flatTemplate == null || flatTemplate.Id == 0)
				{
					success = false;
				}
				else
				{
					PGroup group = new PGroup(group_idn);

					if(group != null && group.Id > 0 && group.GroupType == PGroupType.Database)
					{
						success = PTemplate.CreateShortcut(flatTemplate.Id, group_idn, ref rPError);
					}
				}
			}
			catch(Exception)
			{
				success = false;
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}

			if(!success)
				flatTemplate = null;

			return flatTemplate;
		}

		public static PTemplate Flatten(int template_idn)
		{
			PTemplate flatTemplate = null;

			bool success = true;

			try
			{
				OleDbHelper.BeginTransaction();

				PTemplate template = new PTemplate(template_idn);

				flatTemplate = Flatten(template_idn, template.OwnerId);

				//Get the last modified from the children
				foreach(PTemplate_Included child in template.IncludedTemplates)
				{
					// Keeps the newest LastModifiedLocal of the flat template and its included
					// templates; this is set on the returned object after Flatten(int, int) has
					// already committed it.
					if(flatTemplate.LastModifiedLocal < child.ChildTemplate.LastModifiedLocal)
					{
						flatTemplate.LastModifiedLocal = child.ChildTemplate.LastModifiedLocal;
					}
				}

				if(flatTemplate == null || flatTemplate.Id == 0)
					success = false;
			}
			catch(Exception)
			{
				success = false;
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}

			if(!success)
				flatTemplate = null;

			return flatTemplate;
		}

		public static PTemplate Flatten(int template_idn, int owner_idn)
		{
			bool bIsSynchronized = false;
			PTemplate template = null;

			try
			{
				OleDbHelper.BeginTransaction();

				HybridDictionary template_variables = new HybridDictionary(true);

				template = FlattenActions(template_idn, owner_idn, template_variables);
				bIsSynchronized = SynchronizeTemplate(ref template);

				// Must follow SynchronizeTemplate, because template.Id is read after the commit
				// and refresh.
				InsertVariables(PVariable.Source_Type.Template, template.Id, template_variables);
			}
			catch(Exception)
			{
				template = null;
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}

			return template;
		}
	}
}
