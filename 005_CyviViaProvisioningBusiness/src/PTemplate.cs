using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using CyviVia.Provisioning.Data;

namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// Instance of the business tree <Type>PTemplate</Type> element.
	/// </summary>
	///
	/// <remarks>
	/// Contains the methods necessary to create, read, and operate
	/// on an instance of the PTemplate business object.  The <Type>PTemplate</Type>
	/// object is the parent node of all nodes that make up the template.
	/// Each node can be a <Type>Section</Type>, <Type>Action</Type>, or
	/// <Type>Template_Included</Type> element.
	/// </remarks>
	///
	/// <seealso cref="PTree"/>
	/// <seealso cref="PSection"/>
	/// <seealso cref="PAction"/>
	/// <seealso cref="PTemplate_Placeholder"/>
	/// <seealso cref="PTemplate_Included"/>
	///
	/// <example>
	/// The following example shows how to create a <Type>PTemplate</Type> instance
	/// that represents a template that contains template description, operating systems,
	/// and template variables.
	///
	/// <code language="c#">
	/// PTemplate	template	= new PTemplate( <T>"Debug_template"</T>, <T>"Debugging template"</T>, 
	/// 													userIdn, <T>"PE-170001"</T>,
	/// 													<T>"WIN1.0SP2"</T> );
	/// try
	/// {
	/// 	template.Commit();
	/// 
	/// 	// Now using the template "Debug_template"
	/// 	template.Name =  <T>"Debug_template_1"</T>;
	/// 	template.Commit();
	/// 
	/// 	// Now using the new template "Debug_template_1"
	/// 	template.Name =  <T>"Production_template"</T>;
	/// 
	/// 	// Create a variable named <T>"debugfile"</T>
	/// 	template.AddVariable(	<T>"debugfile"</T>, 
	/// 											<T>@"\\pxserver\debug.log"</T>,
	/// 											PVariable.Transform.NONE );
	/// 	template.Commit();
	/// 
	/// 	// Now replace the contents of this template with the contents
	/// 	// of template "Foo" (<T>"Holy_Grail"</T>)
	/// 	ptree = PTemplate.GetTemplates( userIdn, 0, out ptreeList);
	/// 	if (ptree != null )
	/// 	{
	/// 		foreach( PTemplate holyGrail in ptreeList)
	/// 		{
	/// 			<T>if</T> (holyGrail.Name == <T>"Holy_Grail"</T>)
	/// 			{
	/// 				template.CopyActions(holyGrail);
	/// 				template.Commit();
	/// 			}
	/// 		}
	/// 	}
	/// 
	/// 	if (PXExec.Execute( PXServerStruct.ManagementSuite, 
	/// 			<T>"ISTOOLS -r Targets -machines DS-8500"</T>, 
	/// 			template.Name, <T>""</T>, <T>""</T>, <T>""</T>, <T>""</T>, <T>""</T>) == false)
	/// 	{
	/// 		Trace.WriteLine( <T>"Unable to schedule deployment to DS-8500."</T>);
	/// 	}
	/// }
	/// catch ( ProvisioningException exception)
	/// {
	///		Trace.WriteLine(exception.InputErrorContext);
	/// }
	/// catch ( Exception exception)
	/// {
	/// 	Trace.WriteLine(exception.Message);
	/// }
	/// </code>
	/// <b>Notes to Experts</b>
	/// 
	/// Each template that is not a child node of another template(s) has a 
	/// <Type>PTemplate</Type> node which is a child node of a root (fake) 
	/// <Type>PTemplate</Type> node.  This has the consequence that every 
	/// parent template one is a child of has at least one <Type>PTemplate</Type> 
	/// node.  It would be possible for one of these <Type>PTemplate</Type> nodes 
	/// to have a <Type>PAction</Type> action (not a <Type>PCondition</Type>)
	/// in its child tree.  However, the root (fake) <Type>PTemplate</Type> node is always 
	/// empty by definition.  In other words, all of the SectionIdn=1
	/// through SectionIdn=5 children of the root (fake) <Type>PTemplate</Type>
	/// node are empty by definition.
	/// </example>
	public class PTemplate :
		PTree, IComparable
	{
        private static PRollingLog _log = null;
        private static PRollingLog log
        {
            get
            {
                if (_log == null)
                {
                    _log = new PRollingLog("PTemplate");
                }
                return _log;
            }
        }


		protected bool			templateWasImported = false; // The user selected the import option 

		#region For serialization and importing XML

		// Templates and the XML used in Import/Export
		protected const string	TEMPLATE_XML_VERSION3		= "3";		// Manila
		protected const string	TEMPLATE_XML_VERSION4		= "4";		// Cozumel
		protected const string	CURRENT_VERSION				= TEMPLATE_XML_VERSION4;
		
		// XML element tag strings for serialization to/from PTemplate class

		public const string		templates_tagstr				= "templates";
		public const string		template_tagstr					= "template";
		public const string		desc_tagstr						= "description";
		public const string		prebootOs_tagstr				= "preboot-os";
		public const string		finalOs_tagstr					= "final-os";
		public const string		variables_tagstr				= "variables";
		public const string		includedTemplates_tagstr		= "included-templates";
		public const string		section_tagstr					= "section";

		// Section Defines for XML encoding
		public const string		SystemMigration_str             = "SystemMigration";
		public const string		PreOsInstall_str				= "PreOsInstall";
		public const string		OsInstallation_str				= "OsInstall";
		public const string		PostOsInstall_str				= "PostOsInstall";
		public const string		SystemConfiguration_str			= "SystemConfiguration";

		// XML attribute tag strings for serialization to/from PTemplate class
		public const string		id_attrstr						= "id";
		public const string		name_attrstr					= "name";
		public const string		version_attrstr					= "version";

		#endregion


		#region Public properties

		/// <value>
		/// The Read/Write property that represents the Globally Unique ID (GUID)
		/// that uniquely identifies the template.
		/// </value>
		public    string	Guid
		{
			get	
			{ 
				if ( guid == null )
				{
					// The first read creates and stores a guid, so a template that has never been
					// saved still exports and commits with a stable id.
					guid = System.Guid.NewGuid().ToString();
				}
				return guid; 
			}
			set
			{
				// The guid can be assigned only once, and only before the template has a database
				// Id; after that the value stays fixed so that exported references and duplicate
				// checks keep working.
				if ( guid == null && Id == 0 )
				{
					guid = value;
				}
			}
		}


		/// <value>
		/// The Read-Only collection property of <Type>PSection</Type> nodes
		/// that are the five standard sections of a template.  If the section
		/// does not exist, it is created.
		/// </value>
		public    override System.Collections.ArrayList Child
		{
			get 
			{
				if ( child == null || child.Count == 0 )
				{
					child	= ChildEx;
				}
				if ( updateVisibleChildren )
				{
					bool	sectionsModified	=	false;
					// The visible section list is rebuilt only when its length or section Ids no
					// longer line up position by position with the real sections; otherwise the
					// existing PSection objects are reused.
					if ( visibleChildren != null && visibleChildren.Count == child.Count )
					{
						for (int i = 0; i < visibleChildren.Count; i++) 
						{
							PSection	visS	= (PSection)visibleChildren[i];
							PSection	s		= (PSection)child[i];
							if ( visS.Id != s.Id )
							{
								sectionsModified	=	true;
								break;
							}
						}
					}
					else
					{
						sectionsModified	=	true;
					}
					if ( sectionsModified )
					{
						if ( PSection.GetSections( out visibleChildren, ref err ) )
						{
							foreach( PSection visS in visibleChildren )
							{
								visS.parent	= this;
							}
						}
						else
						{
							visibleChildren	=	new ArrayList();
						}
					}

					// Get a list of all the included templates Idns that must be filtered
					// out of the visible list.
					ArrayList	includedTemplateIdns	= new ArrayList();
					foreach( PTemplate_Included includedTemplate in IncludedTemplates )
					{
						includedTemplateIdns.Add( includedTemplate.ChildTemplateId);
					}
					// These are the Ids of the included templates. A placeholder for one of them
					// is hidden in a section unless that included template has actions in that
					// section.
					int[]		filterOutTemplateIdnArray	=	(int[])includedTemplateIdns.ToArray(typeof(int));

					// Copy the actions from the actual nodes into the visible node
					for (int i = 0; i < child.Count; i++) 
					{
						PSection	visS	= (PSection)visibleChildren[i];
						PSection	s		= (PSection)child[i];
						if ( visS.Id != s.Id )
						{
							// The copy stops at the first position where the Ids differ, because
							// the visible and real lists are assumed to be aligned by index.
							break;
						}
						
						// Build the list of nodes, PAction, PCondition, and PTemplate_Placeholder,
						// that will replace the contents of section visS
						ArrayList	visibleNodelist	= new ArrayList();
						bool[]		actionCountArray	= null;
						if ( filterOutTemplateIdnArray.Length > 0)
						{
							// actionCountArray[j] corresponds to filterOutTemplateIdnArray[j]. It
							// is only built when at least one template is included, and it is only
							// read inside the inner loop, which does not run when the array is
							// empty.
							actionCountArray	= TemplateDef.HasActionsInSection( filterOutTemplateIdnArray, s.Id );
						}
						foreach( PTree actionNode in s.Child)
						{
							bool	includeThisNode	= true;
							if ( actionNode.NodeType == ElementNodeType.Template_Placeholder)
							{
								PTemplate_Placeholder	placeholder	= (PTemplate_Placeholder)actionNode;
								for (int j = 0; j < filterOutTemplateIdnArray.Length; j++) 
								{
									if ( filterOutTemplateIdnArray.Length > 0 && filterOutTemplateIdnArray[j] == placeholder.IncludedTemplateId)
									{
										// A placeholder stays visible when its included template
										// contributes actions to this section. For example, if
										// included template 7 has no actions in PreOsInstall, its
										// placeholder there is dropped from the visible list but
										// kept in the real section.
										if ( actionCountArray[j] )
										{
											break;
										}
										else
										{
											includeThisNode	= false;
											break;
										}
									}
								}
							}
							if ( includeThisNode )
							{
								visibleNodelist.Add( actionNode );
							}
						}

						// Copy the new list into the visS section
						visS.Child	= visibleNodelist;
						foreach( PTree o in visS.Child )
						{
							o.parent	= visS;
						}
					}
					updateVisibleChildren	= false;
				}
				if ( visibleChildren == null )
				{
					visibleChildren	=	new ArrayList();
				}
				return visibleChildren; 
			}
		}



		/// <summary>
		/// The read-only collection property of <Type>PSection</Type> nodes
		/// that are the five standard sections of a template.  If the section
		/// does not exist, it will be sparse or doesn't exist at all.
		/// </summary>
		internal    System.Collections.ArrayList ChildEx
		{
			get 
			{
				if ( child == null || child.Count == 0 )
				{
					// Rebuilding the real children marks the visible copy as stale, so that the
					// next read of Child rebuilds it from the new nodes.
					updateVisibleChildren	= true;
					includedTemplates		= new ArrayList();
					ArrayList	list	= null;
					ArrayList	templateChildList		= null;
					bool		success	= PSection.GetSections( out child, ref err ) ;
					if ( success )
					{	foreach( PSection s in child )
						{
							s.parent	= this;
						}
					}
					// A template with Id 0 is not stored yet, so it gets the five empty sections
					// and nothing is read from the database.
					if ( success && Id > 0 )
					{
						success	= GetIncludedTemplates( Id, out templateChildList, ref err );
					}
					if ( success && Id > 0 )
					{
						foreach( PTemplate subTemplate in templateChildList)
						{
							PTemplate_Included	includedTemplate	=	new PTemplate_Included( Id, subTemplate.Id);
							if ( includedTemplate == null || includedTemplate.Id == 0 )
							{
								err	= includedTemplate.Error;
								success	= false;
								break;
							}
							includedTemplate.ChildTemplate	= subTemplate;
							includedTemplate.parent	= this;
							includedTemplates.Add( includedTemplate );
						}
					}
					if ( success && Id > 0 )
					{
						foreach( PSection s in child )
						{
							success	= GetActions( Id, s.Id, out list, ref err );
							if ( success )
							{
								s.Child	= list;
								foreach( PTree o in s.Child )
								{
									o.parent	= s;
									if ( o.NodeType == ElementNodeType.Template_Placeholder)
									{
										PTemplate_Placeholder	placeholder	= (PTemplate_Placeholder)o;
										foreach( PTemplate_Included includedTemplate in IncludedTemplates)
										{
											// Each placeholder is bound to the PTemplate_Included
											// object for the same child template, so that both
											// refer to one in-memory include.
											if ( placeholder.IncludedTemplateId == includedTemplate.ChildTemplateId )
											{
												placeholder.IncludedTemplate	= includedTemplate;
											}
										}
									}
								}
							}
						}
					}
				}
				if ( child == null )
				{
					updateVisibleChildren	= true;
					child	=	new ArrayList();
				}
				return child; 
			}
		}

		/// <value>
		/// The Read/Write property that represents the preboot operating system.
		/// This is the operating system being provisioned.  When an agent
		/// is being booted there isn't an operating sustem running to tell
		/// us what OS to upgrade or install.  The <Type>PXServer</Type>
		/// needs to tell the agent.
		/// </value>
		public    int		Preboot_OS		    {get{ return preboot_os;}set{needsToCommit = true; preboot_os=value;}}

		/// <value>
		/// The Read/Write property that represents the text version
		/// of the preboot operating system.
		/// </value>
		public    string	sPreboot_OS	    
		{
			get
			{
				String	preBootOsString	=	String.Empty;
				Array	val	= Enum.GetValues(typeof(PreBoot_Environments));
				foreach( int i in val )
				{
					if ( Preboot_OS == i)
					{
						preBootOsString	=	L10n.GetString(String.Format("Provisioning.PreBoot_Environments.{0}", ((PreBoot_Environments)Preboot_OS).ToString()));
						break;
					}
				}
				return preBootOsString;
			}
		}


		/// <value>
		/// The Read/Write property that represents the final operating system. This 
		/// is the operating system being provisioned.
		/// </value>
		public    int		Final_OS		    {get{ return final_os;}set{needsToCommit = true; final_os=value;}}

		/// <value>
		/// The Read-Only property that gets the path to the Windows
		/// boot loader for the PXServer.
		/// </value>
		public    string			PrebootPath		
		{
			get
			{
				return PXEServerStruct.TFTPWindowsBootloaderPath;
			}
		}
		
		public    int				FlattenedId
		{
			get{ return flattenedId;}
			set{flattenedId=value;needsToCommit=true;}
		}


		/// <value>
		/// The Read-Only property that gets the final OS family enum.
		/// </value>
		public    POSFamily			FinalOSFamily		
		{
			get
			{
				POSDef	osDef	= null;
				if ( !POSDef.GetOS( Final_OS, out osDef, ref err) )
				{
					return POSFamily.Unknown;
				}
				return osDef.Family;
			}
		}

		/// <value>
		/// The Read/Write property that gets the template's last
		/// modified date and time in UTC.
		/// </value>
		public System.DateTime LastModifiedUTC
		{
			get{return lastModifiedUTC;}
			set{needsToCommit = true; lastModifiedUTC = value;}
		}
		/// <value>
		/// The Read/Write property that gets the template's last
		/// modified date and time in local time and date.
		/// </value>
		public System.DateTime LastModifiedLocal
		{
			get	{return OleDbHelper.LocalTime(lastModifiedUTC);}
			set	{needsToCommit = true; lastModifiedUTC = value.ToUniversalTime();}
		}
		/// <value>
		/// The Read/Write property that gets the template's 
		/// frozen time and date in UTC.
		/// </value>
		public System.DateTime FrozenInTimeUTC
		{
			get	{return frozenInTimeUTC;}
			set{needsToCommit = true; frozenInTimeUTC = value;}
		}
		/// <value>
		/// The Read/Write property that gets the template's frozen
		/// time and date in local time and date.
		/// </value>
		public System.DateTime FrozenInTimeLocal
		{
			get	{return OleDbHelper.LocalTime(frozenInTimeUTC);}
			set{needsToCommit = true; frozenInTimeUTC = value.ToUniversalTime();}
		}

		/// <summary>
		/// This method returns true if the template has been frozen.
		/// </summary>
		public bool	IsFrozen()
		{
			return OleDbHelper.IsFrozen( FrozenInTimeUTC );
		}

		/// <value>
		/// The Read/Write property that represents the template's "previous" state.
		/// True, the template "in the database" has been deleted and stored in
		/// the Oubliette.  False, the template has not been deleted and is still
		/// in the database.
		/// </value>
		public bool			InOubliette			{get{return in_oubliette;}}

		/// <value>
		/// The Read to determine if a template has been locked.
		/// "Locked" is defined to mean that the template is frozen in time
		/// and can never be deleted.
		/// </value>
		public bool			Locked			{get{return OleDbHelper.IsFrozen( frozenInTimeUTC );}}

		/// <value>
		/// The read only property which returns an collection of PTemplate_Included objects
		/// one for each of the include templates.
		/// </value>
		/// <returns>
		/// An ArrayList object containing PTemplate_Included objects.
		/// </returns>
		public System.Collections.ArrayList	IncludedTemplates 
		{
			get
			{ 
				if ( includedTemplates == null )
				{
					// Reading ChildEx has the side effect of filling includedTemplates; the count
					// itself is not used.
					int	childCount	= ChildEx.Count;	// Force includedTemplates to be populated
				}
				if ( includedTemplates == null )
				{
					includedTemplates	= new ArrayList();
				}
				return includedTemplates; 
			}
		}

		/// <value>
		/// The Read only property which returns an collection of PVariable objects
		/// where is a account of a Template-level template data.
		/// </value>
		/// <returns>
		/// An ArrayList object containing PVariable objects.
		/// </returns>
		public System.Collections.ArrayList	Variables
		{
			get
			{
				bool	success = true;
				if ( variables == null && Id > 0 )
				{
					success	= PVariable.ReadAll( PVariable.Source_Type.Template, Id, out variables, ref err );
				}
				if ( variables == null || !success )
				{
					variables = new ArrayList();
				}
				return variables; 
			}
		}
		#endregion

		/// <value>
		/// The Read only property that determines if the template is capable
		/// of being committed to persistent data storage.
		/// </value>
		/// <returns>
		/// A bool, true if the template has the required contents to be
		/// commited to the database, otherwise false.  If the returned value
		/// is false then the err has the reason.
		/// </returns>
		public    override bool	ReadyToCommit	
		{
			get
			{
				// Only a template with pending changes can be ready; an unchanged template reports
				// false here even though it would be valid.
				bool retVal	= NeedsToCommit;
				
				// 1. You have to include templates that are included.
				if ( retVal )
				{
					foreach( PTemplate_Included includedTemplate in IncludedTemplates )
					{
						// An include whose ChildTemplateId is 0 points to a child that has not
						// been committed yet. The multi-pass commit loops rely on this check to
						// defer the parent until a later pass.
						if ( includedTemplate.ChildTemplateId == 0 )
						{
							err	= new PError( "L10n.Provisioning.Error.NotReadyToCommit", null, PBL.DEBUGLOC, err );
							retVal	= false;
							break;
						}
					}
				}

				// 2. All of the actions in the template have to be valid actions
				for ( int i = 0; retVal && i < this.ChildEx.Count; i++ )
				{
					PSection	section	= (PSection)ChildEx[i];
					for ( int j = 0; retVal && j < section.Child.Count; j++ )
					{
						PTree	node = (PTree)section.Child[j];
						if ( node.NodeType == ElementNodeType.Action )
						{
							PAction		action	= (PAction)node;
							// Verify that the action is valid for this template
							string	nameOfInvalidDescription;
							if ( !IsActionTypeValidForTemplate( action.ActionType, out nameOfInvalidDescription ))
							{
								err	= new PError( "L10n."+nameOfInvalidDescription, null, PBL.DEBUGLOC, err );
								retVal	= false;
							}
						}
					}
				}
				return retVal; 
			}
		}

		/// <value>
		/// The Read-Only property indicating whether or not the
		/// <Type>PTemplate</Type> requires commiting.
		/// </value>
		public	override bool	NeedsToCommit
		{
			get
			{
				bool	retVal	= needsToCommit;
				
				// The tree nodes will tell us if they have been modified.  We can
				// short circuit the IsChanged test to keep things moving faster.
				if ( retVal == false && orphan != null && orphan.Count > 0 )
				{
					retVal	= true;
				}
				if ( retVal == false )
				{
					foreach( PTemplate_Included includedTemplate in IncludedTemplates )
					{
						if ( includedTemplate.NeedsToCommit )
						{
							retVal	= true;
							break;
						}
					}
				}
				if ( retVal == false )
				{
					foreach( PSection	section in ChildEx)
					{
						if ( section.NeedsToCommit )
						{
							retVal	= true;
							break;
						}
					}
				}
				if ( retVal == false )
				{
					foreach( PVariable	variable in Variables )
					{
						if ( variable.NeedsToCommit )
						{
							retVal	= true;
							break;
						}
					}
				}
				return retVal; 
			}
		}

		/// <value>
		/// The Read-Only property that represents a collection of orphaned
		/// <Type>PTree</Type> items.
		/// </value>
		public ArrayList	Orphan			{get{ if ( orphan == null ) {orphan = new ArrayList();} return orphan;}}

		/// <value>
		/// The Read-Only property that represents a type of element.
		/// </value>
		public override PTree.ElementType Type	
		{
			get
			{
				// A template read at the top level or under a Database group is a real template;
				// under any other group type it is shown as a shortcut.
				if ( parent == null || parent.NodeType != ElementNodeType.Group 
					|| (parent.NodeType == ElementNodeType.Group && ((PGroup)parent).pnType == PresentationNode.Type.Database))
				{
					return ElementType.Template;
				}
				else
				{
					return ElementType.TemplateShortCut;
				}
			}
		}

		#region Protected and internal class members and methods
		protected string		guid;
		protected bool			updateVisibleChildren;
		protected ArrayList		visibleChildren;
		protected int			preboot_os;
		protected int			final_os;
		protected int			flattenedId;
		protected bool			in_oubliette;
		protected ArrayList		includedTemplates;
		protected ArrayList		variables;
		protected ArrayList		orphan;
		protected DateTime	lastModifiedUTC	= OleDbHelper.Epoch;
		protected DateTime	frozenInTimeUTC	= OleDbHelper.Epoch;

		#endregion

		#region Public class constructors

		/// <summary>
		/// Constructs a new <Type>PTemplate</Type> object.  Placeholder
		/// constructor used to create a new object on the fly.
		/// </summary>
		/// 
		/// <example>
		/// The following example shows how you create a <Type>PTemplate</Type>
		/// item.
		/// 
		/// <code language="c#">
		/// // Create a blank template
		/// PTemplate		newTemplate = new PTemplate();
		/// </code>
		/// </example>
		public PTemplate() : base()
		{
			// Simple constructor just initializes the references
			nId			= 0;
			flattenedId	= 0;
			Refresh();
		}

		/// <summary>
		/// Constructs a new <Type>PTemplate</Type> object.  Declares a
		/// <Type>PTemplate</Type> object by reading it from persistent
		/// data storage.
		/// </summary>
		///
		/// <param name="templateId">
		/// The Idn of the persistent storage <Type>PTemplate</Type> object.
		/// </param>
		/// 
		/// <example>
		/// The following example shows how you create a <Type>PTemplate</Type>
		/// item whose contents are defined in another object.
		/// 
		/// <code language="c#">
		/// PTemplate		anotherTemplate = new PTemplate(1);
		/// 
		/// // Now you can use the template
		/// </code>
		/// </example>
		public PTemplate( int templateId ) : base()
		{
			// Simple constructor just initializes the references
			nId		= templateId;
			Refresh();
		}


		/// <summary>
		/// Constructs a new <Type>PTemplate</Type> object from a <Type>TemplateDef</Type>.
		/// </summary>
		/// 
		/// <param name="templateDef">
		/// Contains the values that will be assigned to the new <Type>PTemplate</Type>
		/// object.
		/// </param>
		public PTemplate( TemplateDef templateDef )
			: base( ElementNodeType.Template, templateDef.TemplateIdn, templateDef.Name, templateDef.Description, templateDef.OwnerIdn)
		{
			this.frozenInTimeUTC	= templateDef.FrozenDateUTC;
			this.preboot_os			= templateDef.PrebootOS;
			this.final_os			= templateDef.FinalOS;
			this.lastModifiedUTC	= templateDef.LastModifiedDateUTC;
			this.in_oubliette		= templateDef.InOubliette;
			this.guid				= templateDef.LUID;
			this.flattenedId		= templateDef.FlattenedID;
		}


		/// <summary>
		/// Constructs a new <Type>PTemplate</Type> based on the values
		/// passed to the method.
		/// </summary>
		/// 
		/// <remarks>
		/// This constructor does not read anything from persistent data storage.
		/// Therefore, it should only be used by <Type>PTemplate</Type> methods
		/// that are creating an ArrayList of all templates that are readable.
		/// </remarks>
		/// 
		/// <example>
		/// The following example shows how you create a <Type>PTemplate</Type>
		/// object based on the values in the call.  Please see the class methods
		/// section of this document for more information.
		/// 
		/// <code language="c#">
		/// PTemplate		newTemplate = new PTemplate(com_id, comname,
		/// 				com_description, comUserdef_ind, com_os, 
		/// 				comPxsetup) ;
		/// </code>
		/// 
		/// </example>
		internal PTemplate(	int	id, string name, string description, int ownerId,
			int preboot_os, int final_os, DateTime lastModifiedDateUTC,
			DateTime frozenInTimeUTC, bool in_oubliette, string guid)
			: base( ElementNodeType.Template, id, name, description, ownerId)
		{
			this.preboot_os = preboot_os;
			this.final_os = final_os;
			this.lastModifiedUTC = lastModifiedDateUTC;
			this.frozenInTimeUTC = frozenInTimeUTC;
			this.in_oubliette = in_oubliette;
			this.guid = guid;
		}

		/// <summary>
		/// Constructs a new <Type>PTemplate</Type> object from an
		/// existing <Type>PTemplate</Type> instance in the database.
		/// <see cref="PTemplate(PTemplate,bool)" />
		/// </summary>
		/// <param name="template">
		/// The <Type>PTemplate</Type> to copy.
		/// </param>
		public PTemplate( PTemplate template) : this(template, false)
		{
		}

		/// <summary>
		/// <para>
		/// This constructor takes a <Type>PTemplate</Type> and it makes a clone
		/// from it.  The clone is just a <Type>PTemplate</Type> object in memory,
		/// not anything stored in the database yet.
		/// </para>
		/// <para>
		/// You might use a constructor like this to start the construction of
		/// a customized <Type>PTemplate</Type>.  For example, suppose
		/// that the user elects to provison a <Type>Machine</Type>, or <Type>Group</Type>
		/// with a template.  The selected template is not readily configured and
		/// needs a little customization.  The method Copy() creates a new
		/// template object that initially contains a duplicate of the entire contents
		/// of the <Type>PTemplate</Type> argument.
		/// </para>
		/// </summary>
		/// 
		/// <see cref="PTemplate(PTemplate,bool)" />
		/// 
		/// <param name="template">
		/// Reference to a <Type>PTemplate</Type> object that will be cloned.
		/// </param>
		/// 
		/// <example>
		/// The following example shows how you create a <Type>PTemplate</Type>
		/// object based on the values in the argument.  Please see the class methods
		/// section of this document for more information.
		/// 
		/// <code language="c#">
		/// PTemplate		clonedTemplate = new PTemplate( originalTemplate);
		/// 
		/// // Now you can use the cloned template
		/// </code>
		/// 
		/// </example>
		public PTemplate( PTemplate template, bool useLocked)
			: this(template, useLocked, false) 
		{
		}
		/// <summary>
		/// Copy constructor.
		/// </summary>
		/// <remarks>
		/// Use this constructor like you use other copy constructors.
		/// </remarks>
		/// <param name="template">The template to copy.</param>
		/// <param name="useLocked">Tells the function to set the copy's name as per the locked (or not) status of the original's name.</param>
		/// <param name="clearPasswords"></param>
		public PTemplate( PTemplate template, bool useLocked, bool clearPasswords)
		{
			nodeType = ElementNodeType.Template;
			if ( useLocked )
			{
				// With useLocked, the copy's name is derived from the source name and its
				// last-modified time; otherwise the current date and time are appended, which
				// keeps the copy from clashing with the source name.
				Name	=	Provisioner.GetNameForTemplate(template.Name, template.LastModifiedLocal);
			}
			else
			{
				Name	= template.Name + Provisioner.GetDateTimeStringForUIAppend();
			}
			Description	= template.Description;
			OwnerId		= template.OwnerId;

			Preboot_OS	= template.Preboot_OS;
			Final_OS	= template.Final_OS;

			LastModifiedUTC	= OleDbHelper.Epoch;
			FrozenInTimeUTC	= OleDbHelper.Epoch;
			// Nulling guid makes the copy generate a fresh guid when it is next read. The source
			// guid is kept in Other so the copy can still be traced to its origin.
			guid			= null;			// new guid because it is a new template
			other			= template.Guid;
			updateVisibleChildren	= true;

			// Adding included templates first also inserts one placeholder per section, and the
			// placeholder loop below then moves those placeholders to the source's positions.
			foreach ( PTemplate_Included includedTemplate in template.IncludedTemplates)
			{
				this.AddIncludedTemplate( includedTemplate.ChildTemplateId );
			}

			foreach( PSection section in template.ChildEx )
			{
				foreach( PTree node in section.Child )
				{
					if ( node.NodeType == ElementNodeType.Action)
					{
						PAction			action	= (PAction)node;
						PAction			clonedAction	= action.Clone();
						if ( clonedAction != null )
						{
							this.AddAction( clonedAction );
						}
						// The clone is appended at the end of its section and then moved to the
						// source's SectionOrder, so the copy keeps the source order.
						this.ReorderAction( clonedAction, action.SectionOrder);
					}
					if ( node.NodeType == ElementNodeType.Condition)
					{
						PCondition	condition	= (PCondition)node;
						PCondition	clonedCondition	= condition.Clone();
						if ( clonedCondition != null )
						{
							this.AddAction( clonedCondition );
						}
						this.ReorderAction( clonedCondition, condition.SectionOrder);
					}
					else if ( node.NodeType == ElementNodeType.Template_Placeholder)
					{
						PTemplate_Placeholder	placeholder	= (PTemplate_Placeholder)node;
						// Placeholders are not cloned; the one AddIncludedTemplate already created
						// in the matching section is located and reordered instead.
						foreach( PSection cloneSection in ChildEx)
						{
							if ( section.Id == cloneSection.Id )
							{
								foreach( PTree item in cloneSection.Child )
								{
									if ( item.NodeType == ElementNodeType.Template_Placeholder)
									{
										PTemplate_Placeholder	clonedPlaceholder	= (PTemplate_Placeholder)item;
										if ( clonedPlaceholder != null && clonedPlaceholder.IncludedTemplateId == placeholder.IncludedTemplateId)
										{
											this.ReorderAction( clonedPlaceholder, placeholder.SectionOrder);
											break;
										}
									}
								}
								break;
							}
						}
					}
				}
			}
		
			// Variables are cloned, not shared, so edits to the copy leave the source untouched.
			// clearPasswords is passed through to the variable clone.
			foreach(PVariable		variable in template.Variables)
			{
				AddVariable( variable.Clone(clearPasswords) );
			}
			// make a NeedsToCommit happen...
			needsToCommit = true;
		}

		#endregion

		#region Public class methods

		/// <summary>
		/// This overload searches every section's top-level nodes for the Id and reorders within
		/// the section where it is found; nodes nested inside conditions are not searched.
		/// </summary>
		public bool ReorderAction( int actionId, int desiredSectionOrder)
		{
			bool	success		= true;
			bool	actionFound	= false;
			foreach( PSection section in ChildEx )
			{
				foreach( PTree item in section.Child )
				{
					if ( item.Id == actionId)
					{
						success	= section.ReorderAction( item, desiredSectionOrder);
						actionFound	= true;
						break;
					}
				}
				if ( actionFound )
				{
					break;
				}
			}
			if ( !actionFound)
			{
				String	msg	= String.Format( " Action Id='{0}', Order='{1}'.", actionId, desiredSectionOrder);
				err	= new PError( "L10n.Provisioning.Error.UnableToReorderAction", null, PBL.DEBUGLOC+msg, err);
				success	= false;
			}
			return success;
		}

		public bool ReorderAction( PTree item, int desiredSectionOrder)
		{
			bool	success	= false;
			// Any reorder makes the visible copy stale, whether or not the section is found.
			updateVisibleChildren	= true;
			foreach(PSection section in ChildEx)
			{
				// The section is found through the item's own SectionId, so the item must already
				// carry the section it belongs to.
				if (((IPAction)item).SectionId == section.Id)
				{
					success	=	section.ReorderAction( item, desiredSectionOrder);
					break;
				}
			}
			return success;
		}

		/// <summary>
		/// Copy the contents of one <Type>PTemplate</Type> into another.
		/// </summary>
		/// <remarks>
		/// Like a template's primary key itself, the template's GUID too is copied.  This
		/// effectively turns this template into a duplicate of the one copied.
		/// </remarks>
		/// <param name="SoureTemplate">The template that this template will copy contents from.  Clears out this (dest) template first!</param>
		/// <returns>Nothing (and the function has no exceptions).</returns>
		public bool CopyActions( PTemplate SoureTemplate)
		{
			// Replicate the included templates
			foreach ( PTemplate_Included includedTemplate in SoureTemplate.IncludedTemplates)
			{
				this.AddIncludedTemplate( includedTemplate.ChildTemplateId );
			}

			// Copy the actions, sections and all ordering
			foreach( PSection section in SoureTemplate.ChildEx )
			{
				foreach( PTree node in section.Child )
				{
					if ( node.NodeType == ElementNodeType.Action)
					{
						PAction			action	= (PAction)node;
						PAction			clonedAction	= action.Clone();
						if ( clonedAction != null )
						{
							this.AddAction( clonedAction );
						}
						this.ReorderAction( clonedAction, action.SectionOrder);
					}
					if ( node.NodeType == ElementNodeType.Condition)
					{
						PCondition	condition	= (PCondition)node;
						PCondition	clonedCondition	= condition.Clone();
						if ( clonedCondition != null )
						{
							this.AddAction( clonedCondition );
						}
						this.ReorderAction( clonedCondition, condition.SectionOrder);
					}
					else if ( node.NodeType == ElementNodeType.Template_Placeholder)
					{
						PTemplate_Placeholder	placeholder	= (PTemplate_Placeholder)node;
						foreach( PSection cloneSection in ChildEx)
						{
							if ( section.Id == cloneSection.Id )
							{
								foreach( PTree item in cloneSection.Child )
								{
									if ( item.NodeType == ElementNodeType.Template_Placeholder)
									{
										PTemplate_Placeholder	clonedPlaceholder	= (PTemplate_Placeholder)item;
										if ( clonedPlaceholder != null && clonedPlaceholder.IncludedTemplateId == placeholder.IncludedTemplateId)
										{
											this.ReorderAction( clonedPlaceholder, placeholder.SectionOrder);
											break;
										}
									}
								}
								break;
							}
						}
					}
				}
			}
		
			// Copy the lists of template variables	- with flattened, has to include if inherited (can't sort it out here)
			foreach(PVariable		variable in SoureTemplate.Variables)
			{
				// Passwords are kept when variables are copied this way.
				AddVariable( variable.Clone(false) );
			}
			// make a NeedsToCommit happen...
			needsToCommit = true;

			return true;
		}

		/// <summary>
		/// This method adds the parameter <Type>item</Type> to the template.
		/// </summary>
		///
		/// <remarks>
		/// This method assumes the the <Type>PTemplate</Type> instance has been
		/// created, including being committed to persistent data storage.
		/// The method can add <Type>PAction</Type> and <Type>PTemplate_Placeholder</Type>
		/// objects to the template object, so you must pass both types in the
		/// call.  When the template is commited the <Type>item</Type> will be
		/// committed too.
		/// </remarks>
		///
		/// <param name="item">
		/// The <Type>PTree</Type> node that will be added to the instance of
		/// the <Type>PTemplate</Type> that is the subject of this call.
		/// </param>
		///
		/// <see cref="RemoveAction(PTree)" />
		/// 
		/// <example>
		/// The following example shows how you use the <Type>AddAction(PTree item)</Type>
		/// method.
		/// 
		/// <code language="c#">
		/// PAction	primaryPartition	= new PAction( com_id, 
		/// 																				"<T>DELETE_PARTITIONS</T>",
		/// 																				"<T>N/A</T>",
		/// 																				SectionType.DiskPrepSection);
		/// 
		/// template.AddAction( primaryPartition );
		/// template.Commit();
		/// </code>
		/// </example>
		public bool		AddAction(  PTree item )
		{
			bool	success			= true;
			updateVisibleChildren	= true;

			if ( success && item == null)
			{
				// Write the error log
				String	msg		=	String.Format( " Action Id='{0}'.", item.Id);
				err	= new PError( "L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC+msg, err);
                success	= false;
			}
			if ( success )
			{
				bool	addedToSection	=	false;
				// The node is stamped with this template's Id so that it is written under this
				// template on commit. For a template that is not saved yet the Id is 0, and Commit
				// restamps the node later.
				if ( item.NodeType == ElementNodeType.Action )
				{
					((PAction)item).TemplateId	= Id;
				}
				else if ( item.NodeType == ElementNodeType.Template_Placeholder )
				{
					PTemplate_Placeholder	ph	=	(PTemplate_Placeholder)item;
					ph.TemplateId				=	Id;
					// A placeholder read from XML has no included-template Id yet. It is bound to
					// the include whose Guid or Other matches, and both fields must be non-empty
					// for a match to count.
					if ( ph.IncludedTemplateId == 0 )
					{
						foreach( PTemplate_Included	i	in IncludedTemplates)
						{
							if ((ph.Guid.Length > 0 && ph.Guid.CompareTo(i.Guid) == 0) 
								|| (ph.Other.Length > 0 && ph.Other.CompareTo(i.Other) == 0) )
							{
								ph.IncludedTemplate	= i;
								break;
							}
						}
					}
				}
				else if ( item.NodeType == ElementNodeType.Condition )
				{
					((PCondition)item).TemplateId	= Id;
				}
				// verify that the section exists in the case of condition nodes
				foreach( PSection section in ChildEx )
				{
					// For a node inside a condition, SectionId holds the condition's Id, not a
					// section's, so when no section matches, the conditions are searched next.
					if (section.Id == ((IPAction)item).SectionId) // If the section we're adding to is already there, add to it normally
					{
						addedToSection	= true;
						success	=	section.AddAction(item);
						break;
					}
				}
				if ( !addedToSection )
				{
					foreach( PSection section in ChildEx )
					{
						foreach( PTree action in section.Child )
						{
							if ( action.Id == ((IPAction)item).SectionId && action.NodeType == ElementNodeType.Condition)
							{
								((PCondition)action).AddAction(item);
								addedToSection	= true;
							}
						}
					}
				}
				if ( success && !addedToSection )
				{
					// Anything that matches neither a section nor a condition goes into the first
					// section.
					success	= ((PSection)ChildEx[0]).AddAction(item);
				}
			}
			return success;
		}


		/// <summary>
		/// This method deletes the parameter <Type>item</Type> from the template.
		/// Remove is presumptive, that is, the caller does not need to know all
		/// of the permutations of action, placeholder, and condition available
		/// in the template.  If the template contains a <Type>PAction</Type> named
		/// <Type>DELETE_PARTITIONS</Type> then you could use a call like the
		/// example below to remove it.
		/// </summary>
		///
		/// <remarks>
		/// This method assumes the the <Type>PTemplate</Type> instance exists,
		/// including being committed to persistent data storage.
		/// The method can remove <Type>PAction</Type> and <Type>PTemplate_Placeholder</Type>
		/// objects from the template object, so you must pass both types in the
		/// call.  The template must be commited for the change to be commited to
		/// persistent data storage.
		/// </remarks>
		///
		/// <param name="item">
		/// The <Type>PTree</Type> node that will be deleted from the instance of
		/// the <Type>PTemplate</Type> that is the subject of this call.
		/// </param>
		///
		/// <see cref="AddAction(PTree)" />
		/// 
		/// <example>
		/// The following example shows how you use the <Type>RemoveAction(PTree item)</Type>
		/// method.
		/// 
		/// <code language="c#">
		/// PAction	primaryPartition	= new PAction( com_id,
		/// 											<T>DELETE_PARTITIONS</T>,
		/// 											<T>N/A</T>, SectionType.DiskPrepSection );
		/// 
		/// template.RemoveAction( primaryPartition );
		/// template.Commit();
		/// </code>
		/// </example>
		public bool		RemoveAction(  PTree item )
		{
			bool	success			= true;
			updateVisibleChildren	= true;
			if ( success && item == null)
			{
				// Write the error log
				String	msg		=	String.Format( " Action Id='{0}'.", item.Id);
				err	= new PError( "L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC+msg, err);
                success	= false;
			}
			if ( success )
			{
				foreach ( PSection section in ChildEx )
				{
					// verify that the section exists in the case of condition nodes
					if ( section.Id == ((IPAction)item).SectionId)
					{
						success	= section.RemoveAction( item );
						break;
					}
					// Conditions are searched only in sections visited before a section matches;
					// the loop breaks as soon as a matching section is found.
					foreach( PTree potentialCondition in section.Child)
					{
						if ( potentialCondition is PCondition )
						{
							success	= ((PCondition)potentialCondition).RemoveAction(item);
						}
					}
				}
			}
			// Only nodes already stored have an Id, so only those are queued for deletion on
			// commit; unsaved nodes are simply dropped.
			if ( success && item.Id != 0 )
			{
				Orphan.Add( item );
			}
			return success;
		}

		public override bool Commit()
		{
			err	=	null;
			// Nothing is written for an unchanged template, and err is reset first so that a stale
			// error from an earlier call is not returned with true.
			if ( !NeedsToCommit )
			{
				return true;
			}

			bool	success		= ReadyToCommit;
			if ( success )
			{
				try
				{
					OleDbHelper.BeginTransaction();

					if ( !success )
					{
						err	= new PError( null, null, PBL.DEBUGLOC, err);
					}
					if ( success && needsToCommit )
					{
						// Commit the template definition
						if ( Id == 0 )
						{
							int		entryIdn	= 0;
							// Empty names are rejected before any insert. The next checks reject a
							// second template with the same guid and the same owner, and then a
							// second template with the same name and the same owner.
							if ( success && Name == String.Empty)
							{
								String	msg		=	String.Format( " Unable to create record in PROV_TEMPLATE_DEF because name='{0}', description='{1}', and guid='{2}'.", Name, Description, Guid);
								err	= new PError( "L10n.Provisioning.Error.NameIsEmpty", null, PBL.DEBUGLOC+msg, err);
								success	= false;
							}
							// IAM-4454: Ensure that in this case, the callers of this function
							// (ImportXml, ImportXml2) generate a new template name by appending
							// hh:mm:ss.
							if( success)
							{
								// duplicate template LUIDs are no bueno
								TemplateDef lu = TemplateDef.Get( OwnerId, Guid);
								if( lu != null)
								{
									String msg = String.Format( " Duplicate template guid '{0}' for user '{1}'.", Guid, Provisioner.GetUserName(OwnerId));
									err = new PError( msg, null, PBL.DEBUGLOC+msg, err);
									success = false;
								}
							}
							if ( success )
							{
								if( null != TemplateDef.GetByOwnerAndTemplateName( OwnerId, Name ) )
								{
									err	= new PError( "L10n.Provisioning.Error.DuplicateTemplateName", null, PBL.DEBUGLOC, err);
									success	= false;
								}
								else
								{
									entryIdn	=	TemplateDef.InsertRow( OwnerId, Name, Description,
														Preboot_OS, Final_OS, DateTime.UtcNow,
														OleDbHelper.Epoch, false, Guid, flattenedId
														);

									success			=	OleDbHelper.IsGoodInsertReturnValue( entryIdn );
									if ( !success )
									{
										err	= new PError( "L10n.Provisioning.Error.DatabaseError",	"Failed to create template definition", PBL.DEBUGLOC, err);
									}
								}
							}

							// Commit the relationship between this template and its parent,
							// ... which is always the root template by definition.
							if ( success )
							{
								// New templates are always attached under the root template, whose
								// Id is 0, as the class remarks describe.
								int		rootId	= 0;
								TemplateRelationship	templateRelationship	=	new TemplateRelationship( rootId, entryIdn);
								success	=	templateRelationship.Add();
								if ( !success )
								{
									String	msg		=	String.Format( " Unable to create record in PROV_TEMPLATE_REL for parent='{0}', child='{1}'.", rootId, entryIdn);
									err	= new PError( "Failed to create template relation",	null, PBL.DEBUGLOC+msg, err);
								}
							}

							if ( success )
							{
								// Cache the Idn of the new persistent data storage
								nId	= entryIdn;
							}
						}
						else if ( Id > 0 )
						{
							if ( success && Name == String.Empty)
							{
								String	msg		=	String.Format( " Unable to modify record in PROV_TEMPLATE_DEF because name='{0}', description='{1}', and guid='{2}'.", Name, Description, Guid);
								err	= new PError( "L10n.Provisioning.Error.NameIsEmpty", null, PBL.DEBUGLOC+msg, err);
								success	= false;
							}

							TemplateDef	templateDef	= null;
							if ( success )
							{
								templateDef	= TemplateDef.Get(Id);
								if ( templateDef == null )
								{
									err	= new PError( "L10n.Provisioning.Error.InvalidTemplate", null, PBL.DEBUGLOC, err);
									success	= false;
								}
							}
							if ( success )
							{
								templateDef.Name			= Name;
								templateDef.Description		= Description;
								templateDef.PrebootOS		= Preboot_OS;
								templateDef.FinalOS			= Final_OS;
								templateDef.FlattenedID		= FlattenedId;
								// The Epoch value means the last-modified time was not set, and
								// then the stored value is left unchanged.
								if ( LastModifiedUTC != OleDbHelper.Epoch )
								{
									templateDef.LastModifiedDateUTC	= LastModifiedUTC;
								}

								int		returnValue	= templateDef.Write(); 
								if ( !OleDbHelper.IsValidIdnRange( returnValue ) )
								{
									err	= new PError( "L10n.Provisioning.Error.DatabaseError", "Could not modify record", PBL.DEBUGLOC, err);
									success	= false;
								}
							}
						}
						if ( success )
						{
							// This flag is cleared before the group shortcut is created further
							// down; the group step can reach this template again, and a set flag
							// would make it commit a second time.
							needsToCommit	= false;	// Be sure to set this or you will recurse when you commit the group item
						}
					}

					// An imported template first has its stored contents purged, and that happens
					// after the definition row is written but before variables, included templates
					// and sections are committed, so the new content is written into an emptied
					// template.
					if ( success && templateWasImported)
					{
						success			=	PurgeContents();
						templateWasImported	= false;
					}
					// Delete any actions that have been removed from the template
					if ( success && orphan != null )
					{
						foreach( PObject o in orphan )
						{
							bool		deleted = o.Delete();
							if ( ! deleted )
							{
								err	=	new PError(null, null, PBL.DEBUGLOC, o.Error);
								success	= false;
							}
						}
						if ( success )
						{
							// The list is cleared only when every deletion succeeded, so a failed
							// commit keeps the pending deletions for the next try.
							orphan	= null; // All of the members of a collection are in the orphaned previously
						}
					}
					if ( success )
					{
						foreach (PVariable variable in Variables )
						{
							if( variable.Id == 0)
							{
								// Variables and included templates created before the template had
								// an Id take it now that the definition row exists.
								variable.EntryIdn = Id;
							}
							if( variable.NeedsToCommit && !variable.Commit())
							{
								String	msg		= String.Format( " Template variable Name={0}, Value={1}.", variable.Name, variable.Value);
								err	= new PError(null, null, PBL.DEBUGLOC+msg, variable.Error);
								success	= false;
							}
						}
					}
					if ( success )
					{
						foreach (PTemplate_Included includedTemplate in IncludedTemplates )
						{
							if( includedTemplate.Id == 0)
							{
								includedTemplate.ParentTemplateId = Id;
							}
							if ( ! includedTemplate.Commit() )
							{
								String	msg		= String.Format( " Included template Name={0}, Guid={1}", includedTemplate.Name, includedTemplate.Guid);
								err	= new PError(null, null, PBL.DEBUGLOC+ msg, includedTemplate.Error);
								success	= false;
							}
						}
					}
					if ( success && child != null )
					{
						foreach (PSection section in ChildEx )
						{
							foreach( PTree node in section.Child )
							{
								// Nodes added before the first commit carry TemplateId 0; each one
								// is restamped with the real Id before its section writes it.
								if ( node.NodeType == ElementNodeType.Action && ((PAction)node).TemplateId != Id )
								{
									((PAction)node).TemplateId	= Id;
								}
								else if ( node.NodeType == ElementNodeType.Template_Placeholder && ((PTemplate_Placeholder)node).TemplateId != Id )
								{
									((PTemplate_Placeholder)node).TemplateId	= Id;
								}
								else if ( node.NodeType == ElementNodeType.Condition && ((PCondition)node).TemplateId != Id )
								{
									((PCondition)node).TemplateId	= Id;
								}
							}

							if ( ! section.Commit() )
							{
								String	msg		= String.Format( " Section Id='{0}'.", section.Id);
								err	= new PError(null, null, PBL.DEBUGLOC+ msg, section.Error);
								success	= false;
							}
						}
					}
					// The group shortcut is checked and created only when a parent group is set.
					// The group must belong to the same owner and be of type Database or
					// DynamicAccount.
					if ( ParentGroupId > 0 )
					{
						// Commit the group item
						PGroup			pGroup = null;
						if ( success )
						{
							if ( parentGroupId > 0 )
							{
								success	= PGroup.Read( parentGroupId, out pGroup, ref err);
							}
							if ( !success || parentGroupId < 0 )
							{
								String	msg		= String.Format( " Parent group Id={0}.", parentGroupId);
								err	= new PError( "L10n.Provisioning.Error.InvalidParentGroup", null, PBL.DEBUGLOC+msg, err);
								success	= false;
							}
						}
					
						if ( success && pGroup != null )
						{
							if ( pGroup.OwnerId != ownerId
								|| (pGroup.pnType != PresentationNode.Type.Database && pGroup.pnType != PresentationNode.Type.DynamicAccount) )
							{
								String	msg		= String.Format( " Parent group Id={0}.", parentGroupId);
								err	= new PError( "L10n.Provisioning.Error.InvalidParentGroup", null, PBL.DEBUGLOC+msg, err);
								success	= false;
							}
						}

						if ( success && parentGroupId > 0 )
						{
							success	= CreateShortcut( Id, parentGroupId, ref err );
						}
					}
				}
				catch ( Exception exception)
				{
	                log.Log(PRollingLog.logLevel.ERROR, "Exception {0}", exception);
					err	= new PError( null, null, PBL.DEBUGLOC+exception.Message, err);
					success	= false;
				}
				finally
				{
					// The transaction is always committed in the finally block, including after a
					// failure or an exception, so any partial writes stay in place; success
					// reports the outcome.
					OleDbHelper.CommitTransaction();
				}
			}
			if ( !success )
			{
				String		msg		=	String.Format( " Template Name={0}, Guid={1}.", Name, Guid);
				err	= new PError( null, null, PBL.DEBUGLOC+msg, err);
			}
			return success;
		}

		/// <summary>
		/// Locate the record in the PROV_ACTION_PARM that is the enigmatic value between
		/// generic/version-specific action, and see if it's still valid in the context of this template.
		/// For example, you can't put an NT kickstart action in a Linux template. The caller is
		/// expected to set element n of the err argument with a useful Error.
		/// </summary>
		/// <param name="actionType">The identifier into the table PROV_ACTION_DEF for the action type.</param>
		/// <param name="nameOfInvalidDescription">A string which can come back with an identifier for the reason of the validation failure. The identifier is a Global's string resources identifier.  Use L10n.GetString with nameOfInvalidDescription as an argument to get a meaningful string.</param>
		/// <returns>a bool, True if the item can be committed. False otherwise.</returns>
		internal bool IsActionTypeValidForTemplate( int actionType, out string nameOfInvalidDescription )
		{
			err	= null;
			nameOfInvalidDescription	= String.Empty;
			bool	success			= true;
			POSDef	finalOS			= null;

			// A final OS of 0 means none is set. In that case finalOS stays null, and the
			// OS-family rules below treat the template as not Windows, Linux or Mac.
			if ( Final_OS != 0 )
			{
				if ( !POSDef.GetOS( Final_OS, out finalOS, ref err) )
				{
					finalOS	= null;
				}
			}

			// 1. Cannot use certain actions with certain System environments (e.g. Pre-OS, PostOS)
			if( Preboot_OS == 0)
			{
				// These action types are rejected when no preboot environment is set.
				if( actionType == 5 ||
					actionType == 21)
				{
					success		=	false;
					nameOfInvalidDescription	= "Provisioning.Error.InvalidActionForPEenvironment";
				}
			}
			
			// 2. Cannot use certain actions with certain Final OS's (e.g. Linux)
			if ( finalOS == null || finalOS.Family != POSFamily.Windows )
			{
				// These action types need a Windows final OS.
				if(	actionType == 11	||
					actionType == 16	||
					actionType == 14	|| 
					actionType == 15)
				{
					success		=	false;
					nameOfInvalidDescription	= "Provisioning.Error.InvalidActionForFinalOS";
				}
			}

			// 3. Cannot use certain actions with certain Final OS's (e.g. Windows, Macintosh)
			if ( finalOS == null || (finalOS.Family != POSFamily.Windows && finalOS.Family != POSFamily.Linux && finalOS.Family != POSFamily.Mac) )
			{
				if(	actionType == 4 ||
					actionType == 8 )
				{
					success		=	false;
					nameOfInvalidDescription	= "Provisioning.Error.InvalidActionForFinalOS";
				}
			}

			if ( finalOS == null || (finalOS.Family != POSFamily.Windows && finalOS.Family != POSFamily.Mac) )
			{
				if(	actionType == 4 ||
					actionType == 8 )
				{
					success		=	false;
					nameOfInvalidDescription	= "Provisioning.Error.InvalidActionForFinalOS";
				}
			}

			return success;
		}
		
		
		/// <exception cref="System.Exception">
		/// Thrown by OleDbCommand.ExecuteNonQuery() and .CommandText
		/// </exception>
		protected bool	PurgeContents()
		{
			bool		success 		= true;

			if ( Id > 0 )
			{

				try
				{
					OleDbHelper.BeginTransaction();

					if ( !success )
					{
						err	= new PError( null, null,PBL.DEBUGLOC, err);
					}
					System.Collections.ArrayList	list	= null;
					if ( success )
					{
						PSection.GetSections( out list, ref err);
						for (int i = 0; success && (list != null && i < list.Count); i++ )
						{
							PSection		section	= (PSection)list[i];
							// Nodes nested in a condition are stored with the condition's Id in
							// place of a section Id, so their order rows are deleted first and
							// then the condition itself.
							ActionOrder[]	actionOrders	= PAction.ActionOrder_Get( Id, section.Id);
							if ( actionOrders != null )
							{
								foreach( ActionOrder actionOrder in actionOrders )
								{
									if ( actionOrder.EntryType == FlowEntryType.If )
									{
										ActionOrder[]	conditionalActions	= PAction.ActionOrder_Get( Id, actionOrder.FlowEntryIdn);
										if ( conditionalActions != null )
										{
											foreach( ActionOrder conditionalAction in conditionalActions )
											{
												success	= conditionalAction.Delete();
												if ( !success )
												{
													String		msg		=	String.Format( " Unable to delete record from PROV_ACTION_ORDER where PROV_ACTION_ORDER_IDN='{0}'.", conditionalAction.FlowEntryIdn);
													err	= new PError( "L10n.Provisioning.Error.UnableToModifyTemplate", null, PBL.DEBUGLOC+msg, err);
												}
											}
										}
										success	= PCondition.Delete( actionOrder.FlowEntryIdn, ref err );
									}
									else
									{
										success	= actionOrder.Delete();
										if ( !success )
										{
											String		msg		=	String.Format( " Unable to delete record from PROV_ACTION_ORDER where PROV_ACTION_ORDER_IDN='{0}'.", actionOrder.FlowEntryIdn);
											err	= new PError( "L10n.Provisioning.Error.UnableToModifyTemplate", null, PBL.DEBUGLOC+msg, err);
										}
									}
								}
							}
						}
					}
					if ( success )
					{
						// Only the relationships where this template is the parent are removed;
						// the row that links it under the root is left for Delete to remove.
						TemplateRelationship[]	types	= TemplateRelationship.ReadAllUsingParentIdn( Id );
						for (int i = 0; success && (types != null && i < types.Length); i++ )
						{
							TemplateRelationship	temp	= types[i];

							success	= temp.Delete();
							if ( !success )
							{
								String		msg		=	String.Format( " Unable to delete record from PROV_TEMPLATE_REL where PARENT_TEMPLATE_DEF_IDN='{0}' and PROV_TEMPLATE_DEF_IDN='{1}'.", temp.ParentTemplateIdn, temp.ChildTemplateIdn);
								err	= new PError( "L10n.Provisioning.Error.UnableToModifyTemplate", null, PBL.DEBUGLOC+msg, err);
							}
						}
					}
					if ( success )
					{
						VariableDef[]		types	= PVariable.VariableDef_Get( VariableType.Template, Id);
						for (int i = 0; success && (types != null && i < types.Length); i++ )
						{
							VariableDef		temp	= types[i];
							success	= temp.Delete();
							if ( !success )
							{
								String		msg		=	String.Format( " Unable to delete record from PROV_VARIABLE_DEF where PROV_VARIABLE_DEF_IDN='{0}'.", temp.VariableDefIdn);
								err	= new PError( "L10n.Provisioning.Error.UnableToModifyTemplate", null, PBL.DEBUGLOC+msg, err);
							}
						}
					}
				}
				catch ( Exception e )
				{
					err	= new PError( "L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC+e.Message, err);
					success	= false;
				}
				finally
				{
					OleDbHelper.CommitTransaction();
				}
			}
			return success;
		}
		
		/// <exception cref="System.Exception">
		/// Thrown by OleDbCommand.ExecuteNonQuery() and .CommandText
		/// </exception>
		public override bool	Delete()
		{
			// Always reset the err.  This method's err parameter will contain the
			// reason if the call fails.
			PError			err	= null;
			
			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;

			// Delete works from the stored state, so unsaved in-memory edits are discarded before
			// anything is removed.
			Refresh();		// Use the database as the common denominator

			if ( Id > 0 )
			{
				try
				{
					OleDbHelper.BeginTransaction();

					if ( success )
					{
						TemplateGrouping.RemoveTemplateReferences( Id );
					}
					if ( success )
					{
						// A frozen template is never removed; it is moved to the oubliette, which
						// keeps it as the Locked property promises.
						if ( IsFrozen() )
						{
							TemplateDef			templateDef	=	TemplateDef.Get(Id);
							if (templateDef == null || templateDef.TemplateIdn != Id )
							{
								String		msg		=	String.Format( " Unable to find record in PROV_TEMPLATE_DEF where PROV_TEMPLATE_DEF_IDN='{0}'.", Id);
								err	= new PError( "L10n.Provisioning.Error.InvalidTemplate", null, PBL.DEBUGLOC+msg, err);
								success	= false;
							}
							else
							{
								success	=	templateDef.ThrowInOublietteDB();
							}
						}
						else
						{
							if ( success )
							{
								// Delete the sections that we've added
								success	= PurgeContents();
								if ( !success)
								{
									err	= base.err;
								}
							}
							if ( success )
							{
								// Delete the relationship between this template and its parent,
								// ... which is always the root template by definition.
								TemplateRelationship	templateRelationship	=	
													new TemplateRelationship(0, Id);

								if ( templateRelationship != null ) 
								{ 
									templateRelationship.Delete();
								}
							}
							if ( success )
							{
								success	= TemplateDef.DeleteRow( Id );
								if ( !success )
								{
									String		msg		=	String.Format( " Unable to delete record in PROV_TEMPLATE_DEF where PROV_TEMPLATE_DEF_IDN='{0}'.", Id);
									err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+msg);
								}
							}
						}
					}
					if ( success )
					{
						// On success the Id is set to 0, so the Refresh below clears every field
						// and the object becomes a blank template.
						nId	= 0;
					}
				}
				catch ( Exception exception )
				{
					err	= new PError( "L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC+exception.Message);
					success	= false;
				}
				finally
				{
					// Make sure that we commit the log.
					OleDbHelper.CommitTransaction();
				}
			}
			else
			{
				nId		= 0;
			}
			if ( Id == 0 )
			{
				Refresh();		// Use the database as the common denominator
			}
			if ( !success )
			{
				base.err	= new PError( "L10n.Provisioning.Error.UnableToDeleteTemplate", null,PBL.DEBUGLOC, err);
			}
			return success;
		}

		/// <exception cref="System.Exception">
		/// Thrown by OleDbCommand.ExecuteReader();
		/// </exception>
		public override void	Refresh()
		{
			nodeType	= ElementNodeType.Template;
			needsToCommit	= false;
			bool	success		= true; 
			if ( Id > 0 )
			{
				// base.Refresh sets the Id to 0, so the requested Id is kept here and put back
				// only if the definition row is found.
				int		inputTemplateId	=	nId;
				nId						=	0;
				base.Refresh();	// Sets the Id to 0, so reset it when then method
								// returns if success

				TemplateDef			templateDef	= null;
				if ( success )
				{
					try
					{
						// Always read using the database
						templateDef	=	TemplateDef.Get( inputTemplateId );
						if ((templateDef == null ) || (templateDef.TemplateIdn != inputTemplateId))
						{
							String		msg		=	String.Format( " Template Id='{0}' is not in the PROV_TEMPLATE_DEF database table.", inputTemplateId);
							err	= new PError( "L10n.Provisioning.Error.InvalidTemplate", null, PBL.DEBUGLOC+msg, err);
							success	= false;
						}
						else
						{
							nId				= templateDef.TemplateIdn;
							name				= templateDef.Name;
							description			= templateDef.Description;
							ownerId				= templateDef.OwnerIdn;
							preboot_os			= templateDef.PrebootOS;
							final_os			= templateDef.FinalOS;
							lastModifiedUTC		= templateDef.LastModifiedDateUTC;
							frozenInTimeUTC		= templateDef.FrozenDateUTC;
							in_oubliette		= templateDef.InOubliette;
							guid				= templateDef.LUID;
							flattenedId			= templateDef.FlattenedID;
						}
					}
					catch ( NullReaderException exception )
					{
						String		m	= exception.ToString();	// just to have somewhere to
					}
					catch ( Exception exception )
					{
						String		m	= exception.ToString();	// set a breakpoint
					}
				}
			}
			// A missing row or a template that was never saved leaves a blank template with the
			// public owner and the Epoch dates.
			if ( Id == 0 || !success)
			{
				nId						= 0;
				child					= null;	// If we ever add something to child, make sure we reset it.
				description				= String.Empty;
				err						= null;
				final_os				= 0;
				frozenInTimeUTC			= OleDbHelper.Epoch;
				guid					= null;
				includedTemplates		= null;
				in_oubliette			= false;
				lastModifiedUTC			= OleDbHelper.Epoch;
				name					= String.Empty;
				orphan					= null;
				other					= null;
				ownerId					= PublicOwnerId;
				parentGroupId			= 0;
				pparent					= null;
				preboot_os				= 0;
				variables				= null;
				uiid					= null;
			}
			return;
		}

		public ImportRet ImportXml( string templateXml, Dictionary<string, string> tempPasswordCache)
		{
			// Verify that the caller has the right to provision
			bool		success	= true;
			bool		inputNeeded 	= false;

			if ( success )
			{
				success	= PUser.ValidateProvisioningCreateRight( ref err );
			}
			XmlDocument	xmldoc			=	null;
			XmlNode		node			=	null;
			if ( success )
			{
				success					=	false;
				xmldoc					=	new XmlDocument();
				xmldoc.LoadXml(templateXml);
				// The root may be a templates wrapper or a single template element; only the first
				// template inside it is imported.
				node					=	xmldoc.SelectSingleNode( "/" );
				if ( node != null )
				{
					node				=	node.FirstChild;
					if ( node != null )
					{
						if ( node.Name == templates_tagstr )
						{
							node		=	node.FirstChild;
						}
						if ( (node != null) && (node.Name == template_tagstr) )
						{
							success		=	true;
						}
					}
				}
				if ( !success )
				{
					String		msg		=	String.Format( " Unexpected XML tag '{0}'.", node.Name);
					err	= new PError( "<templates>.", null, PBL.DEBUGLOC + msg, err);
				}
			}
			PTemplate		template	= null;
			if ( success )
			{
				// Parsing goes into a separate template object that has no Id, so nothing stored
				// is purged here and this instance changes only if the parse and the checks
				// below succeed.
				template	= new	PTemplate();
				ImportRet		ret	= template.ImportXml2( node.OuterXml, tempPasswordCache );
				if ( ret == ImportRet.Failed )
				{
					err	= template.Error;
					success	= false;
				}
				else if ( ret == ImportRet.SucceededButInputRequired)
				{
					inputNeeded	= true;
				}
			}
			if ( success )
			{
				foreach ( PTemplate_Included includedTemplate in template.IncludedTemplates )
				{
					// Included templates are not imported here; each one must already exist for
					// this owner with the guid given in the XML, and is then bound to that row.
					TemplateDef		tdef	= TemplateDef.Get(OwnerId, includedTemplate.Guid);
					if ( tdef == null )
					{
						String		msg		= String.Format(" Unable to locate a required included template UserId='{0}, Guid='{1}' in the database.", OwnerId, includedTemplate.Guid);
						err	= new PError( String.Format("{0}.", includedTemplate.Guid), null, PBL.DEBUGLOC + msg, err);
						success	= false;
						break;
					}
					includedTemplate.ChildTemplateId = tdef.TemplateIdn;
					includedTemplate.Guid = tdef.LUID;
					PTemplate_Placeholder	ph	= null;
					foreach( PSection section in template.ChildEx )
					{
						if ( !success)
						{
							break;
						}
						success	= false;
						foreach( PTree actionNode in section.Child)
						{
							if ( actionNode.NodeType == ElementNodeType.Template_Placeholder )
							{
								ph	= (PTemplate_Placeholder)actionNode;
								// The placeholder is matched by Other, which the export set to the
								// included template's position and name, not by guid.
								if ( ph.Other == includedTemplate.Other )
								{
									ph.Guid = includedTemplate.Guid;
									ph.IncludedTemplate = includedTemplate;
									success	= true;
									break;
								}
							}
						}
						if ( !success )
						{
							err	= new PError( String.Format("'{0}'.<template-placeholder>.", includedTemplate.Other), null, PBL.DEBUGLOC, err);
						}
					}
				}
			}
			if ( success )
			{
				// Assign the new property values
				updateVisibleChildren	= true;
				// The imported sections, included templates and variables are taken over from the
				// scratch template, so this instance then holds the parsed content under its own
				// Id; the name is kept unless this instance has no database row yet.
				child					= template.ChildEx;
				description				= template.Description;
				final_os				= template.Final_OS;
				frozenInTimeUTC			= OleDbHelper.Epoch;
				includedTemplates		= template.IncludedTemplates;
				in_oubliette			= false;
				lastModifiedUTC			= OleDbHelper.Epoch;
				if ( nId == 0)
				{
					name					= template.Name;
				}
				orphan					= null;
				other					= null;
				preboot_os				= template.Preboot_OS;
				variables				= template.Variables;
				// Setting this makes the next Commit purge the stored actions, relationships and
				// variables before it writes the imported ones, so old and new content are not
				// mixed.
				templateWasImported		= true;
				needsToCommit			= true;
			}

			return Importer.MapImportRet(success, inputNeeded);
		}

		/// <exception cref="System.Exception">
		/// Thrown by OleDbCommand.ExecuteReader();
		/// </exception>
		internal ImportRet ImportXml2( string templateXml, Dictionary<string, string> tempPasswordCache)
		{
			// The flag is set before the purge, so the commit that follows also purges, even when
			// this object was reused.
			templateWasImported		= true;
			bool	success		= true;
			bool	inputNeeded	= false;
			try
			{
				OleDbHelper.BeginTransaction();
				if ( !success )
				{
					err	= new PError( null, null, PBL.DEBUGLOC, err);
				}
				if ( success )
				{
					success	= PUser.ValidateProvisioningCreateRight( ref err );
				}

				if ( success )
				{
					// The stored actions, relationships and variables are deleted at the start of
					// the parse. A failure later on still commits the deletes in the finally
					// block.
					success	= PurgeContents();
				}

				if ( success )
				{
					child					= null;		// Force rebuilding
					includedTemplates		= null;		// Force rebuilding
				}

				// Get a collection of OSDefs ready to use for validating Template OS
				ArrayList		finalOsDefs	= null;
				if ( success )
				{
					success	= POSDef.GetAllOSDef( out finalOsDefs, ref err);
				}
				if ( success )
				{
					XmlDocument				xmldoc			= new XmlDocument();
					xmldoc.LoadXml(templateXml);
					
					
					// Handle the template element
					XmlNode					node			= xmldoc.SelectSingleNode(template_tagstr);
					if ( node != null )
					{
						foreach( XmlAttribute attribute in node.Attributes)
						{
							if ( attribute.Name == name_attrstr )
							{
								this.Name	= attribute.Value;
							}
							else if ( attribute.Name == id_attrstr )
							{
								this.Other	= attribute.Value;
							}
							else if ( attribute.Name == version_attrstr && attribute.Value != TEMPLATE_XML_VERSION3 && attribute.Value != TEMPLATE_XML_VERSION4)
							{
								err	= new PError( String.Format(L10n.GetString("Provisioning.Error.XmlAttribute"), version_attrstr), null, PBL.DEBUGLOC, err);
								success	= false;
							}
						}
						node	= node.FirstChild;
				

						while( success && node != null )
						{
							if ( node.Name == desc_tagstr )
							{
								this.Description				= node.InnerText;
							}
							else if ( node.Name == prebootOs_tagstr )
							{
								// The value -1 marks a name that matches no PreBoot_Environments
								// member; the comparison with enum names is case-sensitive.
								this.Preboot_OS	= -1;
								foreach( String preboot_os_str in Enum.GetNames(typeof(PreBoot_Environments)))
								{
									if ( preboot_os_str == node.InnerText )
									{
										this.Preboot_OS	= (int)Enum.Parse(typeof(PreBoot_Environments), preboot_os_str);
										break;
									}
								}
								if ( this.Preboot_OS == -1 )
								{
									err	= new PError( String.Format("'{0}'.", node.OuterXml), null, PBL.DEBUGLOC, err);
									success	= false;
								}
							}
							else if ( node.Name == finalOs_tagstr )
							{
								// We need to resolve the name, type, family, version,
								// vendor, and architecure to an existing valid OS.
								XmlNode		osProperty					= null;
								String		name						= null;
								String		type						= null;
								String		family						= null;
								String		vendor						= null;
								String		major_ver					= null;
								String		minor_ver					= null;
								String		architecture				= null;
								for ( osProperty = node.FirstChild; success && osProperty != null; osProperty = osProperty.NextSibling )
								{
									if ( osProperty.Name == name_attrstr )
									{
										name						= osProperty.InnerText;
									}
									else if ( osProperty.Name == "type-id" )
									{
										type						= osProperty.InnerText;
									}
									else if ( osProperty.Name == "family-id" )
									{
										family						= osProperty.InnerText;
									}
									else if ( osProperty.Name == "vendor-id" )
									{
										vendor						= osProperty.InnerText;
									}
									else if ( osProperty.Name == "major-ver" )
									{
										major_ver					= osProperty.InnerText;
									}
									else if ( osProperty.Name == "minor-ver" )
									{
										minor_ver					= osProperty.InnerText;
									}
									else if ( osProperty.Name == "architecture" )
									{
										architecture				= osProperty.InnerText;
									}
								}
								this.Final_OS	= 0;
								foreach( POSDef osDef in finalOsDefs)
								{
									// The final OS is resolved by comparing the text of all six
									// properties with each known OS. A property missing from the
									// XML stays null and matches nothing, so Final_OS stays 0 and
									// the import fails.
									if ( osDef.Type.ToString().CompareTo( type) == 0 )
									{
										if ( osDef.Family.ToString().CompareTo( family) == 0)
										{
											if ( osDef.Vendor.ToString().CompareTo( vendor) == 0 )
											{
												if ( osDef.MajorVersion.ToString().CompareTo( major_ver) == 0)
												{
													if ( osDef.MinorVersion.ToString().CompareTo( minor_ver) == 0)
													{
														if ( osDef.Architecture.ToString().CompareTo( architecture) == 0)
														{
															this.Final_OS	= osDef.OSID;
															break;
														}
													}
												}
											}
										}
									}
								}
								if ( Final_OS == 0 )
								{
									err	= new PError( String.Format("'{0}'.", node.OuterXml), null, PBL.DEBUGLOC, err);
									success	= false;
								}
							}
							else if ( node.Name == includedTemplates_tagstr )
							{
								for ( XmlNode tempInc = node.FirstChild; success && tempInc != null; tempInc = tempInc.NextSibling )
								{
									if ( tempInc.Name == template_tagstr )
									{
										PTemplate_Included	includedTemplate	= new PTemplate_Included();
										if ( includedTemplate != null )
										{
											success	= includedTemplate.ImportXml( tempInc.OuterXml );
											if ( success )
											{
												this.IncludedTemplates.Add( includedTemplate );
											}
											else
											{
												err	= includedTemplate.Error;
											}
										}
									}
								}
							}
							else if ( node.Name == variables_tagstr )
							{
								foreach ( XmlNode variableElementNode in node.ChildNodes )
								{
									if ( variableElementNode.NodeType == XmlNodeType.Element )
									{
										PVariable		variable	= PVariable.ImportXml( (XmlElement)variableElementNode, PVariable.Source_Type.Template, this.Id );
										if ( variable != null )
										{
											this.AddVariable( variable );
										}
									}
								}
							}
							// This one is also tricky, we need to construct new actions
							// at the appropriate section, different than the one provided
							// by the XmlDocument object.
							else if ( node.Name ==  section_tagstr )
							{
								int		id	=	0;
								foreach( XmlAttribute  attribute in node.Attributes)
								{
									if ( attribute.Name == id_attrstr )
									{
										// The section id is mapped by position: the five known
										// names map to SectionOrder 0 through 4. OsInstallation is
										// accepted as an older spelling of OsInstall. An unknown
										// name leaves id at 0.
										foreach( PSection section in Child)
										{
											if (section.SectionOrder == 0 && attribute.Value == SystemMigration_str)
											{
												id	= section.Id;
											}
											else if (section.SectionOrder == 1 && attribute.Value == PreOsInstall_str)
											{
												id	= section.Id;
											}
											else if (section.SectionOrder == 2 && (attribute.Value == "OsInstallation" || attribute.Value == OsInstallation_str))
											{
												id	= section.Id;
											}
											else if (section.SectionOrder == 3 && attribute.Value == PostOsInstall_str)
											{
												id	= section.Id;
											}
											else if (section.SectionOrder == 4 && attribute.Value == SystemConfiguration_str)
											{
												id	= section.Id;
											}
										}
									}
								}

								for ( XmlNode action = node.FirstChild; success && action != null; action = action.NextSibling )
								{
									if ( action.Name ==  "action" )
									{
										PAction		operation	= new PAction();
										if ( operation != null )
										{
											ImportRet		ret	= operation.ImportXml( action.OuterXml, tempPasswordCache );
											if ( ret == ImportRet.Failed )
											{
												err	= operation.Error;
												success	= false;
											}
											else
											{
												if ( ret == ImportRet.SucceededButInputRequired)
												{
													inputNeeded	= true;
												}
												// SectionId is set after the action is parsed,
												// because AddAction uses it to pick the target
												// section.
												operation.SectionId	= id;
												success	= AddAction( operation );
											}
										}
									}
									// See IAM-1131 for why it's necessary to select included templates by their Other field, not by their Guid.
									else if ( action.Name ==  "template-placeholder" )
									{
										PTemplate_Placeholder		operation	= new PTemplate_Placeholder();
										if ( operation != null )
										{
											ImportRet ret	= operation.ImportXml( action.OuterXml );
											if ( ret == ImportRet.Failed )
											{
												err	= operation.Error;
												success	= false;
											}
											else
											{
												operation.SectionId	= id;
												success	= AddAction( operation );
												if ( ret == ImportRet.SucceededButInputRequired)
												{
													inputNeeded	= true;
												}
											}
										}
									}
									else if ( action.Name == "condition")
									{
										PCondition	operation	= new PCondition();
										if ( operation != null )
										{
											ImportRet ret	= operation.ImportXml( action.OuterXml, tempPasswordCache );
											if ( ret == ImportRet.Failed )
											{
												err	= operation.Error;
												success	= false;
											}
											else
											{
												operation.SectionId	= id;
												success	= AddAction( operation );
												if ( ret == ImportRet.SucceededButInputRequired)
												{
													inputNeeded	= true;
												}
											}
										}
									}
								}
							}
							node	= node.NextSibling;
						}
					}
				}
			}
			catch ( Exception e )
			{
				err	= new PError( "L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC+e.Message, err);
				success	= false;
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}
			if ( !success )
			{
				err	= new PError( String.Format(L10n.GetString("Provisioning.Error.TemplateNameIs"), Name), null,PBL.DEBUGLOC, err);
			}
			return Importer.MapImportRet(success, inputNeeded);
		}

		/// <summary>
		/// Exports a reference to this template, its id and name, as a template
		/// element appended to the parent element or to the document.
		/// </summary>
		/// <param name="xmldoc">The document that creates the element.</param>
		/// <param name="xmlParent">The parent element, or null to append to the document.</param>
		/// <returns>Returns true for success, false otherwise.</returns>
		public bool		ExportXmlReference( XmlDocument xmldoc, XmlElement xmlParent )
		{
			bool	success	= true;
			try
			{
				XmlElement		node	= xmldoc.CreateElement(template_tagstr);
				XmlHelper.AddXmlAttribute(node, id_attrstr, Guid);
				XmlHelper.AddXmlAttribute(node, name_attrstr, Name);
				if ( xmlParent == null )
				{
					xmldoc.AppendChild(node);
				}
				else
				{
					xmlParent.AppendChild(node);
				}
			}
			catch ( XmlException )
			{
				success	= false;
			}
			return success;
		}
		
		#region XML Export Strategy
		// Given a XML Element Node that represents the PTemplate, the PTemplate Type will fill in
		// the appropriate values for the XML serialization.

		/// <summary>
		/// Exports an instance of a <Type>PTemplate</Type> as an XML defined string.
		/// </summary>
		/// 
		/// <param name="templateXml">
		/// The returned XML string.
		/// </param>
		/// 
		/// <returns>
		/// Returns <Type>true</Type> for success, false otherwise.  If this method fails,
		/// the reason is in the err[0] element.
		/// </returns>
		public bool		ExportXml( out string templateXml, ref Dictionary<string, string> tempPasswordCache )
		{
			templateXml				= String.Empty;
			XmlDocument		xmldoc	= new XmlDocument();
			XmlElement		node	= xmldoc.CreateElement(template_tagstr);
			XmlElement		element;

			string				xml	= null;
			bool success			= true;
			if(success)
			{
				success	= PUser.ValidateProvisioningIsVisibleRight( ref err );
			}

			POSDef		finalOS	= null;
			if ( success && Final_OS > 0 )
			{
				success	= POSDef.GetOS( Final_OS, out finalOS, ref err);
				if ( finalOS == null )
				{
					String		msg		=	String.Format( " Template's final OS Id='{0}' is missing in the PROV_OPERATINGSYSTEM_DEF database table.", Final_OS);
					err	= new PError( "L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC+msg, err);
					success	= false;
				}
			}

			if ( success )
			{
				// The outermost elements in an XML
				XmlHelper.AddXmlAttribute(node, id_attrstr, Guid);
				XmlHelper.AddXmlAttribute(node, name_attrstr, Name);
				XmlHelper.AddXmlAttribute(node, version_attrstr, CURRENT_VERSION);
				element = XmlHelper.CreateXmlElement(xmldoc, desc_tagstr, Description);
				node.AppendChild(element);
				element = XmlHelper.CreateXmlElement(xmldoc, prebootOs_tagstr, ((PreBoot_Environments)Preboot_OS).ToString());
				node.AppendChild(element);
			}
			if ( success && finalOS != null && finalOS.ExportXml(out xml) )
			{
				XmlElement		finalOSNode	=	xmldoc.CreateElement(finalOs_tagstr);
				finalOSNode.InnerXml			=	xml;
				node.AppendChild(finalOSNode);
			}

			if ( success && Variables.Count > 0 )
			{
				XmlElement		variablesNode	=	xmldoc.CreateElement( variables_tagstr );
				foreach( PVariable	variable	in	Variables )
				{
					element						=	variable.ExportXml(xmldoc);
					variablesNode.AppendChild(element);
				}
				node.AppendChild(variablesNode);
			}

			// Handle the included templates
			if ( success && IncludedTemplates.Count > 0 )
			{
				element				=	xmldoc.CreateElement(includedTemplates_tagstr);
				StringBuilder	sb	= new StringBuilder();
				for ( int i = 0; i < IncludedTemplates.Count; i++ )
				{
					PTemplate_Included	includedTemplate	= (PTemplate_Included)IncludedTemplates[i];
					// Other is set to the position counted from 1 plus the name, for example
					// 2-BaseImage for the second include. Import matches placeholders to includes
					// through this value.
					includedTemplate.Other	= String.Format("{0}-{1}", i + 1, includedTemplate.Name);
					success				=	includedTemplate.ExportXml( out xml );
					if ( success )
					{
						sb.Append( xml );
					}
					else
					{
						err	= new PError( null, null,PBL.DEBUGLOC, includedTemplate.Error);
						break;
					}
				}
				if ( success )
				{
					element.InnerXml	= sb.ToString();
				}
				node.AppendChild(element);
			}

			if ( success )
			{
				foreach( PSection section in ChildEx )
				{
					// Each section is given its XML id name before any section is written; an
					// unknown section enum fails the export before any section element exists.
					SectionType	sectionType	=	(SectionType)section.BusinessEnum;
					switch( sectionType )
					{
						case SectionType.SystemMigrationSection:
							section.Other=SystemMigration_str; break;
						case SectionType.PreOSPrepSection:
							section.Other=PreOsInstall_str; break;
						case SectionType.OSInstallSection:
							section.Other=OsInstallation_str; break;
						case SectionType.PostOSPrepSection:
							section.Other=PostOsInstall_str; break;
						case SectionType.SystemConfigurationSection:
							section.Other=SystemConfiguration_str; break;
						default:
							String	msg		= String.Format( " Unexpected section enum='{0}'.", section.BusinessEnum);
							err	= new PError( "L10n.Provisioning.Error.InvalidXml", null, PBL.DEBUGLOC+msg, err);
							success	= false;
							break;
					};
				}
				foreach( PSection section in ChildEx )
				{
					if ( !success )
					{
						break;
					}
					XmlElement		sectionElement		=	xmldoc.CreateElement(section_tagstr);
					node.AppendChild(sectionElement);
					
					XmlHelper.AddXmlAttribute(sectionElement, id_attrstr, section.Other);
					XmlHelper.AddXmlAttribute(sectionElement, name_attrstr, section.Name);

					element		= XmlHelper.CreateXmlElement(xmldoc, desc_tagstr, section.Description);
					sectionElement.AppendChild(element);

					foreach( PTree node2 in section.Child )
					{
						if ( !success )
						{
							break;
						}
						element = null;
						if ( node2.NodeType == ElementNodeType.Action )
						{
							PAction	action	= (PAction)node2;
							element	= action.ExportXml(xmldoc, ref tempPasswordCache);
						}
						else if ( node2.NodeType == ElementNodeType.Template_Placeholder )
						{
							PTemplate_Placeholder	placeholder	= (PTemplate_Placeholder)node2;
							element	= placeholder.ExportXml(xmldoc);
						}
						else if ( node2.NodeType == ElementNodeType.Condition)
						{
							PCondition	condition	= (PCondition)node2;
							element	= condition.ExportXml(xmldoc, ref tempPasswordCache);
						}
						if ( element != null )
						{
							sectionElement.AppendChild(element);
						}
						else
						{
							// A node type the exporter does not know fails the whole export, so no
							// node is silently left out.
							success	= false;
						}
					}
				}
				templateXml			=	node.OuterXml;
			}
			if ( !success )
			{
				err	= new PError( String.Format(L10n.GetString("Provisioning.Error.TemplateNameIs"), Name), null,PBL.DEBUGLOC, err);
				err	= new PError( "L10n.Provisioning.Error.InvalidXml", null, PBL.DEBUGLOC, err);
			}
			return success;
		}
		#endregion

		/// <summary>
		/// This method adds a new <Type>PVariable</Type> to the collection of template variables,
		/// if it exists it is overwritten.
		/// </summary>
		///
		/// <remarks>
		/// This method can be useful for programmatically adding additional
		/// <Type>PVariable</Type> items to the collection of template variables.
		/// The template must be commited to persist the new template variable values.
		/// </remarks>
		///
		/// <param name="newVar">
		/// The <Type>PVariable</Type> that is to be added to the collection of
		/// template variables.
		/// </param>
		///
		/// <see cref="AddVariable(string,string,PVariable.Transform)" />
		///
		/// <example>
		/// The following example shows how you can use the <Type>AddVariable(string name, string value, PVariable.Transform transfromType)</Type> 
		/// method to create and add a new template variable.
		/// 
		/// <code language="c#">
		/// template.AddVariable(	<T>"debugfile"</T>, 
		/// 						<T>@"\\pxserver\debug.log"</T>, 
		/// 						PVariable.Transform.NONE );
		/// </code>
		///
		/// </example>
		public bool AddVariable(PVariable newVar)
		{

			// Reading Variables first makes sure the variables field is filled, so the direct adds
			// to variables below do not go to a null list.
			for ( int i = 0; i < Variables.Count; i++ )
			{
				PVariable	variable	= (PVariable) Variables[i];
				if ( variable.Name == newVar.Name )
				{
					// A variable with the same name is replaced in place and keeps its position;
					// names are compared case-sensitively.
					Variables[i]	= newVar;	// destroys the old variable
					newVar			= null;	// because we don't want to add it twice
					break;
				}
			}
			if ( newVar != null )
			{
				variables.Add( newVar );
			}
			needsToCommit = true;

			return true;
		}

		/// <summary>
		/// This method adds a new <Type>PVariable</Type> to the collection of template variables.
		/// </summary>
		///
		/// <remarks>
		/// This method can be useful for programmatically adding additional
		/// <Type>PVariable</Type> items to the collection of template variables.
		/// The template must be commited to persist the new template variable values.
		/// </remarks>
		///
		/// <param name="name">
		/// A <Type>string</Type> that represents the name of the new template
		/// variable to be added to the collection of template variables.
		/// </param>
		///
		/// <param name="value">
		/// A <Type>string</Type> that represents the default or substitute value if
		/// the substitution fails.  It is the string that is substituted for the
		/// value placeholder.
		/// </param>
		///
		/// <param name="transformType">
		/// Whether the value of the variable should be transformed to a hexadecimal representation.
		/// </param>
		///
		/// <see cref="AddVariable(PVariable)" />
		public bool AddVariable( string name, string Value, PVariable.Transform transformType )
		{
			// If it exists overwrite, otherwise add it.
			foreach ( PVariable i in Variables)
			{
				if ( i.Name == name )
				{
					i.Value	= Value;
					i.TransformType	= transformType;
					// Updating an existing variable copies that variable's own dirty flag to the
					// template.
					NeedsToCommit	= i.NeedsToCommit;
					return true;
				}
			}

			PVariable		variable	= PVariable.getInstance( PVariable.Source_Type.Template, Id, name, Value, transformType);
			variables.Add( variable );
			NeedsToCommit = true;

			return true;
		}

		/// <summary> 
		/// This method removes a <Type>PVariable</Type> with the given name from
		/// the collection of template variables ( if it exists ).
		/// </summary>
		///
		/// <remarks>
		/// This method can be useful for removing additional
		/// <Type>PVariable</Type> items from the collection of template variables.
		/// The template must be commited to persist the change to the server.
		/// </remarks>
		///
		/// <param name="name">
		/// A <Type>string</Type> that represents the name of the variable to be
		/// removed from the collection of template variables.
		/// </param>
		///
		/// <example>
		/// The following example shows how you can use the <Type>AddVariable(string name)</Type> 
		/// method to remove an existing template variable.
		/// 
		/// <code language="c#">
		/// template.RemoveVariable(	<T>"debugfile"</T> );
		/// </code>
		///
		/// </example>
		public bool RemoveVariable(string name)
		{
			foreach( PVariable	variable in Variables )
			{
				if ( variable.Name	== name )
				{
					// The removed variable is queued in the orphan list, so that Commit deletes
					// its stored row.
					Orphan.Add( variable );
					variables.Remove(variable);
					needsToCommit	= true;
					break;
				}
			}

			return true;
		}

		/// <summary>
		/// Adds a template to the current template.
		/// </summary>
		/// 
		/// <param name="childTemplateId">
		/// The id of the template to be included.
		/// </param>
		/// 
		/// <returns>
		/// <c>true</c> if the template is successfully added, <c>false</c> otherwise.
		/// </returns>
		public bool		AddIncludedTemplate( int childTemplateId )
		{
			bool success	=	true;

			if ( success)
			{
				success	=	PUser.ValidateProvisioningCreateRight( ref err );
			}
			if ( success )
			{
				// Including the same child twice is rejected.
				foreach ( PTemplate_Included includedTemplate in IncludedTemplates)
				{
					if ( includedTemplate.ChildTemplateId == childTemplateId )
					{
						err	= new PError( "L10n.Provisioning.Error.TemplateAlreadyIncluded", null, PBL.DEBUGLOC, err);
						success	= false;
						break;
					}
				}
			}

			if ( success )
			{
				PTemplate_Included	includedTemplate	= new PTemplate_Included();
				if ( includedTemplate != null )
				{
					updateVisibleChildren	= true;
					includedTemplate.ParentTemplateId = Id;
					includedTemplate.ChildTemplateId = childTemplateId;

					IncludedTemplates.Add( includedTemplate );

					// One placeholder is added to every section for the new include. The visible
					// Child later hides the placeholders in sections where the include has no
					// actions.
					foreach( PSection section in ChildEx )
					{
						PTemplate_Placeholder	placeholder	= new PTemplate_Placeholder();
						if ( placeholder != null )
						{
							placeholder.SectionId = section.Id;
							placeholder.IncludedTemplateId = childTemplateId;
							placeholder.IncludedTemplate = includedTemplate;
							AddAction( placeholder );
						}
						else
						{
							success	= false;
						}
					}
				}
				else
				{
					success	= false;
				}

				if ( !success )
				{
					err	= new PError( "L10n.Provisioning.Error.MemoryAllocation", null, PBL.DEBUGLOC, err);
				}
			}

			return success;
		}

		/// <summary>
		/// Removes an included template from the current parent template.
		/// </summary>
		/// 
		/// <param name="childTemplateId">
		/// The id of the child template.
		/// </param>
		/// 
		/// <returns>
		/// <c>true</c> if the template is successfully removed, <c>false</c> otherwise.
		/// </returns>
		public bool RemoveIncludedTemplate( int childTemplateId )
		{
			bool	success	= true;

			if ( success)
			{
				success	=	PUser.ValidateProvisioningCreateRight( ref err );
			}

			PTemplate_Included includedTemplate	=	null;
			if ( success )
			{
				success	= false;
				foreach ( PTemplate_Included potentialIncludedTemplate in IncludedTemplates)
				{
					if ( potentialIncludedTemplate.ChildTemplateId == childTemplateId )
					{
						includedTemplate	=	potentialIncludedTemplate;
						IncludedTemplates.Remove( potentialIncludedTemplate );
						// The include and each of its placeholders are queued for deletion; only
						// the first matching placeholder in each section is removed.
						Orphan.Add( potentialIncludedTemplate );
						success		= true;
						break;
					}
				}
			}
			if ( success )
			{
				foreach( PSection section in ChildEx )
				{
					foreach( PTree actionNode in section.Child )
					{
						if ( actionNode.NodeType == ElementNodeType.Template_Placeholder && ((PTemplate_Placeholder)actionNode).IncludedTemplateId == includedTemplate.ChildTemplateId)
						{
							updateVisibleChildren	= true;
							section.RemoveAction( actionNode );
							Orphan.Add( actionNode );
							break;
						}
					}
				}
			}

			return success;
		}

		/// <summary>
		/// Returns a <Type>PTemplate</Type> instance that is the work product of flattening
		/// this instance of a <Type>PTemplate</Type>.
		/// 
		/// Since this function can be interrupted in the middle, it should not be called
		/// within an existing transaction. If called within a transaction, this function 
		/// will throw a nested transaction exception.
		/// </summary>
		///
		/// <param name="templateId">
		/// The database id into persistent data storage that contains the identifier
		/// of the <Type>PTemplate</Type>.
		/// </param>
		///
		/// <returns>
		/// Returns a new instance of a <Type>PTemplate</Type> object that has all of its
		/// included templates expanded.
		/// </returns>
		///
		public static bool	Flatten( int templateId, out PTemplate flattenedTemplate, ref PError err)
		{
			// Always reset this up-front to avoid invalid data polution
			flattenedTemplate	= null;

			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}

			try
			{
				OleDbHelper.BeginTransaction();

				if ( !success )
				{
					err	= new PError( null, null,PBL.DEBUGLOC, err);
				}
				if ( success )
				{
					success	= PUser.ValidateProvisioningCreateRight( ref err );
				}
				if ( success )
				{
					// PFlatten builds and stores the flattened copy; an Id of 0 on the result
					// counts as failure.
					flattenedTemplate	= PFlatten.Flatten( templateId);
					if ( flattenedTemplate == null || flattenedTemplate.Id == 0 )
					{
						String		msg		= String.Format(" Unable to flatten template Id='{0}'.", templateId);
						err	= new PError( "L10n.Provisioning.Error.UnableToFlattenTemplate", null, PBL.DEBUGLOC+msg, err);
						success	= false;
					}
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			finally
			{
				// Make sure that we commit the log.
				OleDbHelper.CommitTransaction();
			}

			return success;
		}

		/// <summary>
		/// Returns a <Type>PTemplate</Type> instance that is the work product of flattening
		/// this instance of a <Type>PTemplate</Type>.
		/// 
		/// Since this function can be interrupted in the middle, it should not be called
		/// within an existing transaction. If called within a transaction, this function 
		/// will throw a nested transaction exception.
		/// </summary>
		///
		/// <param name="templateId">
		/// The database id into persistent data storage that contains the identifier
		/// of the <Type>PTemplate</Type>.
		/// </param>
		///
		/// <param name="ownerId">
		/// The database Id into persistent data storage that contains the user.
		/// </param>
		///
		/// <returns>
		/// Returns a new instance of a <Type>PTemplate</Type> object that has all of its
		/// included templates expanded.
		/// </returns>
		///
		public static bool	Flatten( int templateId, int ownerId, out PTemplate flattenedTemplate, ref PError err)
		{
			// Always reset this up-front to avoid invalid data polution
			flattenedTemplate	= null;

			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}

			try
			{
				OleDbHelper.BeginTransaction();

				if ( !success )
				{
					err	= new PError( null, null,PBL.DEBUGLOC, err);
				}
				if ( success )
				{
					success	= PUser.ValidateProvisioningCreateRight( ref err );
				}
				if ( success )
				{
					flattenedTemplate	= PFlatten.Flatten( templateId, ownerId );
					if ( flattenedTemplate == null || flattenedTemplate.Id == 0 )
					{
						err	= new PError( "L10n.Provisioning.Error.UnableToFlattenTemplate", null, PBL.DEBUGLOC, err);
						success	= false;
					}
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			finally
			{
				// Make sure that we commit the log.
				OleDbHelper.CommitTransaction();
			}

			return success;
		}



		/// <summary>
		/// Engages a flag in the template to preserve it in a set-in-time replication state.
		/// </summary>
		///
		/// <param name="templateId">
		/// The <Type>PTemplate</Type> that is to become frozen.
		/// </param>
		///
		/// <param name="err">
		/// Returns a <Type>PError</Type> instance if the error condition indicated by
		/// the returned <Type>bool</Type> is genuine.  Please see the code sample for
		/// an example of how to use this parameter.
		/// </param>
		/// 
		/// <returns>
		/// Returns true on success, false on failure.  If the method returns false,
		/// you should be able to inspect the <Type>PProvError</Type>
		/// structure by looking at the err[x].ErrorQueue where x < err.Length.
		/// </returns>
		///
		public static bool	Freeze( int templateId, ref PError err)
		{
			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success		= true;
			if ( !success)
			{
				return false;
			}
			
			try
			{
				if ( success )
				{
					success	= PUser.ValidateProvisioningCreateRight( ref err );
				}
				if ( success )
				{
					// Freeze does not open a transaction of its own here, unlike the other static
					// operations.
					success	= PFrozen.Freeze( templateId );
					if ( !success )
					{
						err	= new PError( "L10n.Provisioning.Error.UnableToFreezeTemplate", null, PBL.DEBUGLOC, err);
					}
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			return success;
		}

		/// <summary>
		/// Create an exact replica of this template, but create it all under a different owner,
		/// usually for exporting or moving from one instance to another and usually with the
		/// Clone, sure to give it a few extra attributes (specially including FlattenedId = TemplateId we were cloned from)
		/// </summary>
		/// 
		/// <remarks>
		/// This uses recursion to walk down all the included templates and thusly we need a
		/// secondary function that this one calls.  You can use this method to create a Flattened
		/// version of the template you clone, if you add FlattenedId = inputTemplateId before you
		/// commit the template you are cloning over (where inputTemplateId is the 3rd argument
		/// to this function).
		/// </remarks>
		/// 
		/// <param name="inputTemplateId">
		/// The <Type>PTemplate</Type> that is to be cloned.
		/// The clone.
		/// </param>
		/// 
		/// <param name="err">
		/// Returns a <Type>PError</Type> instance if the error condition indicated by
		/// the returned <Type>bool</Type> is genuine.  Please see the code sample for
		/// an example of how to use this parameter.
		/// </param>
		/// 
		/// <returns>
		/// Returns true on success, false on failure.  If the method returns false,
		/// you should be able to inspect the <Type>PProvError</Type>
		/// structure by looking at the err[x].ErrorQueue where x < err.Length.
		/// </returns>
		/// 
		public static bool	CloneAll( int inputTemplateId, int ownerId, out int clonedTemplateId, ref PError err)
		{
			// Always reset this up-front to avoid invalid data polution
			clonedTemplateId	= 0;

			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;

			if ( !success)
			{
				return false;
			}
			
			try
			{
				OleDbHelper.BeginTransaction();

				if ( !success)
				{
					err	= new PError( null, null,PBL.DEBUGLOC, err);
				}
				PTemplate				inputTemplate		= null;
				if ( success )
				{
					inputTemplate = new PTemplate(inputTemplateId);
					if ( inputTemplate == null )
					{
						err	= new PError( "L10n.Provisioning.Error.MemoryAllocation", null, PBL.DEBUGLOC, err);
						success	= false;
					}
				}
				ArrayList				parentList			= null;
				if ( success )
				{
					success		= GetDescendantTemplates( inputTemplateId, out parentList, ref err);
				}
				if ( success)
				{
					// The input template is appended after its descendants, so it is the last
					// entry; CloneAll relies on that position.
					parentList.Add( inputTemplate );
				}

				ArrayList				clonedTemplates	= new ArrayList();
				if ( success )
				{
					foreach( PTemplate parentTemplate in parentList)
					{
						// The last entry in parentList is the input template itself, added after
						// its descendants. It is always cloned so that the root goes to the new
						// owner. A descendant is cloned only when it is private to some other
						// owner; public templates and templates the new owner already holds are
						// reused as they are.
						if ( parentTemplate == (PTemplate)parentList[parentList.Count-1]	// If the root node, reassign the ownerId (MM-2888)
						 || ( parentTemplate.OwnerId != PublicOwnerId && parentTemplate.OwnerId != ownerId) )
						{
							PTemplate	clonedTemplate		= new PTemplate(parentTemplate);
							clonedTemplate.OwnerId			= ownerId;
							if ( !success )
							{
								err	= clonedTemplate.Error;
								break;
							}
							clonedTemplates.Add( clonedTemplate );
						}
						else
						{
							// A null keeps clonedTemplates index-aligned with parentList, so index
							// k in one list always refers to the same template as index k in the
							// other.
							clonedTemplates.Add( null );
						}
					}
				}

				// Fix up all of the included template references
				for ( int i = 0; success && i < clonedTemplates.Count; i++ )
				{
					if ( clonedTemplates[i] != null )
					{
						PTemplate	clonedTemplate	= (PTemplate)clonedTemplates[i];
						for( int j = 0; success && j < clonedTemplate.IncludedTemplates.Count; j++ )
						{
							PTemplate_Included	includedTemplate	= (PTemplate_Included)clonedTemplate.IncludedTemplates[j];
							// Public children are reused as they are, so only private includes
							// need rebinding to a clone.
							if ( includedTemplate.ChildTemplate.OwnerId != PublicOwnerId )
							{
								bool	bFound	= false;
								// Can't use TemplateRelationship.GetChildIdnArrayUsingParentIdn to get the array of children, because
								// this may be an unmodified GUI instance, regardless, go with the child template object we already have
								for ( int k = 0; !bFound && k < parentList.Count; k++ )
								{
									PTemplate	childParentTemplate	= (PTemplate)parentList[k];
									if ( childParentTemplate.OwnerId != PublicOwnerId && childParentTemplate.Id == includedTemplate.ChildTemplate.Id )
									{
										// If the child was not cloned, the original template is
										// used and keeps its Id. If it was cloned, the clone is
										// used and its guid is set to the one the include refers
										// to, so the include resolves to it.
										PTemplate	childTemplate	= (PTemplate)clonedTemplates[k]==null?childParentTemplate:(PTemplate)clonedTemplates[k];
										PTemplate_Included	clonedIncludedTemplate	= (PTemplate_Included)clonedTemplate.IncludedTemplates[j];
										childTemplate.guid		= clonedIncludedTemplate.Guid;	// Have to reaassign the guid
										clonedIncludedTemplate.ChildTemplate	= childTemplate;
										bFound					= true;
									}
								}
								if ( !bFound )
								{
									err	= new PError( "L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC, err);
									success	= false;
								}
							}
						}
					}
				}

				// Commit the cloned templates
				for ( int i = 0; success && i < clonedTemplates.Count; i++ )
				{
					// First Loop: from the bottom up the tree commit the templetes that can be committed.
					// The templates at the top of the tree will fail to commit until all of the child included
					// templates are committed. If any of the templates throws an error, we log it in the err
					// object and throw it out the door.
					bool	committedOk	= true;
					for (int j = 0; success && j < clonedTemplates.Count; j++ )
					{
						if ( clonedTemplates[j] != null )
						{
							PTemplate	clonedTemplate	= (PTemplate)clonedTemplates[j];
							// The guid is cleared so that each clone gets a fresh one from the
							// Guid getter on commit; this avoids the duplicate-guid check in
							// Commit that rejects a second template with the same owner and guid.
							clonedTemplate.guid			= null;
							if (clonedTemplate.NeedsToCommit && clonedTemplate.ReadyToCommit)
							{
								committedOk				= false;
								success					= clonedTemplate.Commit();
								if ( !success)
								{
									err					= clonedTemplate.Error;
								}
							}
						}
					}
					if ( committedOk)
					{
						break;
					}
				}

				// Now make sure that every item that is supposed to be in the chain has been correctly
				// committed. Loop through all of the templates and verify that they all have an Id
				// This is not just paranoia; there is a wierd case remotely possible where an error could
				// force an infinite loop or a NULL dereference.
				for ( int j = 0; success && j < clonedTemplates.Count; j++ )
				{
					// After the commit passes, any clone still at Id 0 was never committed, which
					// means its include chain could not be resolved; that is reported here instead
					// of returning a half-built tree.
					if ( clonedTemplates[j] == null || ((PTemplate)clonedTemplates[j]).Id != 0 )
					{
						continue;
					}
					err	= new PError( "L10n.Provisioning.Error.UnableToCloneTemplate", null, PBL.DEBUGLOC+String.Format(" Template name={0}.", ((PTemplate)clonedTemplates[j]).Name), err);
					success	= false;
				}
				if ( success )
				{
					// The root clone is always last, because the input template was appended after
					// its descendants.
					clonedTemplateId	= ((PTemplate)clonedTemplates[clonedTemplates.Count-1]).Id;
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}
			return success;
		}
		public static bool	CloneAndShortcut(int inputTemplateId, int groupId, out int clonedTemplateId, ref PError err)
		{
			// Always reset this up-front to avoid invalid data polution
			clonedTemplateId	= 0;

			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;

			if ( !success)
			{
				return false;
			}
			
			try
			{
				OleDbHelper.BeginTransaction();

				if ( !success)
				{
					err	= new PError( null, null,PBL.DEBUGLOC, err);
				}
				if ( success )
				{
					success	= PUser.ValidateProvisioningCreateRight( ref err );
				}
				PGroup		group	= null;
				if ( success )
				{
					group	= new PGroup(groupId);
					if ( group == null || group.Id == 0 )
					{
						err	=  new PError( null, null, PBL.DEBUGLOC, group.Error);
						success	= false;
					}
				}
				if ( success )
				{
					// Passwords are cleared in this clone, and the shortcut is created only for a
					// Database group.
					success	= PTemplate.Clone( inputTemplateId, group.OwnerId, out clonedTemplateId, ref err, false, true);
				}
				if ( success && group.GroupType == PGroupType.Database )
				{
					success	= CreateShortcut( clonedTemplateId, group.Id, ref err );
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.InternalError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}
			return success;
		}

		/// <summary>
		/// Returns a <Type>PTemplate</Type> that is a copy of this instance of a <Type>PTemplate</Type>.
		/// </summary>
		///
		/// <param name="inputTemplateId">
		/// The database id into persistent data storage that contains the identifier
		/// of the <Type>PTemplate</Type>.
		/// </param>
		///
		/// <param name="clonedTemplateId">
		/// Upon success this parameter will contain the database id into persistent
		/// data storage that contains the identifier for the clone of the <Type>PTemplate</Type>.
		/// using example.
		/// </param>
		///
		/// <param name="err">
		/// Returns a <Type>PError</Type> instance if the error condition indicated by
		/// the returned <Type>bool</Type> is genuine.  Please see the code sample for
		/// an example of how to use this parameter.
		/// </param>
		/// 
		/// <returns>
		/// Returns true on success, false on failure.  If the method returns false,
		/// you should be able to inspect the <Type>PProvError</Type>
		/// structure by looking at the err[x].ErrorQueue where x < err.Length.
		/// </returns>
		///
		public static bool	Clone( int inputTemplateId, int ownerId, out int clonedTemplateId, ref PError err)
		{
			return Clone( inputTemplateId, ownerId, out clonedTemplateId, ref err, false );
		}
		public static bool	Clone( int inputTemplateId, int ownerId, out int clonedTemplateId, ref PError err, bool useLocked)
		{
			return Clone( inputTemplateId, ownerId, out clonedTemplateId, ref err, useLocked, false );
		}
		public static bool	Clone( int inputTemplateId, int ownerId, out int clonedTemplateId, ref PError err, bool useLocked, bool clearPasswords)
		{
			// Always reset this up-front to avoid invalid data polution
			clonedTemplateId	= 0;

			if ( !PUser.ValidateProvisioningCreateRight( ref err ) )
			{
				return false;
			}
			
			try
			{
				PTemplate		inputTemplate	= new PTemplate(inputTemplateId);
				PTemplate		clonedTemplate	= new PTemplate(inputTemplate, useLocked, clearPasswords);
				clonedTemplate.OwnerId			= ownerId;
				if ( !clonedTemplate.Commit() )
				{
					log.Log(PRollingLog.logLevel.ERROR, "Template failed to commit: {0}", clonedTemplate.Error.FullMessage);
					string oldName = clonedTemplate.Name;
					// If the first commit fails, for example because of a duplicate name, a second
					// clone is built the same way and then renamed with a short hash suffix.
					clonedTemplate = new PTemplate(inputTemplate, useLocked, clearPasswords);
					string guid = System.Guid.NewGuid().ToString();
					SHA256 sha256 = new SHA256CryptoServiceProvider();
					byte[] ba = System.Text.Encoding.ASCII.GetBytes(guid);
					byte[] hash = sha256.ComputeHash(ba);
					string hash64 = Convert.ToBase64String(hash);

					// The last 8 characters of the base64 SHA-256 of a fresh GUID are used; a
					// 32-byte hash gives 44 characters, so the suffix is taken from characters 36
					// to 43.
					guid = hash64.Substring(hash64.Length - 8); // do our own truncation from the right

					clonedTemplate.Name = String.Format("{0}-[{1}]", oldName, guid);
					log.Log(PRollingLog.logLevel.ERROR, "Failed template new name: {0}", clonedTemplate.Name);
					clonedTemplate.OwnerId = ownerId;
					if ( !clonedTemplate.Commit() )
					{
						log.Log(PRollingLog.logLevel.ERROR, "Failed seccond clone attempt with name {0}, reason: {1}", clonedTemplate.Name, clonedTemplate.Error.FullMessage);
						err						= new PError("Failed to commit cloned template to the database");
						return false;
					}
				}
				clonedTemplateId	= clonedTemplate.Id;
				return true;
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.InternalError", null,PBL.DEBUGLOC+exception.Message, err);
				return false;
			}
		}


		/// <summary>
		/// Used to create a template, with the ownership of the template, and the group for the template to be linked to, when it's created.
		/// </summary>
		/// <remarks>
		/// This can be used to create template in a group, so that if you then do a GetTemplates() with that group, you will
		/// be able to see the template.
		/// </remarks>
		/// <param name="name">The name of the new template.</param>
		/// <param name="description">The description of the new template.</param>
		/// <param name="ownerId">The owner of the new template.</param>
		/// <param name="preboot_os">The preboot OS of the new template, currently unused.</param>
		/// <param name="final_os">The OS of targets that will be deployed to.  Use the OSDef table to find this value.</param>
		/// <param name="guid">The GUID, or globally unique identifier, of the template.  This value should never be unique. </param>
		/// <param name="parentGroupId">The ID of the group that you want the template added to, 
		/// when it's created.  -1 for root group?</param>
		/// <param name="templateId">The returned value for the new template's id, on success.</param>
		/// <param name="err">Returns a PError object telling whats wrong, if the template isn't created</param>
		/// <returns>Returns true on success, false on failure.  
		/// If the method returns false, you should be able to inspect the 
		/// <Type>PProvError</Type> structure by looking at the err[x].ErrorQueue where x < err.Length.</returns>
		public static bool Create(	string name, string description, int ownerId, 
			int preboot_os, int final_os, string guid, int parentGroupId,
			out int templateId, ref PError err)
		{
			// Always reset this up-front to avoid invalid data polution
			templateId	= 0;

			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}

			try
			{
				OleDbHelper.BeginTransaction();

				if ( !success )
				{
					err	= new PError( null, null,PBL.DEBUGLOC, err);
				}
				PGroup		group = null;
				if ( success )
				{
					// A parentGroupId of 0 means no group; a negative value is rejected.
					if ( parentGroupId > 0 )
					{
						success	= PGroup.Read( parentGroupId, out group, ref err);
					}
					if ( !success || parentGroupId < 0 )
					{
						String	msg		= String.Format(" Parent group Id={0}.", parentGroupId);
						err	= new PError( "L10n.Provisioning.Error.InvalidParentGroup", null, PBL.DEBUGLOC+msg, err);
						success	= false;
					}
				}
				
				if ( success && group != null )
				{
					if ( group.OwnerId != ownerId
						|| (group.pnType != PresentationNode.Type.Database && group.pnType != PresentationNode.Type.DynamicAccount) )
					{
						String	msg		= String.Format(" Parent group Id={0}.", parentGroupId);
						err	= new PError( "L10n.Provisioning.Error.InvalidParentGroup", null, PBL.DEBUGLOC+msg, err);
						success	= false;
					}
				}
				if ( success )
				{
					success	= Create( name, description, ownerId, preboot_os, final_os, guid, out templateId, ref err );
				}
				if ( success && parentGroupId > 0 )
				{
					success	= CreateShortcut( templateId, parentGroupId, ref err );
				}
			}
			catch ( Exception exception)
			{
				err	= new PError( "", null, exception.Message, err );
				success	= false;
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}
			return success;
		}

		/// <summary>
		/// Used to create a template.
		/// </summary>
		/// <remarks>
		/// Note the GUID argument.  Many functions in the system will rely on the GUID being present and valid.  
		/// A GUID should never be NULL (or "" or ""), and it should be globally unique.  Remember this function does a checkin (i.e commit), 
		/// so nothing in changes done to what comes back in the provTemplateId will be saved until you do a 
		/// PTemplate constructor + .Commit on the result of this function 
		/// </remarks>
		/// <param name="name">The name of the new template.</param>
		/// <param name="description">The description of the new template.</param>
		/// <param name="ownerId">The owner of the new template.</param>
		/// <param name="preboot_os">The preboot OS of the new template, currently unused.</param>
		/// <param name="final_os">The OS of targets that will be deployed to.  Use the OSDef table to find this value.</param>
		/// <param name="guid">The GUID, or globally unique identifier, of the template.  This value should never be unique. </param>
		/// <param name="templateId">The returned value for the new template's id, on success.</param>
		/// <param name="err">Returns a PError object telling whats wrong, if the template isn't created</param>
		/// <returns>Returns true on success, false on failure.  
		/// If the method returns false, you should be able to inspect the 
		/// <Type>PProvError</Type> structure by looking at the err[x].ErrorQueue where x < err.Length.</returns>
		public static bool Create(	string name, string description, int ownerId, 
			int preboot_os, int final_os, string guid,
			out int templateId, ref PError err)
		{
			// Always reset this up-front to avoid invalid data polution
			templateId	= 0;

			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}
			
			try
			{
				OleDbHelper.BeginTransaction();

				if ( !success )
				{
					err	= new PError( null, null,PBL.DEBUGLOC, err);
				}
				if ( success )
				{
					success	= PUser.ValidateProvisioningCreateRight( ref err );
				}

				if ( success )
				{
					// Let's go ahead and create one ...
					PTemplate	template	= new PTemplate();
					template.Name			= name;
					template.Description	= description;
					template.OwnerId		= ownerId;
					template.Preboot_OS		= preboot_os;
					template.Final_OS		= final_os;
					// The Guid setter takes the value only while the template has no Id and no
					// guid yet; a null argument leaves the getter to generate a guid on commit.
					template.Guid			= guid;
					success					= template.Commit();
					if ( !success )
					{
						err	= new PError( null, null,PBL.DEBUGLOC, template.Error);
					}
					else
					{
						templateId			= template.Id;
					}
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}
			if ( !success )
			{
				err	= new PError( "L10n.Provisioning.Error.UnableToCreateTemplate", null, PBL.DEBUGLOC, err);
			}

			return success;
		}

		/// <summary>
		/// Creates a shortcut in the database from the given parent group.
		/// </summary>
		/// 
		/// <param name="templateId">
		/// The ID of the template to insert in the database.
		/// </param>
		/// 
		/// <param name="parentGroupId">
		/// The ID of the parent group.
		/// </param>
		/// 
		/// <param name="err">
		/// <para>Returns a <Type>PError</Type> instance if the error condition indicated by
		/// the returned <Type>bool</Type> is genuine.  Please see the code sample for
		/// an example of how to use this parameter.
		/// </para>
		/// </param>
		/// 
		/// <returns>
		/// <para>Returns true on success, false on failure.  If the method returns false,
		/// you should be able to inspect the <Type>PProvError</Type>
		/// structure by looking at the err[x].ErrorQueue where x < err.Length.
		/// </para></returns>
		/// 
		public static bool CreateShortcut(int templateId, int parentGroupId, ref PError err)
		{
			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}
			
			try
			{
				OleDbHelper.BeginTransaction();

				if ( !success )
				{
					err	= new PError( null, null,PBL.DEBUGLOC, err);
				}
				if ( success )
				{
					success	= PUser.ValidateProvisioningCreateRight( ref err);
				}

				PresentationNode node = null;
				if ( success && parentGroupId > 0 )
				{
					node	= PresentationNode.Get( parentGroupId );
					if ( node == null )
					{
						err	= new PError( "L10n.Provisioning.Error.InvalidParentGroup", null, PBL.DEBUGLOC, err);
						success = false;
					}
				}

				// Shortcuts are stored only in DynamicAccount groups; every other node type fails
				// here.
				if ( success && node.EntryType != PresentationNode.Type.DynamicAccount )
				{
					err	= new PError( "L10n.Provisioning.Error.UnableToCreateTemplateShortcut", null, PBL.DEBUGLOC, err);
					success	= false;
				}

				if ( success )
				{
					TemplateGrouping templ = new TemplateGrouping( node.EntryIdn, templateId );
					templ.Add();
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}
			if ( !success )
			{
				err	= new PError( "L10n.Provisioning.Error.UnableToCreateTemplateShortcut", null, PBL.DEBUGLOC, err);
			}

			return success;
		}

		/// <summary>
		/// Adds a template as an included sub-template of a template.
		/// </summary>
		/// 
		/// <param name="parentTemplateId">
		/// <para>The Id of the template that shall be the parent of the
		/// included template.
		/// </para>
		/// </param>
		/// 
		/// <param name="childTemplateId">
		/// <para>The Id of the template that shall be included into
		/// the parent template.
		/// </para>
		/// </param>
		/// 
		/// <param name="err">
		/// <para>Returns a <Type>PError</Type> instance if the error condition indicated by
		/// the returned <Type>bool</Type> is genuine.  Please see the code sample for
		/// an example of how to use this parameter.
		/// </para>
		/// </param>
		/// 
		/// <returns>
		/// <para>Returns true on success, false on failure.  If the method returns false,
		/// you should be able to inspect the <Type>PProvError</Type>
		/// structure by looking at the err[x].ErrorQueue where x < err.Length.
		/// </para></returns>
		/// 
		public static bool AddIncludedTemplate(int parentTemplateId, int childTemplateId, ref PError err)
		{
			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}
			
			try
			{
				OleDbHelper.BeginTransaction();

				if ( !success )
				{
					err	= new PError( null, null,PBL.DEBUGLOC, err);
				}
				if ( success )
				{
					success	= PUser.ValidateProvisioningCreateRight( ref err );
				}
				if ( success )
				{
					PTemplate parent = new PTemplate( parentTemplateId);
					if ( parent == null || parent.Id == 0 )
					{
						String		msg		=	String.Format( " Invalid parent template Id '{0}'.", parentTemplateId);
						err	= new PError( "L10n.Provisioning.Error.InternalError", null,PBL.DEBUGLOC+msg, err);
						success	= false;
					}
				}
				if ( success )
				{
					PTemplate child = new PTemplate( childTemplateId);
					if ( child == null || child.Id == 0 )
					{
						String		msg		=	String.Format( " Invalid child template Id '{0}'.", childTemplateId);
						err	= new PError( "L10n.Provisioning.Error.InternalError", null,PBL.DEBUGLOC+msg, err);
						success	= false;
					}
				}

				if ( success )
				{
					TemplateRelationship templateRelationship = new TemplateRelationship(parentTemplateId, childTemplateId);
					if ( templateRelationship == null || !templateRelationship.Add() )
					{
						err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC, err);
						success	= false;
					}
				}

				if ( success )
				{
					Section[]							sectionIdnArray	=	SectionFactory.getInstance().fetch();
					if ( sectionIdnArray != null)
					{
						foreach( Section section in sectionIdnArray)
						{
							if ( success )
							{
								ActionOrder[]			orderIdnArray	= PAction.ActionOrder_Get( parentTemplateId, section.SectionIdn);

								// Raise all of the orders in this section by one or more
								// depending on the number of new items that are to inserted
								// into the section
								int		lastOrderIdn	= -1;
								if ( orderIdnArray != null )
								{
									foreach( ActionOrder	order in orderIdnArray)
									{
										if ( success )
										{
											if ( order.Order > lastOrderIdn )
											{
												lastOrderIdn	= order.Order;
											}
											// An include that already exists in any section fails
											// the call, so the same child is never linked twice.
											if ( order.EntryType == FlowEntryType.Template && order.EntryIdn == childTemplateId)
											{
												err	= new PError( "L10n.Provisioning.Error.TemplateAlreadyIncluded", null,PBL.DEBUGLOC, err);
												success	= false;
											}
										}
									}
								}
								lastOrderIdn++;
								if ( success )
								{
								FlowEntryFactory	f	= FlowEntryFactory.getInstance();
								FlowEntry			e	= f.create( parentTemplateId, section.SectionIdn, lastOrderIdn, FlowEntryType.Template, 
										childTemplateId);
								FlowEntry[]	newOrderArray	= new ActionOrder[1];
								newOrderArray[0]	= e;
								success	= ActionOrder.InsertSets( newOrderArray );
								if( ! success)
								{
									err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC, err);
								}
								}
							}
						}
					}
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.ToString(), err);
				success	= false;
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}
			return success;
		}

		/// <summary>
		/// Removes an included template from a parent template.
		/// </summary>
		/// 
		/// <param name="parentTemplateId">
		/// <para>The Id of the parent template.
		/// </para>
		/// </param>
		/// 
		/// <param name="childTemplateId">
		/// <para>The Id of the child template.
		/// </para>
		/// </param>
		/// 
		/// <param name="err">
		/// <para>Returns a <Type>PError</Type> instance if the error condition indicated by
		/// the returned <Type>bool</Type> is genuine.  Please see the code sample for
		/// an example of how to use this parameter.
		/// </para>
		/// </param>
		/// 
		/// <returns>
		/// <para>Returns true on success, false on failure.  If the method returns false,
		/// you should be able to inspect the <Type>PProvError</Type>
		/// structure by looking at the err[x].ErrorQueue where x < err.Length.
		/// </para></returns>
		/// 
		public static bool RemoveIncludedTemplate( int parentTemplateId, int childTemplateId, ref PError err)
		{
			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}
			
			try
			{
				OleDbHelper.BeginTransaction();

				if ( !success )
				{
					err	= new PError( null, null,PBL.DEBUGLOC, err);
				}
				if ( success )
				{
					success	= PUser.ValidateProvisioningCreateRight( ref err );
				}
				if ( success && parentTemplateId == 0)
				{
					err	= new PError( "L10n.Provisioning.Error.InvalidTemplate", null, String.Format("{0} Parent template Id for an included template can't be 0.", PBL.DEBUGLOC), err);
					success	= false;
				}
				if ( success )
				{
					TemplateRelationship templateRelationship = new TemplateRelationship(parentTemplateId, childTemplateId);
					if ( templateRelationship != null )
					{
						templateRelationship.Delete();
					}
				}

				if ( success )
				{
					Section[]							sectionIdnArray	=	SectionFactory.getInstance().fetch();
					if ( sectionIdnArray != null)
					{
						foreach( Section section in sectionIdnArray)
						{
							ActionOrder[] orderIdnArray = PAction.ActionOrder_Get( parentTemplateId, section.SectionIdn);
							if ( orderIdnArray != null )
							{
								foreach( ActionOrder order in orderIdnArray)
								{
									if ( order.EntryType == FlowEntryType.Template && order.EntryIdn == childTemplateId)
									{
										order.Delete();
										// Entries after the removed one move up by one, which
										// closes the gap in the order. For example, removing order
										// 2 from 0 to 4 renumbers 3 and 4 to 2 and 3.
										foreach( ActionOrder actionToDecrement in orderIdnArray )
										{
											if ( actionToDecrement.FlowEntryIdn != order.FlowEntryIdn && actionToDecrement.Order > order.Order )
											{
												actionToDecrement.Order--;
												int	rowsAffected	= actionToDecrement.Write();
												if ( ! OleDbHelper.IsValidIdnRange( rowsAffected ) )
												{
													err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC, err);
													success	= false;
												}
											}
										}
										break;
									}
								}
							}
						}
					}
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}
			return success;
		}

		public static bool	ChangeOwnerAll( int templateId, int newOwnerId, ref PError err)
		{
			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}

			try
			{
				OleDbHelper.BeginTransaction();

				if ( !success )
				{
					err	= new PError( null, null, PBL.DEBUGLOC, err);
				}

				if ( success )
				{
					// The children are processed before the parent, so each descendant is renamed
					// and given the new owner before the root is.
					int[] childIdnArray	=	TemplateRelationship.GetChildIdnArrayUsingParentIdn(templateId);
					if ( childIdnArray != null )
					{
						foreach( int childTemplateId in childIdnArray)
						{
							if ( !ChangeOwnerAll( childTemplateId, newOwnerId, ref err) )
							{
								success	= false;
								break;
							}
						}
					}
				}
				if ( success )
				{
					success	= ChangeOwner2( true, templateId, newOwnerId, ref err);
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}
			return success;
		}
		public static bool ChangeOwner( int templateId, int newOwnerId, ref PError err)
		{
			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}
			
			try
			{
				OleDbHelper.BeginTransaction();

				if ( !success )
				{
					err	= new PError( null, null,PBL.DEBUGLOC, err);
				}
				if ( success )
				{
					success	= PUser.ValidateProvisioningCreateRight( ref err );
				}
				TemplateDef	te		= null;
				if ( success )
				{
					te	= TemplateDef.Get(templateId);
					if ( te == null )
					{
						err	= new PError( "L10n.Provisioning.Error.InvalidTemplate", null, PBL.DEBUGLOC, err);
						success	= false;
					}
				}
				if ( success && te.OwnerIdn == newOwnerId )
				{
					return success;
				}

				// 1. It's important to verify that all of the templates in the
				//    chain of included templates are either all public or private
				ArrayList		templateList	= null;
				// A public template is checked against the templates that include it, and a
				// private one against the templates it includes, so public and private templates
				// never end up mixed in an include chain.
				if ( success )
				{
					if ( te.OwnerIdn == PublicOwnerId )
					{
						// Make sure that there are no child templates that belong
						// to anyone else
						success	= GetAncestorTemplates( templateId, out templateList, ref err);
					}
					else
					{
						// Make sure that there are no child templates that belong to anyone else
						success	= GetDescendantTemplates( templateId, out templateList, ref err);
					}
				}
				if ( success )
				{
					if ( te.OwnerIdn == PublicOwnerId )
					{
						foreach( PTree t in templateList)
						{
							if ( t.NodeType == ElementNodeType.Template && t.Public)
							{
								err	= new PError( "L10n.Provisioning.Error.UsedByPublicTemplates", null, PBL.DEBUGLOC, err);
								success = false;
								break;
							}
						}
					}
					else
					{
						foreach( PTree t in templateList)
						{
							if ( t.NodeType == ElementNodeType.Template && !t.Public)
							{
								err	= new PError( "L10n.Provisioning.Error.IncludedTemplatesArePrivate", null, PBL.DEBUGLOC, err);
								success = false;
								break;
							}
						}
					}
				}
				if ( success )
				{
					success	= ChangeOwner2( false, te.TemplateIdn, newOwnerId, ref err);
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}
			if ( !success )
			{
				err	= new PError( "L10n.Provisioning.Error.ChangeOwner", null,PBL.DEBUGLOC, err);
			}
			return success;
		}
		protected static bool ChangeOwner2( bool changeAll, int templateId, int newOwnerId, ref PError err)
		{
			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}
			
			try
			{
				OleDbHelper.BeginTransaction();

				if ( !success )
				{
					err	= new PError( null, null,PBL.DEBUGLOC, err);
				}

				TemplateDef	templateDef		= null;
				if ( success )
				{
					templateDef		= TemplateDef.Get(templateId);
					if ( templateDef == null )
					{
						err	= new PError( "L10n.Provisioning.Error.InvalidTemplate", null, PBL.DEBUGLOC, err);
						success	= false;
					}
				}
				string	templateName		= null;
				bool	changedNameAndOwner	= false;
				if ( success )
				{
					// A single change keeps the name. A cascaded change renames only templates
					// that move from one private owner to another, appending the date and time so
					// that names do not collide under the new owner.
					if ( !changeAll )
					{
						templateName		= templateDef.Name;
						changedNameAndOwner	= true;
					}
					else if ( changeAll && templateDef.OwnerIdn != PublicOwnerId && templateDef.OwnerIdn != newOwnerId )
					{
						templateName		= templateDef.Name + Provisioner.GetDateTimeStringForUIAppend();
						changedNameAndOwner	= true;
					}
				}
				if ( success && changedNameAndOwner )
				{
					templateDef.Name		= templateName;
					templateDef.OwnerIdn	= newOwnerId;
					int	rowsAffected		= templateDef.Write();
					if ( ! OleDbHelper.IsValidIdnRange( rowsAffected ) )
					{
						err	= new PError( "L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
						success	= false;
					}
					// After the owner changes, the template is removed from groups owned by anyone
					// else; a template that becomes public keeps all its group links.
					if ( success && templateDef.OwnerIdn != PublicOwnerId)
					{
						int[]		groupIdns	= TemplateGrouping.GetGroupIdnArrayUsingTemplateIdn( templateDef.TemplateIdn );
						if ( groupIdns != null )
						{
							foreach ( int groupIdn in groupIdns)
							{
								TemplateGroupDef	templateGroupDef	= TemplateGroupDef.Get(groupIdn);
								if ( success && templateGroupDef != null && templateGroupDef.OwnerIdn != templateDef.OwnerIdn )
								{
									success	= TemplateGrouping.RemoveSingleTemplateReference(groupIdn, templateDef.TemplateIdn);
								}
							}
						}
					}
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}
			return success;
		}

		/// <summary>
		/// Remove the contents of the template from the database.
		/// </summary>
		/// <remarks>
		/// The template's persistent parameters are not effected by this method.
		/// The caller is responsible for calling .Commit() to actually remove
		/// the template itself.
		/// </remarks>
		/// <param name="templateId">Database id corespoinding to a <Type>PTemplate</Type>"</param>
		/// <param name="err">
		/// Returns a <Type>PError</Type> instance if the error condition indicated by
		/// the returned <Type>bool</Type> is genuine.  Please see the code sample for
		/// an example of how to use this parameter.
		/// </param>
		/// <returns>
		/// Returns true on success, false on failure.  If the method returns false,
		/// you should be able to inspect the <Type>PProvError</Type>
		/// structure by looking at the err[x].ErrorQueue where x < err.Length.
		/// </returns>
		public static bool	Delete( int templateId, ref PError err)
		{
			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}
			
			try
			{
				OleDbHelper.BeginTransaction();

				if ( success )
				{
					TemplateGrouping.RemoveTemplateReferences( templateId );
				}
				PTemplate		template	= null;
				if ( success )
				{
					template	= new PTemplate(templateId);
					if ( template.Id == 0 )
					{
						err	= template.Error;
						success	= false;
					}
				}
				if ( success )
				{
					success	= template.Delete();
					if( !success)
					{
						err	= template.Error;
					}
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}
			if ( !success )
			{
				err	= new PError( "L10n.Provisioning.Error.UnableToDeleteTemplate", null, PBL.DEBUGLOC, err);
			}
			return success;
		}

		/// <summary>
		/// Remove the shortcut from a parent group.
		/// </summary>
		/// 
		/// <param name="templateId">
		/// The ID of the template (or shortcut to be deleted).
		/// </param>
		/// 
		/// <param name="parentGroupId">
		/// The ID of the parent group.
		/// </param>
		/// 
		/// <param name="err">
		/// Returns a <Type>PError</Type> instance if the error condition indicated by
		/// the returned <Type>bool</Type> is genuine.  Please see the code sample for
		/// an example of how to use this parameter.
		/// </param>
		/// 
		/// <returns>
		/// Returns true on success, false on failure.  If the method returns false,
		/// you should be able to inspect the <Type>PProvError</Type>
		/// structure by looking at the err[x].ErrorQueue where x < err.Length.
		/// </returns>
		///
		public static bool DeleteShortcut(int templateId, int parentGroupId, ref PError err)
		{
			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}
			
			try
			{
				OleDbHelper.BeginTransaction();

				if ( !success )
				{
					err	= new PError( null, null,PBL.DEBUGLOC, err);
				}

				PresentationNode node = null;
				if ( success && parentGroupId > 0 )
				{

					node	= PresentationNode.Get( parentGroupId );
					if ( node == null )
					{
						err	= new PError( "L10n.Provisioning.Error.InvalidParentGroup", null, PBL.DEBUGLOC, err);
						success	= false;
					}
				}

				if ( success && node != null && node.EntryType == PresentationNode.Type.DynamicAccount )
				{
					success	= TemplateGrouping.RemoveSingleTemplateReference( node.EntryIdn, templateId);
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			finally
			{
				OleDbHelper.CommitTransaction( );
			}
			if ( !success )
			{
				err	= new PError( "L10n.Provisioning.Error.UnableToDeleteTemplateShortcut", null, PBL.DEBUGLOC, err);
			}
			return success;
		}

		/// <summary>
		/// Verifies that there are no included templates in this instance.
		/// </summary>
		///
		/// <returns>
		/// Returns true if this instance of the PTemplate has no included
		/// templates.  Referring to the definition, a "flattened template"
		/// has no included templates.
		/// </returns>
		///
		public bool IsFlattened()
		{
			return (IncludedTemplates.Count == 0);
		}
		
		internal static bool Freeze2( int template_id, ref PError err)
		{
			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}
			
			try
			{
				OleDbHelper.BeginTransaction();

				if ( !success )
				{
					err	= new PError( null, null,PBL.DEBUGLOC, err);
				}
				if ( success )
				{
					success	= PUser.ValidateProvisioningCreateRight( ref err );
				}
				if ( success )
				{
					success	= TemplateDef.FreezeRow( template_id );
					if ( !success )
					{
						err	= new PError( "L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
					}
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			finally
			{
				OleDbHelper.CommitTransaction();
				if ( !success )
				{
					err	= new PError( "L10n.Provisioning.Error.UnableToModifyTemplate", null, PBL.DEBUGLOC, err);
				}
			}
			return success;
		}

		/// <summary>
		/// Modifies the templateName for the corresponding templateId.
		/// </summary>
		/// 
		/// <param name="templateId">
		/// The ID of the template to modify.
		/// </param>
		/// 
		/// <param name="name">
		/// The new name of the template.
		/// </param>
		/// 
		/// <param name="description">
		/// The description of the template.
		/// </param>
		/// 
		/// <param name="preboot_os">
		/// The preboot operating system name.
		/// </param>
		/// 
		/// <param name="final_os">
		/// The operating system name the agents will be provisioned with.
		/// </param>
		/// 
		/// <param name="err">
		/// <para>Returns a <Type>PError</Type> instance if the error condition indicated by
		/// the returned <Type>bool</Type> is genuine.  Please see the code sample for
		/// an example of how to use this parameter.
		/// </para>
		/// </param>
		/// 
		/// <returns>
		/// <para>Returns true on success, false on failure.  If the method returns false,
		/// you should be able to inspect the <Type>PProvError</Type>
		/// structure by looking at the err[x].ErrorQueue where x < err.Length.
		/// </para></returns>
		///
		static public bool	Modify(	int templateId, string name, string description, 
			int preboot_os, int final_os, ref PError err, bool bForceCommit)
		{
			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}
			
			try
			{
				OleDbHelper.BeginTransaction();

				if ( !success )
				{
					err	= new PError( null, null,PBL.DEBUGLOC, err);
				}
				if ( success )
				{
					success	= PUser.ValidateProvisioningCreateRight( ref err );
				}
				PTemplate		template	= null;
				if ( success )
				{
					template	= new PTemplate(templateId);
					if ( template == null || template.Id == 0 )
					{
						err	= new PError(  null, null,PBL.DEBUGLOC, template.Error);
						success	= false;
					}
				}
				// 1. Frozen checkin
				if ( template.IsFrozen() )	// If it was frozen, it should (and usually is) unchanged.
				{
					// A frozen template may be re-saved only with identical values; any change
					// throws, and the throw passes through the rethrow catches below.
					if ( template.final_os != final_os || template.preboot_os != preboot_os ||
						 template.description != description || template.name != name )
					{
						throw new TemplateFrozenException("This template cannot be modified because it is frozen.");
					}
				}
				if ( !bForceCommit)
				{
					// Changing the preboot or final OS needs bForceCommit, because existing
					// actions may not be valid for the new OS.
					if ( template.Preboot_OS != preboot_os || template.Final_OS != final_os)
					{
						throw new TemplateOSChangedException("If you really want to change the target or preboot OS of this template, set the FORCE flag.");
					}
				}
				if ( success )
				{
					template.Name			= name;
					template.Description	= description;
					template.Preboot_OS		= preboot_os;
					template.Final_OS		= final_os;

					success					= template.Commit();
					if ( !success )
					{
						err	= new PError( null, null,PBL.DEBUGLOC, template.Error);
					}
				}
			}
			catch ( TemplateFrozenException e )
			{
				throw e;
			}
			catch ( TemplateOSChangedException t )
			{
				throw t;
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			finally
			{
				OleDbHelper.CommitTransaction();
			}
			if ( !success )
			{
				err	= new PError( "L10n.Provisioning.Error.UnableToModifyTemplate", null, PBL.DEBUGLOC, err);
			}

			return success;
		}


		/// <summary>
		/// <para>Reads an instance of the PTemplate from the database. 
		/// </para>
		/// </summary>
		/// <param name="templateId"><para>The Idn of the template you want information about.  
		/// The Idn corresponds to the PROV_TEMPLATE_IDN field in the PROV_TEMPLATE_DEF table.
		/// </para>
		/// </param>
		/// <param name="name"><para>OUTPUT parameter.  On success, this value will 
		/// contain the name of the template.  You would use this to change the name
		/// of a template when you .Commit() it.</para></param>
		/// <param name="description"><para>OUTPUT parameter.  On success, this value will 
		/// contain the descoption of the template.</para></param>
		/// <param name="ownerId"><para>OUTPUT parameter.  On success, this value will 
		/// contain the database ownerId of the template.</para></param>
		/// <param name="preboot_os"><para>OUTPUT parameter.  On success, this value will 
		/// contain the preboot OS.  This preboot OS ID, can be found in the OsType table.
		/// It should never be 0 unless you did something wrong.</para></param>
		/// <param name="final_os"><para>OUTPUT parameter.  On success, this value will 
		/// contain the final OS.  This should be an ID that can be found in the OsType table.
		/// It should never be 0 unless you did something wrong.</para></param>
		/// <param name="lastModifiedDateUTC"><para>When this instance of PTemplate was last modified, in UTC</para></param>
		/// <param name="frozenInTimeUTC"><para>When this instance of PTemplate was frozen in time, in UTC</para></param>
		/// <param name="in_oubliette"><para>Whether or not this template has been deleted</para></param>
		/// <param name="guid"><para>OUTPUT PARAMETER. Defines a unique GUID for the provided template.
		/// The reason we get this back is to be able to export the template to XML, as well as
		/// create a unique identifier (like a library package name) that can be used to distinguish the template from others.
		/// It must be unique to all of the templates created on the Provisioning Server in a given CyviVia instance.</para></param>
		/// <param name="err"><para>Returns a <Type>PError</Type> instance if the error condition indicated by
		/// the returned <Type>bool</Type> is genuine.  The err parameter gets filled in in all cases the return
		/// value is false, so you should know ahead of time what happened (hopefully!). </para></param>
		/// <returns>
		/// <para>Returns true on success, false on failure.  Please see the 
		/// Examples section which contains a comple example of how to use
		/// the function.
		/// </para>
		/// </returns>
		public static bool	Read(	int templateId,
			out string name, out string description, out int ownerId,
			out int preboot_os, out int final_os, out DateTime lastModifiedDateUTC,
			out DateTime frozenInTimeUTC, out bool in_oubliette, out String guid, ref PError err)
		{
			// Reset from the user perspective
			name				= String.Empty;
			description			= String.Empty;
			ownerId				= 0;
			preboot_os			= 0;
			final_os			= 0;
			lastModifiedDateUTC	= OleDbHelper.Epoch;
			frozenInTimeUTC		= OleDbHelper.Epoch;
			in_oubliette		= false;
			guid				= String.Empty;
			
			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}
			
			try
			{
				if ( success )
				{
					success	= PUser.ValidateProvisioningIsVisibleRight( ref err );
				}
				PTemplate		temp	= null;
				if ( success )
				{
					temp	= new PTemplate(templateId);
					if ( temp == null || temp.Id == 0 )
					{
						err	= temp.Error;
						success	= false;
					}
					else
					{
						name				= temp.Name;
						description			= temp.Description;
						ownerId				= temp.OwnerId;
						preboot_os			= temp.Preboot_OS;
						final_os			= temp.Final_OS;
						lastModifiedDateUTC	= temp.LastModifiedUTC;
						frozenInTimeUTC		= temp.FrozenInTimeUTC;
						in_oubliette		= temp.InOubliette;
						guid				= temp.Guid;
					}
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			if ( !success )
			{
				err	= new PError( "L10n.Provisioning.Error.UnableToModifyTemplate", null, PBL.DEBUGLOC, err);
			}
			return success;
		}

		/// <exception cref="System.Exception">
		/// <para>Thrown by ImportXml2();
		/// </para>
		/// </exception>
		public static ImportRet ImportXml(	int templateId, bool includedTemplatesInXML, string templateXml, 
								Dictionary<string, string> tempPasswordCache, ref PError err)
		{
			ArrayList		ptreeList	= new ArrayList();
			bool			inputNeeded	= false;
			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return ImportRet.Failed;
			}
			
			try
			{
				if ( success)
				{
					success	= PUser.ValidateProvisioningCreateRight( ref err );
				}
				XmlDocument	xmldoc		= null;
				XmlNode		node		= null;
				if ( success )
				{
					xmldoc				= new XmlDocument();
					xmldoc.LoadXml(templateXml);
					node				= xmldoc.SelectSingleNode(templates_tagstr);
					if ( node == null )
					{
						err	= new PError( "\"<templates>\" ???.", null, PBL.DEBUGLOC, err);
						success	= false;
					}
				}

				PTemplate		templateFromXml	= null;
				int		templateOwnerId			= 0;
				String	templateOwnerName		= null;
				String	templateOwnerGuid		= null;
				if ( success )
				{
					node				= node.FirstChild;
					if ( node == null || node.Name != template_tagstr )
					{
						err	= new PError( "\"<template>\" ???.", null, PBL.DEBUGLOC, err);
						success	= false;
					}
					else if ( success )
					{
						templateFromXml		= new PTemplate(templateId);
						if ( templateFromXml == null )
						{
							err	= new PError("L10n.Provisioning.Error.InvalidTemplate", null, PBL.DEBUGLOC, err);
							success	= false;
						}
						else
						{
							templateOwnerName	= templateFromXml.Name;
							templateOwnerId	= templateFromXml.OwnerId;
							templateOwnerGuid	= templateFromXml.Guid;
						}
					}
				}
				if ( success )
				{
					ImportRet				ret				= templateFromXml.ImportXml2( node.OuterXml, tempPasswordCache );
					if ( ret == ImportRet.Failed )
					{
						err	= templateFromXml.Error;
						success	= false;
					}
					else if ( ret == ImportRet.SucceededButInputRequired)
					{
						inputNeeded = true;
					}
				}

				// If you import an XML of a template that was exported when it was a child node of a template
				// that has been deleted then we are in trouble.
				string		timestamp	= Provisioner.GetDateTimeStringForUIAppend();
				if ( success )
				{
					// The name, owner and guid are set back to those of the target template,
					// because ImportXml2 overwrote them from the XML; the import then replaces
					// content only, not identity.
					templateFromXml.Name		= templateOwnerName;
					templateFromXml.OwnerId		= templateOwnerId;
					templateFromXml.guid		= templateOwnerGuid;
					ptreeList.Add( templateFromXml );
				}

				if ( success && templateFromXml.IncludedTemplates.Count > 0 )
				{
					PTemplate		includedTemplate	= null;
					if ( includedTemplatesInXML )
					{
						if ( success )
						{
							node		= node.NextSibling;
							while( success && node != null )
							{
								if ( node.Name == template_tagstr )
								{
									if ( success )
									{
										includedTemplate	= new	PTemplate();
										if ( includedTemplate == null )
										{
											err	= new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC, err);
											success	= false;
										}
										else
										{
											String	id = includedTemplate.Guid;
										}
									}
									if ( success )
									{
										ImportRet		ret	= includedTemplate.ImportXml2( node.OuterXml, tempPasswordCache );
										if ( ret == ImportRet.Failed )
										{
											err	= includedTemplate.Error;
											success	= false;
										}
										else if ( ret == ImportRet.SucceededButInputRequired)
										{
											inputNeeded = true;
										}
									}
									if ( success )
									{
										includedTemplate.Name	= includedTemplate.Name + timestamp;
										includedTemplate.OwnerId	= templateFromXml.OwnerId;
										ptreeList.Add(includedTemplate);
									}
								}
								node		= node.NextSibling;
							}
						}
					}
					else
					{
						for ( int i = 0; success && i < templateFromXml.IncludedTemplates.Count; i++ )
						{
							PTemplate_Included	include = (PTemplate_Included)templateFromXml.IncludedTemplates[i];
							TemplateDef			tempDef	= TemplateDef.Get(templateFromXml.OwnerId, include.Guid);
							if ( tempDef == null )
							{
								err	= new PError( String.Format("\"{0}\".", include.Other), null, PBL.DEBUGLOC, err);
								success	= false;
							}
							else
							{
								includedTemplate		= new PTemplate(tempDef.TemplateIdn);
								// Other is set to the database guid so that the matching loop
								// below can find this template by the guid the include carries.
								includedTemplate.Other	= includedTemplate.Guid;	// This is so we can refer to it later in FlattenXml
								ptreeList.Add( includedTemplate );
							}
						}
					}
				}
				if ( success )
				{
					for (int a = 0; success && a < ptreeList.Count; a++)
					{
						// When included templates are not in the XML, entries after index 0 were
						// loaded from the database and already have bound includes, so only the
						// primary template's includes are resolved here.
						if (!includedTemplatesInXML && a != 0) {
							break;
						}
						PTemplate	template	= (PTemplate)ptreeList[a];
						for( int i = 0; i < template.IncludedTemplates.Count; i++ )
						{
							if ( !success )
							{
								break;
							}
							success					= false;
							PTemplate_Included	rc	= (PTemplate_Included)template.IncludedTemplates[i];
							for ( int j = 0; j < ptreeList.Count; j++ )
							{
								PTemplate	t = (PTemplate)ptreeList[j];
								if ( t.Other == rc.Guid )
								{
									rc.Guid			 = t.Guid;
									rc.ChildTemplate = t;
									success = true;
								}
							}
							if ( !success )
							{
								err	= new PError( String.Format("\"{0}\".", rc.Guid), null, PBL.DEBUGLOC, err);
							}
						}
					}
				}

			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			if (success)
			{
				try
				{
					OleDbHelper.BeginTransaction();

					if ( !success )
					{
						err	= new PError( null, null,PBL.DEBUGLOC, err);
					}
					// This is the same bottom-up commit loop as in CloneAll. A template whose
					// included templates are not yet committed is not ReadyToCommit, so it waits
					// for a later pass; the loop ends when a whole pass commits nothing.
					for (int i = 0; i < ptreeList.Count; i++)
					{
						if ( !success )
						{
							break;
						}
						bool		committedOk	= true;
						for ( int j = 0; j < ptreeList.Count; j++ )
						{
							PTemplate	t	= (PTemplate)ptreeList[j];
							if ( t.NeedsToCommit && t.ReadyToCommit )
							{
								if ( !success )
								{
									break;
								}
								committedOk								= false;
								if ( !t.Commit() )
								{
									err	= t.Error;
									success	= false;
									break;
								}
							}
						}
						if ( committedOk )
						{
							break;
						}
					}
				}
				catch ( Exception exception )
				{
					err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
					success	= false;
				}
				finally
				{
					OleDbHelper.CommitTransaction();
				}
			}
			if ( !success )
			{
				err	= new PError( "L10n.Provisioning.Error.InvalidXml", null, PBL.DEBUGLOC, err);
			}
			return Importer.MapImportRet(success, inputNeeded);
		}

		/// <exception cref="System.Exception">
		/// Thrown by XmlDocument() if there is a parsing error in the 
		/// templateXml parameter.  This function fails if it is thrown and
		/// nothing is done to the template's persistent storage.
		/// </exception>
		internal static ImportRet ImportXml2( int templateId, string templateXml, Dictionary<string, string> tempPasswordCache, ref PError err)
		{
			bool			inputNeeded	= false;
			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return ImportRet.Failed;
			}

			if ( success)
			{
				success	= PUser.ValidateProvisioningCreateRight( ref err );
			}
			if ( success )
			{
				try
				{
					OleDbHelper.BeginTransaction();

					if ( !success )
					{
						err	= new PError( null, null,PBL.DEBUGLOC, err);
					}

					// Create a PTemplate
					PTemplate				template		= null;
					if ( success )
					{
						template				= new PTemplate(templateId);
						if ( template == null )
						{
							err	= new PError( "L10n.Provisioning.Error.MemoryAllocation", null, PBL.DEBUGLOC, err);
							success	= false;
						}
					}

					if ( success )
					{
						ImportRet retAction = template.ImportXml2( templateXml, tempPasswordCache );
						if ( retAction == ImportRet.Failed )
						{
							success	= false;
						}
						else if ( retAction == ImportRet.SucceededButInputRequired)
						{
							inputNeeded = true;
						}
					}

					if ( success )
					{
						success	= template.Commit();
					}
				}
				catch ( Exception exception )
				{
					err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
					success	= false;
				}
				finally
				{
					OleDbHelper.CommitTransaction();
				}
			}
			return Importer.MapImportRet(success, inputNeeded);
		}

		/// <exception cref="System.Exception">
		/// Thrown by XmlDocument() if there is a parsing error in the 
		/// templateXml parameter.  This function fails if it is thrown and
		/// nothing is done to the template's persistent storage.
		/// </exception>
		public static ImportRet ImportXml(	bool importAsNew, int ownerId, string templatesXml, Dictionary<string, string> tempPasswordCache, ref PError err)
		{
			string			timestamp				= Provisioner.GetDateTimeStringForUIAppend();
			ArrayList		ptemplatesList			= null;

			bool			inputNeeded				= false;
			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success					= true;
			if ( !success)
			{
				return ImportRet.Failed;
			}

			if ( success )
			{
				ImportRet		ret	= ImportXml2( importAsNew, ownerId, templatesXml, timestamp, out ptemplatesList, tempPasswordCache, ref err);
				if ( ret == ImportRet.Failed )
				{
					success	= false;
				}
				else if ( ret == ImportRet.SucceededButInputRequired )
				{
					inputNeeded	= true;
				}
			}
			if ( !success )
			{
				inputNeeded	= false;
			}
			return Importer.MapImportRet(success, inputNeeded);
		}

		/// <exception cref="System.Exception">
		/// Thrown by XmlDocument() if there is a parsing error in the 
		/// templateXml parameter.  This function fails if it is thrown and
		/// nothing is done to the template's persistent storage.
		/// </exception>
		internal static ImportRet ImportXml2(	bool importAsNew, int ownerId, string templatesXml, 
						string sDateTime, out ArrayList ptemplatesList, Dictionary<string, string> tempPasswordCache, ref PError err)
		{
			ptemplatesList				= new ArrayList();
			bool			inputNeeded	= false;
			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success		= true;
			if ( !success)
			{
				return ImportRet.Failed;
			}
			
			try
			{
				if ( success)
				{
					success	= PUser.ValidateProvisioningCreateRight( ref err );
				}
				XmlDocument	xmldoc		= null;
				XmlNode		node		= null;
				if ( success )
				{
					xmldoc				= new XmlDocument();
					xmldoc.LoadXml(templatesXml);
					node				= xmldoc.SelectSingleNode(templates_tagstr);
					if ( node == null )
					{
						err	= new PError( "<templates>.", null, PBL.DEBUGLOC, err);
						success	= false;
					}
				}

				string		timestamp	= Provisioner.GetDateTimeStringForUIAppend();
				if ( sDateTime != null )
				{
					timestamp = sDateTime;
				}
				if ( success )
				{
					node				= node.FirstChild;
					while( success && node != null )
					{
						if ( node.Name == template_tagstr )
						{
							PTemplate		template		= null;
							if ( success )
							{
								template	= new	PTemplate();
								if ( template == null )
								{
									err	= new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC, err);
									success	= false;
								}
								else
								{
									String	id				= template.Guid;
								}
							}
							if ( success )
							{
								ImportRet		ret	= template.ImportXml2( node.OuterXml, tempPasswordCache );
								if ( ret == ImportRet.Failed )
								{
									success	= false;
									err	= new PError( null, null,PBL.DEBUGLOC, template.Error);
								}
								if ( ret == ImportRet.SucceededButInputRequired)
								{
									inputNeeded = true;
								}
							}
							if ( success && !importAsNew )
							{
								TemplateDef		templateDef	= TemplateDef.Get(ownerId, template.Other);
								if ( templateDef != null )
								{
									PTemplate	replacedTemplate		= new PTemplate(templateDef.TemplateIdn);
									if ( replacedTemplate.Id != 0 )
									{
										ImportRet		ret	= replacedTemplate.ImportXml2( node.OuterXml, tempPasswordCache );
										if ( ret == ImportRet.Failed )
										{
											success	= false;
											err	= new PError( null, null,PBL.DEBUGLOC, replacedTemplate.Error);
										}
										else
										{
											template			= replacedTemplate;
										}
										if ( ret == ImportRet.SucceededButInputRequired)
										{
											inputNeeded = true;
										}
									}
								}
							}
							if ( success )
							{
								if ( importAsNew )
								{
									// The timestamp suffix keeps the new name apart from an
									// existing template with the same name, because Commit rejects
									// a duplicate name for one owner.
									template.Name		= template.Name + timestamp;
								}
								else
								{
									// When an existing template is replaced, the exported id from
									// the XML is kept as the guid, so later imports of the same
									// file find and replace the same row again.
									template.guid		= template.Other;
								}
								template.OwnerId			= ownerId;
							}
							if ( success )
							{
								ptemplatesList.Add( template );
							}
						}
						node	= node.NextSibling;
					}
				}
				if ( success )
				{
					foreach( PTemplate template in ptemplatesList )
					{
						if ( !success )
						{
							break;
						}
						foreach( PTemplate_Included rt in template.IncludedTemplates )
						{
							if ( !success )
							{
								break;
							}
							success				= false;
							foreach( PTemplate t in ptemplatesList )
							{
								// Included templates in the XML point to their children by the
								// exported id, which is held here in Other. Each match is rebound
								// to the in-memory template and its current Guid, so the link
								// survives when importAsNew gives the child a new guid.
								if ( t.Other == rt.Guid )
								{
									rt.Guid			= t.Guid;
									rt.ChildTemplate = t;
									success = true;
								}
							}
							if ( !success)
							{
								String		msg		= L10n.GetString("Provisioning.XML.IncludedTemplateIsMissing")
													+ String.Format( " {0},{1}", rt.Name, rt.Guid)
													+ String.Format( " {0},{1}", template.Name, template.Other);
								err	= new PError( msg, null,PBL.DEBUGLOC, err);
							}
						}
					}
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.InternalError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}

			if (success)
			{
				try
				{
					OleDbHelper.BeginTransaction();

					if ( !success )
					{
						err	= new PError( null, null,PBL.DEBUGLOC, err);
					}
					// Imported templates may refer to one another in any order within the XML, so
					// commits repeat in passes until a pass commits nothing. Each pass commits
					// only the templates whose included templates already have Ids.
					for (int a = 0; a < ptemplatesList.Count; a++)
					{
						if ( !success )
						{
							break;
						}
						bool		committedOk	= true;
						for ( int b = 0; b < ptemplatesList.Count; b++ )
						{
							PTemplate	t	= (PTemplate)ptemplatesList[b];
							if ( t.NeedsToCommit && t.ReadyToCommit )
							{
								if ( !success )
								{
									break;
								}
								committedOk								= false;
								if ( !t.Commit() )
								{
									err	= new PError(null, null,String.Format("{0}Template {1} of {2}.", PBL.DEBUGLOC, b+1, ptemplatesList.Count), t.Error);
									success	= false;
									break;
								}
							}
						}
						if ( committedOk )
						{
							break;
						}
					}
				}
				catch ( Exception exception )
				{
					err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
					success	= false;
				}
				finally
				{
					OleDbHelper.CommitTransaction();
				}
			}
			return Importer.MapImportRet(success, inputNeeded);
		}

		/// <exception cref="System.Exception">
		/// <para>Other exceptions are routed from xmldoc.CreateElement();
		/// </para>
		/// </exception>
		public static bool	ExportXml( int templateId, bool includedTemplatesInXML, 
									out string templateXml, ref Dictionary<string, string> tempPasswordCache, ref PError err)
		{
			templateXml				= null;
			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}

			try
			{
				if ( success )
				{
					success	= ExportXml2(templateId, out templateXml, ref tempPasswordCache, ref err);
				}

				// ExportXml2 always wraps the template and all its descendants. Without included
				// templates, only the first template element is re-wrapped in a new templates
				// element.
				if ( !includedTemplatesInXML )
				{
					XmlDocument		xmldoc	= null;
					XmlNode			node	= null;
					if ( success )
					{
						xmldoc				= new XmlDocument();
						xmldoc.LoadXml(templateXml);
						node				= xmldoc.SelectSingleNode(templates_tagstr);
						if ( node == null )
						{
							err	= new PError( "L10n.Provisioning.Error.InvalidXml", null, PBL.DEBUGLOC+String.Format(" Missing tag=<templates>."), err);
							success	= false;
						}
					}

					if ( success )
					{
						node					= node.FirstChild;
						if ( node == null || node.Name.CompareTo( template_tagstr ) != 0 )
						{
							err	= new PError( "L10n.Provisioning.Error.InvalidXml", null, PBL.DEBUGLOC+String.Format(" Missing tag=<template>."), err);
							success	= false;
						}
					}
					if ( success )
					{
						XmlElement root				= xmldoc.CreateElement(templates_tagstr);
						root.AppendChild( node );
						templateXml					= root.OuterXml;
					}
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.InternalError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			return success;
		}

		/// <exception cref="System.Exception">
		/// <para>Other exceptions are routed from xmldoc.CreateElement();
		/// </para>
		/// </exception>
		internal static bool	ExportXml2( int templateId, out string templateXml, ref Dictionary<string, string> tempPasswordCache,
			ref PError err)
		{
			templateXml				= null;
			ArrayList	templateList	= new ArrayList();
			templateList.Add( templateId );

			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success )
			{
				return false;
			}

			if ( success )
			{
				success	= ExportXml( templateList, out templateXml, ref tempPasswordCache, ref err );
			}
			return success;
		}

		/// <exception cref="System.Exception">
		/// Thrown by XmlHelper.AddXmlAttribute.
		/// </exception>
		internal static bool	ExportXml(	ArrayList templateIdList, out string templatesXml, ref Dictionary<string, string> tempPasswordCache,
											ref PError err)
		{
			templatesXml				= null;
			ArrayList	ptemplateList	= new ArrayList();
			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}

			try
			{
				// 0. Assert 
				if ( success && templateIdList == null )
				{
					err	= new PError( "L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC, err);
					success	= false;
				}

				// 1. Resolve all of the dependencies.  In other words, we create
				// a collection of all of the templates represented by the template id
				if ( success )
				{
					foreach( int templateId in templateIdList )
					{
						if ( !success )
						{
							break;
						}
						// Passing true marks only the first call's template as primary; the
						// recursive calls for children pass false.
						success	= ExportXml( templateId, true, ref ptemplateList, ref err);
					}
				}

				// 2. Connect the sections to the templates
				if ( success )
				{
					foreach( PTemplate t in ptemplateList )
					{
						foreach( PTemplate_Included rt in t.IncludedTemplates )
						{
							foreach( PTemplate tress in ptemplateList )
							{
								if ( rt.ChildTemplateId == tress.Id )
								{
									rt.ChildTemplate	= tress;
								}
							}
						}
					}
				}

				// 3. Create an XML node that wraps up the entire collection
				// Using a "pseudo element name" of <templates> as an wrapper
				if ( success )
				{
					XmlDocument	xmldoc		= new XmlDocument();
					XmlElement	templatesElement		= xmldoc.CreateElement( templates_tagstr );
					string				xml	= null;
					StringBuilder		sb	= new StringBuilder();
					foreach ( PTemplate t in ptemplateList )
					{
						if ( !t.ExportXml( out xml, ref tempPasswordCache) )
						{
							err	= new PError( null, null, PBL.DEBUGLOC, t.Error );
							success	= false;
							break;
						}
						sb.Append( xml );
					}
					if ( success )
					{
						templatesElement.InnerXml	= sb.ToString();
						templatesXml				= templatesElement.OuterXml;
					}
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			return success;
		}

		/// <summary>
		/// Generates a collection of template's and inclded templates on a template.
		/// </summary>
		/// 
		/// <param name="templateId">
		/// <para>The Id of the template to get children of.
		/// </para>
		/// </param>
		/// 
		/// <param name="ptemplateList">
		/// <para>The list to populate with the current set of template path
		/// to the first template.  The way the routine ends it always populate
		/// index [0] with the templateId.  It assures that index [1] is the first
		/// template packaged into this template.</para></param>
		/// 
		/// <param name="err">
		/// <para>Returns a <Type>PError</Type> instance if the error condition indicated by
		/// the returned <Type>bool</Type> is genuine.  Please see the code sample for
		/// an example of how to use this parameter.</para></param>
		/// 
		/// <returns>Returns true for success, false otherwise.  If this method
		/// fails you should be able to break out the reason from examining the 
		/// err.Body.BusinessText.</returns>
		///
		/// <exception cref="System.Exception">
		/// <para>Thrown by OleDbCommand.ExecuteReader()
		/// </para>
		/// </exception>
		///
		internal static bool	ExportXml( int templateId, bool primaryTemplateFlag, ref ArrayList ptemplateList, ref PError err)
		{
			StringBuilder	sb	= new StringBuilder();
			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}

			try
			{
				// 0. Assert 
				if ( success && ptemplateList == null )
				{
					err	= new PError( "L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC, err);
					success	= false;
				}
				if ( success )
				{
					// Templates already in the list are skipped, so a child that is included along
					// several paths is exported once and the recursion ends.
					foreach ( PTemplate t in ptemplateList )
					{
						if ( t.Id == templateId )
						{
							// Already accounted for this one
							return true;
						}
					}
				}
				
				// 1. Get the actions as IDs associated with this template
				PTemplate			template	= null;
				if ( success )
				{
					template = new PTemplate(templateId);
					if ( template.Id == 0 )
					{
						err	= new PError( "L10n.Provisioning.Error.InvalidTemplate", null, PBL.DEBUGLOC, err);
						success	= false;
					}
				}
				if ( success )
				{
					if ( primaryTemplateFlag )
					{
						// The first template in the collection must not reference another template
						// by its idn into persistent storage, it would cause Illegal Cross-table-
						// reference. (IAM-671)
						template.Other	= "true";
					}
					else
					{
						template.Other	= "false";
					}
					ptemplateList.Add( template );
				}
				if ( success )
				{
					foreach( PTemplate_Included rt in template.IncludedTemplates )
					{
						if ( !success )
						{
							break;
						}
						success	= ExportXml( rt.ChildTemplateId, false, ref ptemplateList, ref err);
					}
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			return success;
		}

		/// <summary>
		/// Generates a collection of template's based on the template Idn that you pass.
		/// </summary>
		/// 
		/// <remarks>
		/// <para>This function is quite heavyweight, because it reads multiple tables
		/// from persistent data storage.  It also spins through each of the lists, returned
		/// from the .Gets, and calls Property.Add so the lists are sorted upon return.  This
		/// function is only used by the Browse class, and amortized over the number of
		/// categories and items present in a UI template designer this function imposes
		/// any meaningful performance penalty.
		/// </para>
		/// </remarks>
		/// 
		/// <param name="templateId">
		/// <para>The idn of the template, as stored in the dataIdn column of the Category
		/// and CategoryProperty tables, from which you want to begin.  Naturally there's a 
		/// restriction - the dataIdn correlates to a SubCategory.EntryType called CATEGORY_TYPE_TEMPLATE_DEF.
		/// </para></param>
		/// 
		/// <param name="ptemplateList">
		/// <para>OUTPUT parameter. Returns a list of Category objects that correlates to
		/// the Category objects in the UI.</para></param>
		/// 
		/// <param name="err">
		/// <para>Returns a <Type>PError</Type> instance if the error condition indicated by
		/// the returned <Type>bool</Type> is genuine.  Please see the code sample for
		/// an example of how to use this parameter.</para></param>
		/// 
		/// <returns>Returns true for success, false otherwise.  If this method
		/// fails you should be able to break out the reason from examining the 
		/// err.Body.BusinessText if you called from GetBrowse() above, or you
		/// can read the template information from persistent data storage like normal
		/// and you will find out what went wrong.
		/// </returns>
		///
		/// <exception cref="System.Exception">
		/// <para>Thrown by OleDbCommand.ExecuteReader()
		/// </para>
		/// </exception>
		///
		public static bool	Read( int templateId, out PTemplate template, ref PError err)
		{
			template				= null;

			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}

			try
			{
				if ( success )
				{
					template = new PTemplate(templateId);
					if ( template == null || template.Id == 0 )
					{
						err	= template.Error;
						success	= false;
					}
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			return success;
		}

		/// <summary>
		/// Generates a collection of template's based on the template Idn that you pass.
		/// </summary>
		/// 
		/// <remarks>
		/// <para>This function is quite heavyweight, because it reads multiple tables
		/// from persistent data storage.  It also spins through each of the lists, returned
		/// from the .Gets, and calls Property.Add so the lists are sorted upon return.  This
		/// function is only used by the Browse class, and amortized over the number of
		/// categories and items present in a UI template designer this function imposes
		/// any meaningful performance penalty.
		/// </para>
		/// </remarks>
		/// 
		/// <param name="templateId">
		/// <para>The idn of the template, as stored in the dataIdn column of the Category
		/// and CategoryProperty tables, from which you want to begin.  Naturally there's a 
		/// restriction - the dataIdn correlates to a SubCategory.EntryType called CATEGORY_TYPE_TEMPLATE_DEF.
		/// </para></param>
		/// 
		/// <param name="ptemplateList">
		/// <para>OUTPUT parameter. Returns a list of Category objects that correlates to
		/// the Category objects in the UI.</para></param>
		/// 
		/// <param name="err">
		/// <para>Returns a <Type>PError</Type> instance if the error condition indicated by
		/// the returned <Type>bool</Type> is genuine.  Please see the code sample for
		/// an example of how to use this parameter.</para></param>
		/// 
		/// <returns>Returns true for success, false otherwise.  If this method
		/// fails you should be able to break out the reason from examining the 
		/// err.Body.BusinessText if you called from GetBrowse() above, or you
		/// can read the template information from persistent data storage like normal
		/// and you will find out what went wrong.
		/// </returns>
		public static bool	GetTemplates( int ownerId, int parentGroupId, out ArrayList ptreeList, ref PError err)
		{
			ptreeList				= new ArrayList();
			ArrayList				templateIdnList	= new ArrayList();

			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}

			try
			{
				if ( success )
				{
					success	= PUser.ValidateProvisioningIsVisibleRight( ref err );
				}

				// 1. Read the CategoryType record that enumerates a template.
				PresentationNode			node	= null;
				if ( success )
				{
					// Group 0 means the owner's top-level Database node; a negative group Id
					// leaves the node null and fails the call.
					if ( parentGroupId == 0 )
					{
						node	= new PresentationNode(PresentationNode.Type.Database, ownerId);
					}
					else if ( parentGroupId > 0 )
					{
						node	= PresentationNode.Get( parentGroupId );
					}
					if ( node == null )
					{
						err	= new PError( "L10n.Provisioning.Error.InvalidParentGroup", null, PBL.DEBUGLOC, err);
						success	= false;
					}
				}
				
				TemplateDef[]		defs	= null;
				if ( success )
				{
				// 2. Generate the list of subcategory and subcategory properties
				// using a detectable fall through.
					switch ( node.EntryType )
					{
						case PresentationNode.Type.Database:
							defs	= TemplateDef.GetByOwnerIdn( node.EntryIdn );
							break;
						case PresentationNode.Type.DynamicAccount:
							// Be careful from the memory perspective, this does not scale!!!  We only
							// do this once, in a desktop-like UI, so it's "fair" to call this deprecated
							// method here.  The data returned to the GetTemplates() is the same
							// as GetDatabaseTemplates() and GetDynamicAccountTemplates().
								int[]		array	= TemplateGrouping.GetTemplateIdnArrayUsingGroupIdn( node.EntryIdn );
								if ( array != null )
								{
									defs	= TemplateDef.Get( array );
								}
							break;
					}				
				}
				if ( success && defs != null)
				{
					for ( int i = 0; i < defs.Length; i++)
					{
						PTemplate		t	= new PTemplate(defs[i]);
						t.ParentGroupId	= parentGroupId;
						ptreeList.Add( t );
					}
				}
				if ( success )
				{
					// The list is sorted by name through CompareTo, using the current culture.
					ptreeList.Sort();
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}

			if ( !success )
			{
				err	= new PError( "L10n.Provisioning.Error.UnableGetListOfTemplates", null, PBL.DEBUGLOC, err);
			}
			return success;
		}

		public static bool	GetIncludedTemplates( int templateId, out ArrayList ptemplateList, ref PError err)
		{
			ptemplateList				= new ArrayList();
			
			int []			templateIdnArray	= null;

			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}

			try
			{
				// Authenticate the first time out, assure any leaf nodes are valid as well
				if ( success )
				{
					success	= PUser.ValidateProvisioningIsVisibleRight( ref err );
				}
				if ( success )
				{
					templateIdnArray	= TemplateRelationship.GetChildIdnArrayUsingParentIdn( templateId );
				}

				// Iterate any actions/templates we picked up at the section level
				if ( success && templateIdnArray != null )
				{
					PTemplate		template	= null;
					foreach( int templatesToInclude in templateIdnArray )
					{
						if ( success )
						{
							success	= Read( templatesToInclude, out template, ref err);
						}
						if ( success )
						{
							ptemplateList.Add( template );
						}
						else
						{
							break;
						}
					}
					ptemplateList.Sort();
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}

			return success;
		}

		/// <summary>
		/// Retrieves the list of templates that would be damaged by changing the owner of this template.
		/// </summary>
		/// 
		/// <remarks>
		/// This function is guarenteed that we can always change the owner of a public template.
		/// </remarks>
		/// 
		/// <param name="templateId">
		/// The ID of the template that we're planning on changing the owner of.
		/// </param>
		/// 
		/// <param name="newOwnerId">
		/// The ID of the user we want to change the ownership of the template to.
		/// </param>
		/// 
		/// <param name="ptemplateList">
		/// OUTPUT parameter: <br></br>
		/// A list of PTemplate objects that will be damaged when we change the owner of this
		/// public template.
		/// </param>
		/// 
		/// <param name="err">
		/// Returns a <Type>PError</Type> instance if the error condition indicated by
		/// the returned <Type>bool</Type> is genuine.  Please see the code sample for
		/// an example of how to use this parameter.
		/// </param>
		/// 
		/// <returns>
		/// Returns true on success, false on failure.  If the method returns false,
		/// you should be able to inspect the <Type>PProvError</Type>
		/// structure by looking at the err[x].ErrorQueue where x < err.Length.
		/// </returns>
		///
		public static bool GetChangeOwnerProblemTemplates( int templateId, int newOwnerId, out ArrayList ptemplateList, ref PError err)
		{
			ptemplateList				= new ArrayList();
	
			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool						success					= true;
			if ( !success)
			{
				return false;
			}

			ArrayList					descendantTemplateIds	= new ArrayList();
			ArrayList					potentialTemplateIds	= new ArrayList();

			try
			{
				if ( success )
				{
					success	= PUser.ValidateProvisioningIsVisibleRight( ref err );
				}
				PTemplate	template	= null;
				if ( success )
				{
					template	= new PTemplate(templateId);
					if ( template == null || template.Id == 0 )
					{
						err	= new PError( "L10n.Provisioning.Error.InvalidTemplate", null, PBL.DEBUGLOC, err);
						success	= false;
					}
				}
				if ( success )
				{
					success				= GetDescendantTemplateIds( templateId, ref descendantTemplateIds, ref err);
				}
				if ( success )
				{
					// We only need to validate if we're moving up from a User Template to a Public Template
					if ( template.OwnerId == PublicOwnerId && newOwnerId != PublicOwnerId)
					{
						// Get all of the Ancestors
						foreach( int candidateTemplateId in descendantTemplateIds )
						{
							success				= GetAncestorTemplateIds( candidateTemplateId, ref potentialTemplateIds, ref err);
							if ( !success )
							{
								break;
							}
						}
					}
					else
					{
						foreach( int candidateTemplateId in descendantTemplateIds )
						{
							PTemplate	candidateTemplate	= new PTemplate(candidateTemplateId);
							if ( candidateTemplate != null && candidateTemplate.Id > 0 
								&& candidateTemplate.OwnerId != PublicOwnerId && candidateTemplate.OwnerId != newOwnerId)
							{
								potentialTemplateIds.Add( candidateTemplate.Id);
							}
						}
					}
				}
				if ( success )
				{
					// The template whose owner changes is not reported as a problem template.
					potentialTemplateIds.Remove( templateId );
				}
				if ( success )
				{
					PTemplate	problemTemplate	= null;
					foreach( int templatesToInclude in potentialTemplateIds )
					{
						success	= Read( templatesToInclude, out problemTemplate, ref err);
						if ( !success )
						{
							break;
						}
						ptemplateList.Add( problemTemplate );
					}
					ptemplateList.Sort();
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			return success;
		}

		/// <summary>
		/// Gets all the templates and included templates as a list.
		/// </summary>
		/// 
		/// <param name="ownerId">
		/// The ID of the template owner (user).
		/// </param>
		/// 
		/// <param name="ptemplateList">
		/// OUTPUT parameter: <br></br>
		/// A list to be populated with all the templates and included templates.
		/// </param>
		/// 
		/// <param name="err">
		/// Returns a <Type>PError</Type> instance if the error condition indicated by
		/// the returned <Type>bool</Type> is genuine.  Please see the code sample for
		/// an example of how to use this parameter.
		/// </param>
		/// 
		/// <returns>
		/// Returns true on success, false on failure.  If the method returns false,
		/// you should be able to inspect the <Type>PProvError</Type>
		/// structure by looking at the err[x].ErrorQueue where x < err.Length.
		/// </returns>
		///
		public static bool	GetDescendantTemplates( int templateId, out ArrayList ptemplateList, ref PError err)
		{
			ptemplateList				= new ArrayList();
			ArrayList					descendantTemplateIds	= new ArrayList();

			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool						success					= true;
			if ( !success)
			{
				return false;
			}

			try
			{
				if ( success )
				{
					success	= PUser.ValidateProvisioningIsVisibleRight( ref err );
				}
				if ( success )
				{
					success			= GetDescendantTemplateIds( templateId, ref descendantTemplateIds, ref err);
				}
				if ( success )
				{
					descendantTemplateIds.Remove( templateId );
				}
				if ( success )
				{
					PTemplate	template	= null;
					foreach( int templatesToInclude in descendantTemplateIds )
					{
						success	= Read( templatesToInclude, out template, ref err);
						if ( !success )
						{
							break;
						}
						ptemplateList.Add( template );
					}
					ptemplateList.Sort();
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			return success;
		}

		/// <summary>
		/// The recursion function - recursion is reported to save space in storage, and strangely enough in processing.
		/// Recursion is also a favorite question to ask on interviews, as it doesn't show up much in regular business work.
		/// </summary>
		/// <param name="templateId">The database Id of the template we are working on / docilely obliging to conquer.</param>
		/// <param name="list">The list we are building up.</param>
		/// <param name="err">Error - the div that is always left wide open for holly errors to creep in. To creep out.</param>
		/// <returns>Return true on success, false on failure.  If the method returns false,
		/// you should be able to inspect the <Type>PProvError</Type>
		/// structure by looking at the err[x].ErrorQueue where x &lt; err.Length.</returns>
		internal static bool GetDescendantTemplateIds( int templateId, ref ArrayList list, ref PError err)
		{
			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}

			try
			{
				// 1. Assert
				if ( success && list == null )
				{
					err	= new PError( "L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC, err);
					success	= false;
				}
				
				// 2. Add templateId to the collection
				if ( success && list.Contains( templateId ) )
				{
					return success;
				}
				else
				{
					if ( success )
					{
						// Add the templateId to the collection
						list.Add( templateId );
					}
				}
				int[]				templateIdnArrayOfIncludedTemplates	=	null;
				if ( success )
				{
					try
					{
						templateIdnArrayOfIncludedTemplates	= TemplateRelationship.GetChildIdnArrayUsingParentIdn( templateId );

						// 3. Recurse to the leaf nodes, which means there isn't any included
						// templates anymore ...
						if ( templateIdnArrayOfIncludedTemplates != null
							&& templateIdnArrayOfIncludedTemplates.Length != 0)
						{
							foreach ( int templateIdn in templateIdnArrayOfIncludedTemplates)
							{
								if ( success )
								{
									success		= GetDescendantTemplateIds( templateIdn, ref list, ref err);
								}
							}
						}
					}
					catch( Exception exception )
					{
						err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
						success	= false;
					}
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			return success;

		}

		/// <summary>
		/// Gets all the parents templates as a list
		/// </summary>
		/// 
		/// <param name="ownerId">
		/// The ID of the template owner (user).
		/// </param>
		/// 
		/// <param name="ptemplateList">
		/// OUTPUT parameter: <br></br>
		/// A list to be populated with all the parent templates.
		/// </param>
		/// 
		/// <param name="err">
		/// Returns a <Type>PError</Type> instance if the error condition indicated by
		/// the returned <Type>bool</Type> is genuine.  Please see the code sample for
		/// an example of how to use this parameter.
		/// </param>
		/// 
		/// <returns>
		/// Returns true on success, false on failure.  If the method returns false,
		/// you should be able to inspect the <Type>PProvError</Type>
		/// structure by looking at the err[x].ErrorQueue where x < err.Length.
		/// </returns>
		///
		public static bool	GetAncestorTemplates( int templateId, out ArrayList ptemplateList, ref PError err)
		{
			ptemplateList				= new ArrayList();
			ArrayList					parentTemplateIds	= new ArrayList();

			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool						success					= true;
			if ( !success)
			{
				return false;
			}

			try
			{
				if ( success )
				{
					success	= PUser.ValidateProvisioningIsVisibleRight( ref err );
				}
				if ( success )
				{
					success			= GetAncestorTemplateIds( templateId, ref parentTemplateIds, ref err);
				}
				if ( success )
				{
					parentTemplateIds.Remove( templateId );
				}
				if ( success )
				{
					PTemplate	template	= null;
					foreach( int templatesToInclude in parentTemplateIds )
					{
						success	= Read( templatesToInclude, out template, ref err);
						if ( !success )
						{
							break;
						}
						ptemplateList.Add( template );
					}
					ptemplateList.Sort();
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			return success;
		}

		/// <summary>
		/// Internal recursive function that populates the list with template ids looking up the chain.
		/// </summary>
		/// <param name="templateId">The template we are looking for the parents of.</param>
		/// <param name="list">The list that we keep track of all the templates that include this one directly or indirectly.  Like a melting snowball built into a semi.</param>
		/// <param name="err">returned on failure, otherwise not touched (and that's sparing with your memory).</param>
		/// <returns>Return true on success, false on failure.  If the method returns false,
		/// you should be able to inspect the <Type>PProvError</Type>
		/// structure by looking at the err[x].ErrorQueue where x &lt; err.Length.</returns>
		internal static bool GetAncestorTemplateIds( int templateId, ref ArrayList list, ref PError err)
		{
			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}

			// 1. Assert
			if ( success && list == null )
			{
				err	= new PError( "L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC, err);
				success	= false;
			}
				
			// 2. Add templateId to the collection
			if ( success && list.Contains( templateId) )
			{
				// Guard against programming errors that would lead to infinite recursion
				// Or excessive processing
				return success;
			}
			else
			{
				if ( success )
				{
					list.Add( templateId );
				}
			}
			
			// 3. Recusively ascend the chain of templates
			if ( success )
			{
				try
				{
					int[]	parentArray	= TemplateRelationship.GetParentIdnArrayUsingChildIdn( templateId );
					if ( parentArray != null && parentArray.Length != 0 )
					{
						foreach( int	parent	in	parentArray	)
						{
							if ( success )
							{
								success	= GetAncestorTemplateIds( parent, ref list, ref err);
							}
						}
					}
				}
				catch( Exception exception )
				{
					err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
					success	= false;
				}
			}
			return success;
		}

		/// <summary>
		/// Generates a collection of the five standard sections
		/// that make up a template.
		/// </summary>
		/// 
		/// <param name="templateId">
		/// <para>The id of the template.
		/// </para></param>
		/// 
		/// <param name="ptreeList">
		/// <para>OUTPUT parameter. Returns a list of PTree objects that correlates to
		/// the Category objects in the UI.</para></param>
		/// 
		/// <param name="err">
		/// <para>Returns a <Type>PError</Type> instance if the error condition indicated by
		/// the returned <Type>bool</Type> is genuine.  Please see the code sample for
		/// an example of how to use this parameter.</para></param>
		/// 
		/// <returns>Returns true for success, false otherwise.
		/// </returns>
		///
		public static bool	GetAllTemplates( int ownerId, out ArrayList ptreeList, ref PError err)
		{
			ptreeList				= null;

			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}

			if ( success )
			{
				success	= GetTemplates( ownerId, 0, out ptreeList, ref err );
			}
			
			return success;
		}

		/// <summary>
		/// Get all the actions in the Template, across all sections.
		/// </summary>
		/// 
		/// <remarks>
		/// This is more heavyweight than one might like, since it recreates a PAction 
		/// instance  from persistent data storage across all sections of the template.  
		/// Typically this is questionable design, however it's used by the GUI so we
		/// recount a few instances of the business objects tree.
		/// </remarks>
		/// 
		/// <param name="templateId">
		/// <para>Database Idn.
		/// </para></param>
		///
		/// <param name="ptreeList">
		/// <para>OUTPUT parameter. Returns a list of PAction objects that is throughly
		/// optimized to populate a UI instance of a template.
		/// </para></param>
		/// 
		/// <param name="err">
		/// <para>Returns a <Type>PError</Type> instance if the error condition indicated by
		/// the returned <Type>bool</Type> is genuine.  Please see the code sample for
		/// an example of how to use this parameter.</para></param>
		/// 
		/// <returns>Returns true for success, false otherwise.
		/// </returns>
		///
		public static bool	GetAllActions( int templateId, out ArrayList ptreeList, ref PError err)
		{
			ptreeList				= new ArrayList();
			ArrayList	sectionArray	= null;

			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}

			try
			{
				// Authenticate the first time out, assure any leaf nodes are valid as well
				if ( success )
				{
					success		= PSection.GetSections( out sectionArray, ref err );
				}
				if ( success )
				{
					ArrayList	operationArray	= null;
					foreach( PSection s in sectionArray )
					{
						if ( success )
						{
							success	= GetActions( templateId, s.Id , out operationArray, ref err);
						}
						if ( success )
						{
							ptreeList.AddRange( operationArray );
						}
						else
						{
							break;
						}
					}
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}

			return success;
		}

		/// <summary>
		/// Method that gets all the actions in a section.
		/// </summary>
		/// 
		/// <remarks>
		/// <para>This method is heavyweight, because it reads multiple tables
		/// from persistent data storage.  It creates several instances of the
		/// business object <Type>PAction</Type>.  It also spins through each of the lists, returned
		/// from the .Gets, and calls Property.Add so the lists are sorted upon return.
		/// This function is only used by the Browse class, and amortized over the
		/// number of categories and items present in a UI template designer this
		/// function imposes any meaningful performance penalty.
		///
		/// </para></remarks>
		///
		/// <param name="templateId">
		/// <para>The Id of the template that is to be read.
		/// </para></param>
		/// 
		/// <param name="sectionId">
		/// <para>The id of the section of the template.
		/// </para></param>
		/// 
		/// <param name="ptreeList">
		/// <para>OUTPUT parameter. Returns a list of PTree objects that correlates to
		/// the Category objects in the UI.</para></param>
		/// 
		/// <param name="err">
		/// <para>Returns a <Type>PError</Type> instance if the error condition indicated by
		/// the returned <Type>bool</Type> is genuine.  Please see the code sample for
		/// an example of how to use this parameter.</para></param>
		/// 
		/// <returns>Returns true on success, false otherwise.  If this method
		/// fails you should be able to break out the reason from examining the 
		/// err.Body.BusinessText if you called from GetBrowse() above, or you
		/// can read the template information from persistent data storage like normal
		/// and you will find out what went wrong.
		/// </returns>

		public static bool	GetActions( int templateId, int sectionId, out ArrayList ptreeList, ref PError err)
		{
				ptreeList				= new ArrayList();

			// Assures success if this method is called by another method, and that
			// method had a failure.  This is an important programming technique
			bool			success	= true;
			if ( !success)
			{
				return false;
			}

			try
			{
				// Authenticate the first time out, assure any leaf nodes are valid as well
				if ( success )
				{
					success	= PUser.ValidateProvisioningIsVisibleRight( ref err );
				}
				if ( success )
				{
					ActionOrder[]		orderArray		= PAction.ActionOrder_Get( templateId, sectionId);
			
					if ( orderArray != null )
					{
						PTree			leaf;
						foreach( ActionOrder order in orderArray )
						{
							leaf				= null;
							if ( order.EntryType == FlowEntryType.Action )
							{
								success	= PAction.Read( order.FlowEntryIdn, out leaf, ref err );
							}
							else if ( order.EntryType == FlowEntryType.Template )
							{
								success	= PTemplate_Placeholder.Read( order.FlowEntryIdn, out leaf, ref err );
							}
							else if ( order.EntryType == FlowEntryType.If)
							{
								success	= PCondition.Read( order.FlowEntryIdn, out leaf, ref err );
							}
							if ( !success )
							{
								break;
							}
							if ( leaf != null )
							{
								ptreeList.Add( leaf );
							}
						}
					}
				}

				// Feature 4948
				if ( success )
				{
					foreach( PTree action in ptreeList )
					{
						if ( action.NodeType == ElementNodeType.Template_Placeholder )
						{
							PTemplate_Placeholder	placeholder	= (PTemplate_Placeholder)action;
							if ( placeholder.IncludedTemplate == null )
							{
								// A placeholder read on its own gets an include object built from
								// the template and the child Id, so that its IncludedTemplate is
								// never null after this call.
								placeholder.IncludedTemplate	= new PTemplate_Included(templateId, placeholder.IncludedTemplateId);
							}
						}
					}
				}
			}
			catch ( Exception exception )
			{
				err	= new PError( "L10n.Provisioning.Error.DatabaseError", null,PBL.DEBUGLOC+exception.Message, err);
				success	= false;
			}
			if ( !success )
			{
				err	= new PError( "L10n.Provisioning.Error.UnableGetListOfActions", null, PBL.DEBUGLOC, err);
			}

			return success;
		}
		#endregion
		
		/// <summary>
		/// Compare method required by IComparable, for collection sorts
		/// </summary>
		/// <param name="obj">Generic object to perform the compare operation against</param>
		/// <returns>Standard return values for compare function</returns>
		public int CompareTo(Object obj)
		{
			// Groups sort before templates; any other object compares equal.
			if ( obj is PGroup)
			{
				return 1;
			}
			else if ( obj is PTemplate )
			{
				return String.Compare(Name, ((PTemplate)obj).Name, false, System.Globalization.CultureInfo.CurrentCulture);
			}
			return 0;
		}

	}
}

#region PreBoot_Environments

namespace CyviVia.Provisioning.Business
{

	/// <summary>
	/// Represents all of the <Type>PPreBootOS</Type> enumerator values: the environment a
	/// template's first actions run in (a template's Preboot_OS).
	/// </summary>
	public enum PreBoot_Environments
	{
		/// <summary>
		/// Value of 0
		/// </summary>
		NotSpecified	= 0,
		/// <summary>
		/// Value of 1
		/// </summary>
		WindowsPE		= 1,
		/// <summary>
		/// Value of 2: the Mac netboot environment
		/// </summary>
		Netboot			= 2,
		/// <summary>
		/// Value of 3: the bootix Linux PE
		/// </summary>
		bootixLinuxPE	= 3
	}

}
#endregion
