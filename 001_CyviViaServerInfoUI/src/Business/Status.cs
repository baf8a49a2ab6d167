namespace CyviVia.ServerInfo.Business
{
	/// <summary>A component's state, as the health states are numbered (the status icons' values).</summary>
	public static class CompStatus
	{
		public const int Unknown = 0;
		public const int Healthy = 2;
		public const int Warning = 3;
		public const int Critical = 4;
		public const int Security = 5;
	}

	/// <summary>How a page's status message is shown; Info_NotDisplayed keeps it from showing.</summary>
	public enum StatusMessage_type_enum
	{
		Info_NotDisplayed = -1,
		Info = 1,
		Warning = 3,
		Error = 4,
	}
}
