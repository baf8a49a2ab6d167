/*
 * Root task grouping narrowed to task templates: it accepts only ETaskTemplate members and names
 * the LD_TASK_TEMPLATE table and a localized root label, while member filtering, group creation
 * and subgroup lookup come unchanged from ERootTasksGroup.
 */
using System;

namespace CyviVia.ManagementSuite.Data
{
	public class ERootTaskTemplateGroup : ERootTasksGroup
	{
		private Exportable _memberSampleInstance = new ETaskTemplate();

		public ERootTaskTemplateGroup()
		{}

		public override bool CanHaveMember(Exportable potentialMember)
		{
			return potentialMember is ETaskTemplate;
		}

		protected override System.Type MemberType
		{
			get { return typeof(ETaskTemplate); }
		}

		public override string MemberDBTableName
		{
			get { return "LD_TASK_TEMPLATE"; }
		}

		public override Exportable MemberSampleInstance
		{
			get { return _memberSampleInstance; }
		}

		public override string GetRootName()
		{
			return DataStrings.ResourceManager.GetString("ERootTasksGroup_RootText_Templates");
		}
	}
}
