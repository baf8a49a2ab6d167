/*
 * Base node of the provisioning tree, holding an id, node type, name, description, owner, parent
 * link, child list and a free-text Other value. The name, description and owner setters set
 * needsToCommit so a derived Commit knows there is work to store, while the internal constructor
 * fills the fields directly without that flag. The parent link and ParentGroupId are kept in step,
 * and uiId builds a path string by walking up the parent chain.
 */
using System; 
using System.Collections;

using CyviVia.Provisioning.Data;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.KeyValue;

namespace CyviVia.Provisioning.Business
{
	public class PTree : PObject//needed to be public for PForm_Task
	{
		/// <summary>
		/// A null value here is read as an empty string through Other.
		/// </summary>
		protected string other = null;//needed to be protected for PTemplate_Included

		#region element node type constants
		public enum ElementNodeType
		{
			Unknown = 0,
			Group = 5,
			Template = 6,
			Section = 7,
			Action = 8,
			Template_Placeholder = 9,
			Template_Included = 10,
			HistoricalTask = 11,
			HistoricalAction = 12,
			OSInstallScript = 13,
			HistoryTask = 14,
			HistoryEntry = 15,
			Condition = 16
		};
		#endregion element node type constants

		#region element type constants
		public enum ElementType
		{
			RootGroup = 0,
			AllGroup = 1,
			Group = 2,
			Template = 3,
			TemplateShortCut = 4,
			TemplatePlaceHolder = 5,
			Section = 6,
			Action = 7,
			Condition = 8,
		}
		#endregion element type constants

		#region ----- Public Static Constants -----
		/// <summary>
		/// An owner equal to this value, 1, makes a node Public.
		/// </summary>
		public static int PublicOwnerId
		{
			get 
			{
				return 1;
			}
		}
		#endregion ----- Public Static Constants -----

		protected ArrayList child; //needed to be protected for PTemplate_Included
		public virtual string Other
		{
			get
			{
				if (other == null)
				{
					return string.Empty;
				}
				return other;
			}

			set
			{
				other = value;
			}
		}

		/// <summary>
		/// The getter creates an empty list whenever the field is null, so it never returns null,
		/// even after null is assigned.
		/// </summary>
		public virtual ArrayList Child
		{
			get
			{
				if (child == null)
				{
					child = new ArrayList();
				}
				return child;
			}

			set
			{
				child = value;
			}
		}

		protected int parentGroupId = 0;
		/// <summary>
		/// Prefers the Id of a parent that is a Group; otherwise the stored value is returned.
		/// </summary>
		public virtual int ParentGroupId
		{
			get
			{
				if (parent != null && parent.nodeType == ElementNodeType.Group)
				{
					return parent.Id;
				}
				return parentGroupId;
			}
			set
			{
				parentGroupId = value;
			}
		}

		protected PTree pparent;
		public PTree parent
		{
			get
			{
				return pparent;
			}
			// Assigning null resets ParentGroupId to 0, and a Group parent copies its Id; any
			// other parent type leaves ParentGroupId unchanged.
			set
			{
				pparent = value;
				if (pparent == null)
				{
					ParentGroupId = 0;
				}
				else if (pparent.nodeType == ElementNodeType.Group)
				{
					ParentGroupId = pparent.Id;
				}
			}
		}

		protected ElementNodeType nodeType;
		public ElementNodeType NodeType
		{
			get
			{
				return nodeType;
			}
		}

		public virtual int SectionOrder
		{
			get; set;
		}

		protected string uiid = null;
		/// <summary>
		/// The path is recomputed on each read as the parent's uiId followed by Id, Type, owner and
		/// SectionOrder. For example, a public node with Id 5, Type Template (3) and SectionOrder 2
		/// whose parent has no parent yields 5-3-0-2.
		/// </summary>
		public string uiId
		{
			get
			{
				//Public elements use 0 as the owner part of the id.
				int id = OwnerId;
				if (Public)
				{
					id = 0;
				}
				// A node without a parent is the root, and its empty path ends the recursion.
				if (parent == null)
				{
					uiid = string.Empty;
				}
				else
				{
					uiid = string.Format("{0}{1}-{2}-{3}-{4}.", parent.uiId, Id, (int)Type, id, SectionOrder);
				}
				return uiid;
			}
		}

		/// <summary>
		/// The base returns RootGroup; derived nodes override this to place their own type in uiId.
		/// </summary>
		public virtual ElementType Type
		{
			get
			{
				return ElementType.RootGroup;
			}
		}

		/// <summary>
		/// A node is public only when OwnerId equals PublicOwnerId.
		/// </summary>
		public virtual bool Public 
		{
			get
			{
				if (OwnerId == PublicOwnerId)
				{
					return true;
				}
				return false;
			}
		}
 
		/// <summary>
		/// Id is read-only, so derived classes set nId directly.
		/// </summary>
		protected int nId;
		public int Id 
		{
			get
			{
				return nId;
			}
		}

		//PTemplate inherits all attributes from PTree 
		protected string name = String.Empty;
		public virtual string Name 
		{
 			get
 			{
 				if (name == null)
 				{
 					name = string.Empty;
 				}
 				return name;
 			}

			set
			{
				needsToCommit = true;
				name = value;
			}
		}

		protected string description = String.Empty;
		public virtual string Description
		{
			get
			{
				if (description == null)
				{
					description = string.Empty;
				}
				return description;
			}
			set
			{
				needsToCommit = true;
				description = value;
			}
		}

		protected int ownerId = PublicOwnerId;
		public virtual int OwnerId 
		{
			get
			{
				return ownerId;
			}
			set
			{
				needsToCommit = true;
				ownerId = value;
			}
		}
		public virtual string Owner 
		{
			get
			{
				// An owner of 0 gives an empty name without calling Provisioner.
				if (OwnerId == 0)
				{
					return string.Empty;
				}
				return Provisioner.GetUserName(OwnerId);
			}
		}

		#region ----- Constructors and Destructors -----
		public PTree() : base()
		{
			nodeType = ElementNodeType.Unknown;
		}

		//internal so users can't use this constructor.  This is specifically for template_placeholder and template_included classes
		internal PTree(ElementNodeType type, int id, string name, string description, int ownerId) : base()
		{
			nodeType = type;
			nId = id;
			this.name = name;
			this.ownerId = ownerId;
			this.description = description;
		}

		public PTree(PTree tree)
		{
		}
		#endregion ----- Constructors and Destructors -----
 	}
}
