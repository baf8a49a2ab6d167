using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using CyviVia.Provisioning.Data;
using System.Globalization;
using CyviVia.ManagementSuite.SoftwareDistribution.Business;


namespace CyviVia.Provisioning.Business
{
	/// <summary>
	/// An if/else node in a template. Its children are the actions it runs, kept in list order, and
	/// each child's SectionOrder matches its index.
	/// </summary>
	public class PCondition : PTree, IPAction
	{
		private string _logLocation = string.Empty;
		private int _ConditionIdn;
		private bool _Not;

		[SuppressMessage("Microsoft.Design","CA1051:DoNotDeclareVisibleInstanceFields", Justification="This is an exception")]
		public int ActionCount;

		private string _Name;
		private Condition_Type _ConditionType;
		private PAction _Action;
		protected int parentTemplateId;
		protected int parentSectionId;
		/// <summary>
		/// -1 marks an order that has not been assigned yet. Commit replaces it with the next free
		/// order in the section.
		/// </summary>
		protected int parentSectionOrder = -1;

		public const string condition_tagstr = "condition";
        public const string xmlsnippet_tagstr = "xmlsnippet";
        public const string name_attrstr = "name";
        public const string snippet_typestr = "type";
        public const string condition_typestr = "Condition-Type";
        public const string state_attrstr = "state";
        private const string idn_attrstr = "idn";
		

		#region Constructors
		/// <summary>
		/// Every constructor calls Refresh. With nId of 0, that resets the object to a new, unsaved
		/// IF condition.
		/// </summary>
		public PCondition() : base()
		{
			this.nodeType = ElementNodeType.Condition;
			nId = 0;
			Description = L10n.GetString("ui.provisioning.condition.addActions");
			this.Refresh();
		}

		public PCondition(string LogLocation) : base()
		{
			this.logLocation = LogLocation;
			this.nodeType = ElementNodeType.Condition;
			nId = 0;
			Description = L10n.GetString("ui.provisioning.condition.addActions");
			this.Refresh();
		}

		/// <summary>
		/// A positive id makes Refresh load the condition and its children from the database.
		/// </summary>
		public PCondition(int actionOrderIdn)
		{
			nId = actionOrderIdn;
			this.nodeType = ElementNodeType.Condition;
			Description = L10n.GetString("ui.provisioning.condition.addActions");
			this.Refresh();
		}

		public PCondition(int actionOrderIdn, string LogLocation)
		{
			logLocation = LogLocation;
			nId = actionOrderIdn;
			this.nodeType = ElementNodeType.Condition;
			Description = L10n.GetString("ui.provisioning.condition.addActions");
			this.Refresh();
		}

		/// <summary>
		/// Copy construtor
		/// </summary>
		/// <param name="Condition"></param>
		public PCondition(PCondition Condition)
		{
			logLocation = Condition.logLocation;
			// nId is 0, so committing the copy writes new rows instead of changing the original.
			// Only PAction children are copied.
			nId = 0;
			this.nodeType = Condition.NodeType;
			this.ConditionType = Condition.ConditionType;
			this.Not = Condition.Not;
			Description = Condition.Description;

			foreach(PTree pt in Condition.Child)
			{
				if (pt is PAction  == false)
					continue;

				PAction pa = ((PAction)pt).Clone();
				pa.SectionId = Id; //the new Action is being added to this condition
				pa.SectionOrder = ((PAction)pt).SectionOrder ;
				Child.Add(pa);
			}
			this.TemplateId = Condition.TemplateId;
			this.SectionId = Condition.SectionId;
			// A copy always needs saving, even if the original had no changes.
			this.needsToCommit = true;
		}
		#endregion Constructors	


		/// <summary>
		/// Return a copy of the passed in stack.  This is a deep copy operation.  So the new stack
		/// will reference completely new objects for all condition contents.
		/// </summary>
		/// <param name="orig">PCondition</param>
		/// <returns>PCondition</returns>
		public static PCondition getInstance(PCondition orig)
		{
			if (orig == null)
			{
				throw new ArgumentNullException("orig", "Bad or missing object");
			}
			return(orig.Clone());
		}

