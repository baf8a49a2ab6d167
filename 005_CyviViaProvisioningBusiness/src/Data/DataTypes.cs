using System;

namespace CyviVia.Provisioning.Data
{
	/// <summary>A provisioning task found for a device: the scheduled task and the template it runs.</summary>
	public struct ProvisioningTaskInfo
	{
		public int taskId;
		public int templateId;
	}

	/// <summary>What a device-name prompt offers as the default name.</summary>
	public enum DefaultType
	{
		HostName = 0,
		SerialNumber = 1,
		Template = 2
	}

	/// <summary>The kinds of custom group (CustomGroup.Type).</summary>
	public enum GroupType
	{
		CustomGroup = 0
	}
}

namespace CyviVia.Provisioning.Data
{
	/// <summary>What a node of the template tree (PGroup) stands for.</summary>
	public enum PGroupType
	{
		Unknown = 0,
		Master = 1,
		Private = 2,
		User = 3,
		OtherUsers = 4,
		OtherUsers_User = 5,
		AllTemplates = 6,
		Database = 7
	}
}
