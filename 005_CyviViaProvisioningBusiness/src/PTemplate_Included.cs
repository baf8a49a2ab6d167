/*
 * Represents one template included inside another provisioning template as a tree node, identified
 * by a parent and a child template id. Its name, description, owner and guid are read through the
 * child template, which ChildTemplate loads lazily from childTemplateId. Until Id becomes non-zero
 * the two ids can still be set, and Commit then stores the link by calling Create inside a
 * database transaction. ImportXml and ExportXml carry only the guid and the ref-name, which is
 * kept in Other, through a single template element, each after a rights check in PUser.
 */
using System; 

using CyviVia.Provisioning.Data; 
using CyviVia.ManagementSuite.KeyValue; 
using CyviVia.ManagementSuite.Database; 

namespace CyviVia.Provisioning.Business
{ 
	public class PTemplate_Included : PTree
	{
		protected int parentTemplateId = 0;
		protected int childTemplateId = 0;
		protected PTemplate childTemplate = null;
		protected string guid = null;

		public int ParentTemplateId
		{
			get
			{
				return parentTemplateId;
			}

			set
			{
				// Both id setters are ignored once Id is non-zero, which is the case after a
				// successful Commit or after the two-id constructor.
				if (Id == 0) //Can't change after committed
				{
					needsToCommit = true;
					parentTemplateId = value;
				}
			}
		}

		public int ChildTemplateId
		{
			get
			{
				// When a child template is loaded, its own Id takes precedence over the stored
				// childTemplateId.
				if (childTemplate != null)
				{
					return childTemplate.Id;
				}

				return childTemplateId;
			}

			set
			{
				if (Id == 0) //Can't change after committed
				{
					needsToCommit = true;
					childTemplateId = value;
				}
			}
		}

		public PTemplate ChildTemplate
		{
			get
			{
				// The child is loaded on first read only when a non-zero id is known; with id 0
				// this stays null.
				if (childTemplate == null && childTemplateId != 0)
				{
					childTemplate = new PTemplate(ChildTemplateId);
				}
				return childTemplate;
			}

			set
			{
				// A template is accepted only if it matches the current child id or this node's
				// Guid; otherwise the assignment is dropped without notice. Reading Guid here may
				// itself trigger the lazy load above.
				if (value != null && (value.Id == ChildTemplateId || value.Guid == Guid))
				{
					childTemplate = value; 
					childTemplateId = value.Id;
				}
			}
		}