		public string logLocation
		{
			get {return(_logLocation);}
			set {_logLocation = value;}
		}

		public bool ValidForFinalOS(POSDef os)
		{
			return true;
		}

		public bool ValidForPrebootOS(PreBoot_Environments pe)
		{
			return true;
		}

		public bool Not
		{
			set
			{
				needsToCommit = true;
				_Not = value;
			}
			get
			{
				return(_Not);
			}
		}
		
		/// <summary>
		/// The name is always built from the condition type and, for IF, the first action's name. A
		/// value passed to the setter is kept but never returned here.
		/// </summary>
		public override string Name
		{
			get 
			{
				if (Action == null)
				{
					return ( (ConditionType == Condition_Type.IF) ? L10n.GetString("Template.IF.Node.Default") : L10n.GetString("Template.Else.Node.Default"));
				}

				return ( (ConditionType == Condition_Type.IF) ? L10n.GetString("Template.IF.Node") + " ( " + Action.Name + " )" : L10n.GetString("Template.Else.Node") + " ( " + Action.Name + " )"); 
			}
			set 
			{
				_Name = value;
			}
		}

		public Condition_Type ConditionType
		{
			set {
				// Switching to Else overwrites Description with the Else text. Switching back to
				// IF does not restore the earlier text.
				if (value == Condition_Type.Else)
					this.Description = L10n.GetString("ui.provisioning.condition.else");
				needsToCommit = true; 
				_ConditionType = value ;
			}
			get {return _ConditionType ;}
		}

		public PAction Action
		{
			set {needsToCommit = true; _Action = value ;}
			// Only an IF condition has an Action, and it is the first child. Else always gives
			// null, and the setter's value is never read back.
			get { if (this.ConditionType == Condition_Type.IF)  return((this.Child.Count > 0 ) ? (PAction)this.Child[0] : null); else return null;}
		}

		/// <summary>
		/// get/set method for the template id.  If the object already has an id assigned then set is ignored.
		/// </summary>
		public int TemplateId
		{
			get{return(parentTemplateId);}
			set
			{
				// Once the condition has an Id, its parent template cannot be changed through this
				// setter.
				if (Id == 0)
				{
					needsToCommit = true;
					parentTemplateId = value;
				}
			}
		}

		/// <summary>
		/// get/set method for the section id.  If the object already has an id assigned then set is ignored
		/// </summary>
		public int SectionId
		{
			get {return(parentSectionId);}
			set
			{
				if (Id == 0)
				{
					needsToCommit = true;
					parentSectionId = value;
				}
			}
		}

		public override int SectionOrder
		{
			// An unassigned order of -1 is reported as 0.
			get {return((parentSectionOrder<0) ? 0 : parentSectionOrder);}
			set
			{
				needsToCommit = true;
				parentSectionOrder = value;
			}
		}

		new public PCondition Clone()
		{
			return(new PCondition(this));
		}

