/*
 * Holds a named string variable with its value and an add, modify or delete mode.
 */
namespace CyviVia.Provisioning.Business
{
	public class UserVariable
	{
		/// <summary>
		/// Defaults to add, the enum's zero value, until set.
		/// </summary>
		private UserVariable.OperationMode _operation;

		public string Name = string.Empty;       // variable name
		public string Value = string.Empty;       // variable value

		public UserVariable.OperationMode VariableOperation
		{
			get { return _operation; }
			set { _operation = value; }
		}
		public UserVariable()
		{
		}

		public enum OperationMode { add = 0, modify, delete };
	}
}