		public string Guid
		{
			get
			{
				// When a child template is present, its guid overwrites any value that was set or
				// imported earlier, so a set Guid lasts only while no child can be loaded.
				if (ChildTemplate != null)
				{
					guid = childTemplate.Guid;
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
			get
			{
				if (ChildTemplate != null)
				{
					name = childTemplate.Name;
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
				if (ChildTemplate != null)
				{
					description = childTemplate.Description;
				}
				if (description == null)
				{
					description = string.Empty;
				}
				return description;
			} 
		}
		 
		public override int OwnerId
		{
			get
			{
				if (ChildTemplate != null)
				{
					ownerId = childTemplate.OwnerId;
				}
				// An owner of 0 from the child, or with no child, falls back to PublicOwnerId, so
				// this getter never returns 0.
				if (ownerId == 0)
				{
					ownerId = PublicOwnerId;
				}
				return ownerId;
			}
		}

		public PTemplate_Included() : base()
		{
			nodeType = PTree.ElementNodeType.Template_Included;
		}
		
		/// <summary>
		/// Passes 1 as the id, so an object built this way reads as already committed: its id
		/// setters do nothing and Commit takes the else branch.
		/// </summary>
		public PTemplate_Included(int parentTemplateId, int childTemplateId) : base(PTree.ElementNodeType.Template_Included, 1, "", "", 0)
		{
			this.parentTemplateId = parentTemplateId;
			this.childTemplateId = childTemplateId;
		}
		public override bool Commit()
		{
			// With nothing pending, Commit returns true without touching the database.
			bool ret = true;
			if (needsToCommit)
			{
				err = null;
				if (Id == 0) //if it has not been committed
				{
					try
					{
						// ret is cleared before the transaction starts so that an exception thrown
						// by Create leaves it false and the finally block rolls back.
						ret = false;
						OleDbHelper.BeginTransaction();
						ret = Create(ParentTemplateId, ChildTemplateId, ref err);
						if (ret)
						{
							// Setting a non-zero id marks the link as stored, and from then on the
							// id setters no longer change anything.
							nId = 1;
							needsToCommit = false;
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
				else //if it has been committed
				{
					//don't have to do anything, commiting is done in Create and Delete
					needsToCommit = false;
				}
			}

			return ret;
		}

		public override void Refresh()
		{
			// Only a stored link rereads its child, replacing the cached instance through
			// PTemplate.Read.
			if (Id != 0)
			{
				PTemplate.Read(childTemplateId, out childTemplate, ref err);
			}
		}

		internal bool ImportXml(string sXml)
		{
			err = null;
			bool ret = true;
			if (ret)
			{
				// The create-right check also requires the visibility right.
				ret = PUser.ValidateProvisioningCreateRight(ref err);
			}

			System.Xml.XmlDocument xmld = null;
			System.Xml.XmlNode elementNode = null;
			if (ret)
			{
				xmld = new System.Xml.XmlDocument();
				// Malformed input makes LoadXml throw an XmlException, which is not caught here.
				xmld.LoadXml(sXml);
				elementNode = xmld.SelectSingleNode("template");
				if (elementNode == null)
				{
					err = new PError("\"<template>\" ???.", null, PBL.DEBUGLOC, err);
					ret = false;
				}
			}

			string refName = null;
			if (ret)
			{
				foreach (System.Xml.XmlAttribute attrib in elementNode.Attributes)
				{
					// Either idref or id fills guid directly, and if both appear the later one
					// wins. For example, an element with idref g1 and ref-name r1 leaves guid g1
					// and Other r1.
					if (attrib.Name == idref_attrstr || attrib.Name == "id") //id is here for the sake of being backwards compatible with 10.0.0
					{
						guid = attrib.Value;
					}
					else if (attrib.Name == refname_attrstr)
					{
						refName = attrib.Value;
					}
				}

				elementNode = elementNode.FirstChild;
				for ( ; elementNode != null; elementNode = elementNode.NextSibling)
				{
				}

				// A missing ref-name fails the import, while a missing guid does not.
				if (refName == null)
				{
					err = new PError("\"<ref-name>\" ???.", null, PBL.DEBUGLOC, err);
					ret = false;
				}
			}

			if (ret)
			{
				Other = refName;
			}

			if (!ret)
			{
				// Any failure is wrapped in a general invalid-XML error that chains the more
				// specific one.
				err = new PError("L10n.Provisioning.Error.InvalidXml", null, PBL.DEBUGLOC, err);
			}

			return ret;
		}

		internal bool ExportXml(out string sXml)
		{
			sXml = string.Empty;
			if (PUser.ValidateProvisioningIsVisibleRight(ref err))
			{
				System.Xml.XmlDocument xmld = null;
				System.Xml.XmlElement elementNode = null;
				// This checks the field, not the property, so the child must already be loaded
				// through ChildTemplate, Refresh or the setter, or the export fails with an
				// internal error.
				if (childTemplate == null)
				{
					err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC, err);
				}
				else
				{
					xmld = new System.Xml.XmlDocument();
					elementNode = xmld.CreateElement("template");
					XmlHelper.AddXmlAttribute(elementNode, idref_attrstr, Guid);
					XmlHelper.AddXmlAttribute(elementNode, refname_attrstr, Other);
					// Only the element's markup is returned; the element is never attached to the
					// document.
					sXml = elementNode.OuterXml;
					return true;
				}
			}
			return false;
		}
		/////////////////////////////////////
		//static member functions
		/////////////////////////////////////
		#region static member functions

		public const string idref_attrstr = "idref";
		public const string refname_attrstr = "ref-name";
		/// <summary>
		/// Create and Delete pass straight through to PTemplate, which stores the include link.
		/// </summary>
		public static bool Create(int parentTemplateId, int childTemplateId, ref PError err)
		{
			return PTemplate.AddIncludedTemplate(parentTemplateId, childTemplateId, ref err);
		}

		public static bool Delete(int parentTemplateId, int childTemplateId, ref PError err)
		{
			return PTemplate.RemoveIncludedTemplate(parentTemplateId, childTemplateId, ref err);
		}

		#endregion 
 	}
}