		public override bool Commit()
		{
			base.err = null;

			// Nothing is written unless this condition or one of its children has changed.
			if(!NeedsToCommit)
				return true;

			if (!ReadyToCommit)
			{
				err = new PError("L10n.Provisioning.Error.NotReadyToCommit", null, PBL.DEBUGLOC,err);
				return(false);
			}

			bool stat = true;
			try
			{
				OleDbHelper.BeginTransaction();
				
				stat = Create(ref err);

				CyviVia.Provisioning.Data.ActionOrder actionOrder2 = null;

				// Assign a dummy section order if not already set
				if (stat == true)
				{
					// A negative order means none was assigned yet, so the condition goes after
					// the highest order already used in its section. With orders 0, 1 and 4 it
					// gets 5; with no rows it gets 0.
					if (parentSectionOrder < 0) // must reorder sections when this section is done
					{
						int hi=-1;
						ActionOrder[] actionOrders = ActionOrder_Get(this.TemplateId, this.SectionId);
						if (actionOrders != null)
						{
							for(int i=0 ; i < actionOrders.Length ; i++)
							{
								if (actionOrders[i].Order > hi)
									hi=actionOrders[i].Order;

							}
						}
						this.SectionOrder = ++hi;
					}
				}

				// This is looked up by the condition's own Id, so a condition that was already
				// saved updates its existing order row and is not inserted a second time.
				actionOrder2 = PCondition.ActionOrder_Get(this.Id);

				if(actionOrder2 != null)
				{
					if (stat == true)
					{
						actionOrder2.EntryIdn = _ConditionIdn;
						actionOrder2.Order = SectionOrder;
						actionOrder2.SectionIdn = SectionId;
						actionOrder2.Write();								
					}
				}
				else
				{
					if (stat == true)
					{
						//Write new ActionOrder entry
						int newId = 0;

						// If the actionOrder2 object is already populated with the IDs we are supposed to insert,
						// then the object being written confict and do not need to be written.  This would happend
						// if the section comes from the library and the for some reason the ids were conflicting in nature. I.E. They exist.
						if (! (actionOrder2 != null && 
							actionOrder2.FlowEntryIdn == this.Id &&
							actionOrder2.Order == this.SectionOrder &&
							actionOrder2.EntryIdn == this._ConditionIdn))
						{
							FlowEntryFactory fef = FlowEntryFactory.getInstance();
							FlowEntry fe = fef.create(this.TemplateId, this.SectionId , this.SectionOrder, FlowEntryType.CONDITION_NODE, this._ConditionIdn);

							if (fe != null)
							{
								newId = fe.Write();
								// Ids below Data.Condition.MinimumOrderId are not accepted. The
								// new row is deleted and written again until the id reaches that
								// minimum.
								while(newId < Data.Condition.MinimumOrderId)
								{
									fe.Delete();
									fe = fef.create(this.TemplateId, this.SectionId , this.SectionOrder, FlowEntryType.CONDITION_NODE, this._ConditionIdn);
									newId = fe.Write();
								}
									

								if (OleDbHelper.IsValidIdnRange(newId) == false)
								{
									err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
									stat = false;
								}
							}

							if (stat == true)
							{
								this.nId = newId;
							}
						}
					}
				}

				//Iters the child list and commits every child item
				foreach(PTree pTree in this.child)
				{
					if (pTree is PAction)
					{
						((PAction)pTree).SectionId = this.Id;
						((PAction)pTree).TemplateId = this.TemplateId;
					}
					if (pTree.Commit() == false)
					{
						err = new PError(null, null, PBL.DEBUGLOC, pTree.Error);
						stat = false;
					}
				}

				// Commit and rollback pair with the BeginTransaction above. needsToCommit is
				// cleared only on success, so after a failed commit the next call tries again.
				if (stat == true)
				{
					OleDbHelper.CommitTransaction();
				}
				else
				{
					OleDbHelper.RollbackTransaction();
				}
			}
			catch (Exception ex)
			{
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err);
				stat = false;
				OleDbHelper.RollbackTransaction();
			}
			if (stat == true)
			{
				this.needsToCommit = false;
			}
			return stat;
		}


		/// <summary>
		/// Returns null rather than an empty array when the section has no entries.
		/// </summary>
		static internal ActionOrder[] ActionOrder_Get(int templateIdn, int sectionIdn)
		{
			FlowEntryFactory fef = FlowEntryFactory.getInstance();
			FlowEntry[] fea = fef.fetch(templateIdn, sectionIdn);
			if ( (fea != null ) && (fea.Length > 0))
			{
				CyviVia.Provisioning.Data.ActionOrder[] ret = new ActionOrder[fea.Length];
				fea.CopyTo(ret, 0);
				return(ret);
			}
			return(null);
		}

