/*
 * Acts as the unsaved top of the task group tree, holding ETask members whose User_CustomGroup_Idn
 * is 0, and it lists or creates ETaskUserGroup folders beneath it. Filters are built as SQL
 * fragments with ? placeholders, and their values are appended to a parameter list in the same
 * order.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace CyviVia.ManagementSuite.Data
{
	public class ERootTasksGroup : EDummyCustomGroup
	{
		private Exportable _memberSampleInstance = new ETask();

		public ERootTasksGroup()
		{}

		public override string GetDummyMemberFilter(ArrayList parameters)
		{
			string filter = "e.User_CustomGroup_Idn = ?";
			parameters.Add(0);
			// Owner filtering applies here only above 0, while FindSubGroups also filters for
			// owner 0. The owner value must follow the 0 so it lines up with the second
			// placeholder.
			if (this.OwnerIDAsInt > 0)
			{
				parameters.Add(this.OwnerIDAsInt);
				filter += " AND e.ConsoleUser_Idn = ?";
			}
			return filter;
		}

		public override bool CanHaveMember(Exportable potentialMember)
		{
			return potentialMember is ETask;
		}

		protected override System.Type MemberType
		{
			get { return typeof(ETask); }
		}

		public override GroupMemberType GroupType
		{
			get { return GroupMemberType.RootTasksGroup; }
		}

		public override string MemberDBTableName
		{
			get { return "LD_Task"; }
		}

		public override string MemberDBIDColumnName
		{
			get { return "LD_Task_Idn"; }
		}

		public override Exportable MemberSampleInstance
		{
			get { return _memberSampleInstance; }
		}

		public override ECustomGroup NewGroup (string group, bool readOnly, string notes) 
		{
			// A placeholder root with ID 0 and Guid "fake" starts the walk. Each name level reuses
			// the child FindChild returns or creates a new one. The deepest group is returned, or
			// the placeholder itself if no names come back.
			ECustomGroup topGroup= new ETaskUserGroup();
			topGroup.Guid = "fake";
			topGroup.ID = 0;
			topGroup.OwnerID = this.OwnerID;
			string[] groups = ECustomGroup.SplitGroupNames(group);
			foreach (string gName in groups)
			{
				ECustomGroup childGroup = topGroup.FindChild(gName);
				if (childGroup == null)
				{
					topGroup = topGroup.NewGroupInternal(gName, readOnly, notes);
				}
				else
					topGroup = childGroup;
			}
			return topGroup;
		}

		public override List<ECustomGroup> FindSubGroups()
		{
			List<ECustomGroup> ret = new List<ECustomGroup>();
			try
			{
				string filter = "e.ParentCustomGroup_Idn is NULL";
				ArrayList parameters = new ArrayList();
				if (this.OwnerIDAsInt >=0)		//-1 the current administrator (default behavoir). 0 is CyviVia administrator, higher then 0 is security group owners.
				{
					parameters.Add(this.OwnerIDAsInt);
					filter += " AND e.ConsoleUser_Idn = ?";
				}
				List<Exportable> dbGroups = Exportable.LoadFromDBByFilter (typeof(ETaskUserGroup), DBLoadSaveLevel.DerivedClass, filter, parameters.ToArray());
				foreach (ECustomGroup g in dbGroups)
					ret.Add (g);
				return ret;
			}
			catch (Exception e)
			{
				// Errors are logged and whatever was collected, usually an empty list, is returned
				// instead of throwing.
				CyviVia.ManagementSuite.Diagnostics.RollingLog.Log(e.ToString());
			}
			return ret;
		}
	}
}