		public override bool NeedsToCommit
		{
			get 
			{  
				// A condition counts as changed if any of its children has changed, so Commit also
				// runs for edits made only to children.
				bool need = needsToCommit;
				if ((need == false) && (child != null))
				{
					foreach (PTree pTree in child)
					{
						if (pTree.NeedsToCommit)
						{
							need = true;
							break;
						}
					}
				}
				return(need);
			}
		}

		public bool Create(ref PError err)
		{
			bool stat = true;

			if (stat == false)
				return false;

			//create
			try {
				// With no action, for example an Else node, 0 is stored as the action id.
				if (Action != null)
					this._ConditionIdn = CyviVia.Provisioning.Data.Condition.Write(this._ConditionIdn, this.Description, Action.ActionIdn, Convert.ToInt32(this.ConditionType ), this.Not);
				else
					this._ConditionIdn = CyviVia.Provisioning.Data.Condition.Write(this._ConditionIdn, this.Description, 0, Convert.ToInt32(this.ConditionType ), this.Not);
			}
			catch(Exception ex) {
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err);
				stat=false;
			}

			return stat;
		}

		static public bool Read(int conditionId, out PCondition condition, ref PError err)
		{
			condition = null;
			bool stat = true;
			if (stat == false)
				return(false);

			try 
			{
				if (stat == true)
				{
					//new PCondition object implicitly populates with condition that Id represents
					condition = new PCondition(conditionId);
					// The constructor does not throw when the load fails. It leaves Id at 0, and
					// that is how the failure is detected.
					if (condition == null || condition.Id == 0)
					{
						err = new PError("L10n.Provisioning.Error.InvalidCondition", null, PBL.DEBUGLOC, err);
						stat = false;
					}
				}
			}
			catch (Exception ex)
			{
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message ,err);
				stat = false;
			}
			return(stat);
		}

		static public bool Read(int conditionId, out PTree condition, ref PError err)
		{
			PCondition cAct = null;
			bool stat = Read(conditionId, out cAct, ref err);
			condition = cAct;
			return(stat);
		}

		
		/// <summary>
		/// Delete function for object.  Object will be removed from database.  Object contents will
		/// remain in tact. This object is a virtual overload.
		/// </summary>
		/// <returns>bool</returns>
		public override bool Delete()
		{
			// The object is reset to an unsaved default whether or not the delete succeeded. Any
			// error is not kept on the object.
			bool ret;
			PError localErr = null;
			ret = PCondition.Delete(this.Id, ref localErr);		
			this.nId = 0;
			this.Refresh();
			return(ret);
		}


		static public bool Delete(int ActionOrderId, ref PError err)
		{
			bool stat = true;
			try 
			{
				OleDbHelper.BeginTransaction();

				ActionOrder ao = null;

				//if condition does not exist in db return 
				if (stat == true)
				{
					// A missing order row counts as an error, so deleting an id that is not stored
					// fails and rolls back.
					ao = PCondition.ActionOrder_Get(ActionOrderId);
					if (ao == null)
					{
						err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
						stat = false;
					} 
                    else 
                    {
						stat = ao.Delete();
					}
				}
				// need to adjust all subsiquent sections section-orders. This changes the order idn
				// also but thats not a bid desil
				if (stat == true)
				{
					ActionOrder[] actionOrders = PCondition.ActionOrder_Get(ao.TemplateIdn, ao.SectionIdn);
					if (actionOrders != null)
					{
                        foreach (ActionOrder actionOrder in actionOrders)
                        {
                            if (actionOrder.Order > ao.Order)
                            {
                                actionOrder.Order -= 1;
							
                                int newActionOrderId = actionOrder.Write();
                                if (OleDbHelper.IsValidIdnRange(newActionOrderId) == false)
                                {
                                    err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
                                    stat = false;
                                }
                            }
					
                        }
					}
				}

				if (stat == true)
				{
					// The condition row is removed last, through ao.EntryIdn. That is why the
					// order row is fetched before it is deleted.
					stat = Data.Condition.Delete(ao.EntryIdn);
				}

				if (stat == true)
				{
					OleDbHelper.CommitTransaction();
				}
				else
				{
					OleDbHelper.RollbackTransaction();
				}
			}
			catch (Exception ex)
			{
				err = new PError("L10n.Provisioning.Error.DatabaseError",null, PBL.DEBUGLOC + ex.Message, err);
				stat = false;
				OleDbHelper.RollbackTransaction();
			}
			return stat;
		}


		static internal ActionOrder ActionOrder_Get(int idn)
		{
			FlowEntryFactory fef = FlowEntryFactory.getInstance();
			return(fef.fetch(idn) as ActionOrder);
		}

		public override void Refresh()
		{
			PError localErr = null;
			bool stat = true;

			if(this.Id > 0)
			{
				try
				{
					// Clearing nId before the nested call sends it down the Id == 0 path, which
					// resets every field to its default. The data from the database is then loaded
					// over those defaults.
					int actionOrderId = this.Id;
					this.nId = 0;
					//implicitly refresh from any commited objects
					this.Refresh();
					this.Child.Clear();

					ActionOrder ao=null;

					if (stat == true)
					{
						ao = PCondition.ActionOrder_Get(actionOrderId);
						if (ao == null)
						{
							localErr = new PError("L10n.Provisioning.Error.InvalidAction", null, PBL.DEBUGLOC, localErr);
							stat = false;
						}
					}

					// The order row must point at a condition node. Any other entry type is
					// reported as an internal error and is not loaded.
					if ((stat == true) && (ao.EntryType != FlowEntryType.CONDITION_NODE))
					{
						localErr = new PError("L10n.Provisioning.Error.InternalError",null, string.Format(CultureInfo.CurrentCulture, "{0} Object not condition, type={1}.", PBL.DEBUGLOC, ao.EntryType.ToString() ), localErr);
						stat = false;
					}

					Data.Condition cond = null;

					if (stat == true)
					{
						cond = Data.Condition.Get(ao.EntryIdn);
						if (cond == null)
						{
							localErr = new PError("L10n.Provisioning.Error.InvalidCondition", null, PBL.DEBUGLOC, localErr);
							stat = false;
						}
					}

					if (stat == true)
					{
						nId = actionOrderId; 
						this._ConditionIdn = ao.EntryIdn;
						this.ConditionType  = (Condition_Type)cond.ConditionType;
						this.Not	= cond.Not ;
						this.err = null;
						this.nodeType = ElementNodeType.Condition;
						parentSectionId	 = ao.SectionIdn;
						parentSectionOrder	= ao.Order;
						parentTemplateId = ao.TemplateIdn;
						this.needsToCommit = false;
					}
					if (stat == true)
					{
						// Children are read in the order the fetch returns them. Entry types other
						// than package, placeholder or condition are skipped, and the first failed
						// read stops the loop.
						ActionOrder[] aos = PAction.ActionOrder_Get(this.TemplateId, this.Id);
						if (aos != null)
						{
							foreach (ActionOrder action in aos)
							{
								PTree act = null;
								// read the actual action
								if (action.EntryType == FlowEntryType.PACKAGE) 
								{
									stat = PAction.Read(action.FlowEntryIdn, out act,  ref err);
								} 
                                else if (action.EntryType == FlowEntryType.TEMPLATE_PLACEHOLDER) 
                                {
									stat = PTemplate_Placeholder.Read(action.FlowEntryIdn, out act,  ref err);
								} 
                                else if (action.EntryType == FlowEntryType.CONDITION_NODE) 
                                {
									stat = PCondition.Read(action.FlowEntryIdn, out act,  ref err);
								}
								if (stat == false)
									break;
								if (act != null)
								{
									act.parent = this;
									this.Child.Add(act);
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					localErr = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, localErr);
					stat = false;
				}		
			}
			else
			{
				localErr = new PError("L10n.Provisioning.Error.InvalidAction", null, PBL.DEBUGLOC , localErr);
				stat = false;
			}

			// Whenever the load fails, or there is no Id, the object goes back to an unsaved IF
			// condition with no parents and order -1.
			if ((this.Id == 0) || (stat == false))
			{
				this.nId = 0;
				this.ConditionType = Condition_Type.IF; 
				this.Not = false;
				Action = null;
				this.err = null;
				this.name = string.Empty;
				this.nodeType =  ElementNodeType.Condition;
				parentSectionId	 = 0;
				parentSectionOrder	= -1;
				parentTemplateId = 0;
				this.needsToCommit = false;
			}

			if (stat == false)
			{
				this.err = localErr;
			}
		}

		/// <summary>
		/// The child gets this condition as its section, and then all children are numbered again.
		/// A null item or an unsupported node type sets err and returns false.
		/// </summary>
		public bool AddAction(PTree item)
		{
			bool stat = true;

			if(stat == true && item == null)
			{
				err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC , err);
                stat = false;
			}

			if(stat == true)
			{
				switch(item.NodeType)
				{
					case ElementNodeType.Action: ((PAction)item).SectionId = Id;
                        ((PAction)item).TemplateId = TemplateId;
                        Child.Add(item); break;

					case ElementNodeType.HistoryEntry: ((PHistoryEntry)item).SectionId = Id;
						Child.Add(item); break;

					case ElementNodeType.Condition: ((PCondition)item).SectionId = Id;
						Child.Add(item); break;

					default:
						this.err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC , err);
						stat = false;
						break;
				}

				if (stat == true)
				{
					stat = this.ModifyConditionOrder();
				}
			}

			return stat;

		}

		/// <summary>
		/// Items are matched by reference. An item that is not found leaves the list as it was, and
		/// the children are still numbered again.
		/// </summary>
		public bool RemoveAction(PTree item)
		{
			bool stat = true;

			if(stat == true && item == null)
			{
				err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC , err);
				stat = false;
			}

			//iter through child and find the action to remove
			if(stat == true)
			{
				foreach(PTree pt in Child)
				{
					if(pt == item)
					{	
						Child.Remove(pt);
						break;
					}

				}
			}

			if (stat == true)
			{
				stat = ModifyConditionOrder();
			}

			return stat;
		}

		public bool ModifyConditionOrder()
		{
			bool stat = true;
			//iterate through Child and assign SectionOrder
			for(int i = 0; i < Child.Count; i++)
			{
				PTree pt = (PTree)Child[i];

				if(pt.NodeType == ElementNodeType.Action)
				{
					PAction action = (PAction)pt;
					// If we are order 0, then always set it to adjust for when we are copieing out of the library.
					if(action.SectionOrder != i || i == 0)
					{
						action.SectionOrder = i;
					}
				}
				else if(pt.NodeType == ElementNodeType.Template_Placeholder)
				{
					PTemplate_Placeholder placeholder = (PTemplate_Placeholder)pt;
					// If we are order 0, then always set it to adjust for when we are copieing out of the library.
					if(placeholder.SectionOrder != i || i == 0)
					{
						((PTemplate_Placeholder)pt).SectionOrder = i;
					}
				}
				else if(pt.NodeType == ElementNodeType.HistoryEntry)
				{
					PHistoryEntry history = (PHistoryEntry)pt;
					// If we are order 0, then always set it to adjust for when we are copieing out of the library.
					if(history.SectionOrder != i || i == 0)
					{
						history.SectionOrder = i;
					}
				}
				else if(pt.NodeType == ElementNodeType.Condition)
				{
					PCondition condition = (PCondition)pt;
					// If we are order 0, then always set it to adjust for when we are copieing out of the library.
					if(condition.SectionOrder != i || i == 0)
					{
						condition.SectionOrder = i;
					}
				}
				else
				{
					// Any node type other than these four is an internal error. The remaining
					// children are still numbered.
					this.err = new PError("L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC , err);
                    stat = false;
				}
			}

			return stat;
		}


		/// <summary>
		/// Reorders the child action items
		/// </summary>
		/// <param name="item">action to move</param>
		/// <param name="desiredSectionOrder">position to place at</param>
		/// <returns>success</returns>
		public bool reOrderAction(PTree item, int desiredSectionOrder)
		{
			// The target must be an existing index, from 0 to Child.Count - 1.
			if (desiredSectionOrder < 0  ||  desiredSectionOrder >= Child.Count) 
			{
				this.err = new PError("L10n.Provisioning.Error.UnableToReorderAction", null, PBL.DEBUGLOC , err);
				return(false);
			}

			//search for item in child
			int currentSectionOrder = -1;
			for(int i = 0; i < Child.Count; i++)
			{
				if(item == (PTree)Child[i])
				{
					currentSectionOrder = i;
					break;
				}
			}

			//error if not found
			if (currentSectionOrder < 0)
			{
				this.err = new PError("L10n.Provisioning.Error.UnableToReorderAction", null, PBL.DEBUGLOC , err);
				return(false);
			}


			//get index of item
            bool stat = false;
			// The item moves one adjacent swap at a time, so the items it passes shift by one.
			// Moving index 0 to 2 in [A, B, C] gives [B, C, A].
			while(!stat)
			{
				stat = true;
				//if we need to move the item up
				if(currentSectionOrder < desiredSectionOrder)
				{
					object temp;
					temp = Child[currentSectionOrder];
					Child[currentSectionOrder] = Child[currentSectionOrder+1];
					Child[currentSectionOrder+1] = temp;
					currentSectionOrder ++;
					stat = false;
				}
				//if we need to move the item down
				else if(currentSectionOrder > desiredSectionOrder)
				{
					object temp;
					temp = Child[currentSectionOrder];
					Child[currentSectionOrder] = Child[currentSectionOrder-1];
					Child[currentSectionOrder-1] = temp;
					currentSectionOrder--;
					stat = false;
				}

			}

			// reset order of all children
			return ModifyConditionOrder();

		}


		/// <summary>
		/// Snippet query function
		/// </summary>
		/// <param name="xmldoc">XmlDocument</param>
		/// <returns>string XML</returns>
        public XmlElement ExportXml(XmlDocument xmldoc, ref Dictionary<string, string> tempPasswordCache)
		{
			//create root of element
			XmlElement node = ExportActionRoot(xmldoc, this);
			// Only PAction children are exported. Other child types do not appear in the XML.
			foreach(PTree item in Child)
			{
				if(item is PAction)
				{
                    node.AppendChild(((PAction)item).ExportXml(xmldoc, ref tempPasswordCache));
				}
			}
			return node;
		}


		/// <summary>
		/// Action query function
		/// </summary>
		/// <param name="xmldoc">XmlDocument</param>
		/// <returns>string XML</returns>
		public XmlElement ExportOfflineXml(XmlDocument xmldoc, string DriveLetter, BootMediaHelper BootMediaHelper, out bool CopiesSucceeded)
		{
			//create root of condition element
			XmlElement condNode = ExportOfflineConditionRoot(xmldoc, this);

			bool succeded = true;
			//Iterate through all actions under the condition, and append onto XML
			foreach(PTree item in Child)
			{
				if(item is PAction)
				{
					PAction PALocal = item as PAction;
					POfflineAction action = new POfflineAction(PALocal, logLocation);
					action.DriveLetter = DriveLetter;
					
					action._BootMediaHelper = BootMediaHelper;
					
					// this tells the offline action the number of actions its about to export
					action.ActionCount = this.ActionCount;

					XmlElement xmlString = action.ExportXml(xmldoc, out succeded);
					if(xmldoc != null)
					{
						condNode.AppendChild(action.ExportXml(xmldoc, out succeded));

						// this tells the next action where to begin the next count for id and name
						this.ActionCount++;
					}
				}
			}
			// Only the result of the last exported action is reported. With no actions this is
			// true.
			CopiesSucceeded = succeded;
			return condNode;
		}

		/// <summary>
		/// Create root element for action xml snippet
		/// </summary>
		/// <param name="xmldoc">XmlDocument</param>
		/// <param name="theItem">PAction</param>
		/// <returns>action root element</returns>
		private XmlElement ExportOfflineConditionRoot(XmlDocument xmldoc, PCondition theItem)
		{
			//Create root, add attributes and return
			XmlElement action = xmldoc.CreateElement(xmlsnippet_tagstr);

			XmlHelper.AddXmlAttribute(action, name_attrstr, theItem.Name);
			XmlHelper.AddXmlAttribute(action, snippet_typestr, "Condition");
			XmlHelper.AddXmlAttribute(action, state_attrstr, "UNKNOWN");
			// Id is the order row id, so a condition that was never saved exports 0.
			XmlHelper.AddXmlAttribute(action, idn_attrstr, Id.ToString());

			string conditionType = this._ConditionType.ToString();
			XmlHelper.AddXmlAttribute(action, condition_typestr, conditionType);

			return(action);
		}

		/// <summary>
		/// Create root element for action xml snippet
		/// </summary>
		/// <param name="xmldoc">XmlDocument</param>
		/// <param name="theItem">PAction</param>
		/// <returns>action root element</returns>
        private XmlElement ExportActionRoot(XmlDocument xmldoc, PCondition theItem)
		{
			//Create root, add attributes and return
			XmlElement action = xmldoc.CreateElement(PCondition.condition_tagstr);

			XmlHelper.AddXmlAttribute(action, PCondition.name_attrstr, theItem.Name);

			string conditionType = this._ConditionType.ToString();
			XmlHelper.AddXmlAttribute(action, PCondition.condition_typestr, conditionType);

			return(action);
		}

        internal ImportRet ImportXml(string conditionXml, Dictionary<string, string> tempPasswordCache)
		{
			this.err = null;
			bool stat = true;
            bool inputRequired = false;

			if (stat == true)
			{
				// check to ensure user has create rights for provisioning
				stat = PUser.ValidateProvisioningCreateRight(ref err);
			}

			//get root of section node so we can fetch attributes
			if (stat == true)
			{
				XmlDocument xmldoc = new XmlDocument();
				xmldoc.LoadXml(conditionXml);
				XmlNode node = xmldoc.SelectSingleNode(condition_tagstr);
				if (node != null)
				{
					foreach (XmlAttribute attr in node.Attributes)
					{
						if(attr.Name == name_attrstr)
							Name = attr.Value;
						else if (attr.Name == condition_typestr)
							this.ConditionType = (Condition_Type)Enum.Parse(typeof(Condition_Type), attr.Value) ;
					}

					// Every child node is imported as a PAction, whatever its element name. The
					// first failure is stored, but later nodes are still imported.
					foreach (XmlNode actionNode in node)
					{
						//there is only one action per node, not a list of actions
						PAction action = new PAction();
						if(action != null)
						{	
							ImportRet stat2 = action.ImportXml(actionNode.OuterXml, tempPasswordCache);
                            if (stat2 == ImportRet.Failed)
							{
								this.err = action.Error;
								stat = false;
							}
							else
							{
                                if (stat2 == ImportRet.SucceededButInputRequired)
                                {
                                    inputRequired = true;
                                }
								action.SectionId = SectionId;
								stat = AddAction(action) && stat;
							}
						}
					}
				}
			}
			// generic error
			if (stat == false)
			{
                err = new PError(String.Format(L10n.GetString("Provisioning.Error.ActionNameIs"), Name), null, PBL.DEBUGLOC, err);
			}
            // Failure wins over input-required when the two are combined into one import result.
            return Importer.MapImportRet(stat, inputRequired);
		}




	}
}
