using System;
using System.Collections;
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;

namespace CyviVia.Provisioning.Business
{

	#region Other Classes
	//** PBL - This class is used to get logging information
	public class PBL
	{
		protected static int CallStackDepth = 1;

		protected static string dateTimeFormat = null;
		protected internal PBL()
		{ }

		/// <summary>
		/// Returns the date/time format, read from the registry or else
		/// based on the SHORTDATE format in the Windows Regional Settings.
		/// </summary>
		/// <returns>Returns the date/time format string.</returns>
		public static	string GetDateTimeFormatString()
		{
			// The format is worked out once and cached in a static field; changing the registry
			// value or the thread culture later has no effect until the process restarts.
			if(dateTimeFormat == null)
			{
				try
				{
					// check to see if admin has a different date/time format that they want to use
					RegistryKey Key = Registry.LocalMachine.OpenSubKey( @"SOFTWARE\CyviVia\Provisioning");
					if (Key != null)
					{
						// A missing value makes GetValue return null and ToString throw, which the
						// catch below turns into the culture-based default.
						dateTimeFormat = Key.GetValue("DateTimeFormatForUIAppend").ToString();

						if ((dateTimeFormat != null) && (dateTimeFormat.Length > 0))
						{
							// The registry format gets a leading space here, and
							// GetDateTimeStringForUIAppend adds one more, so registry formats
							// render with two leading spaces.
							dateTimeFormat = " " + dateTimeFormat;
						}
						else
						{
							dateTimeFormat = null;
						}

						Key.Close();
					}
				}
				catch
				{
					// if there is an exception, then we will just use the default format
					dateTimeFormat = null;
				}

				if (dateTimeFormat == null)
				{
					// this isn't pretty but it works!
					System.Globalization.CultureInfo cultInfo = new System.Globalization.CultureInfo(System.Threading.Thread.CurrentThread.CurrentCulture.Name, true);
					System.Globalization.DateTimeFormatInfo dtInfo = cultInfo.DateTimeFormat;

					// synthetic format is ugly, but gets format in the same manner as DF monitor.
					dateTimeFormat = @"'['" + dtInfo.ShortDatePattern + @"' '" + dtInfo.LongTimePattern + @"']'";
				}

				// fail to default format if something goes wrong
				if (dateTimeFormat == null)
				{
					// The culture branch above always assigns a value, so this last default is
					// only reached if that branch changes.
					dateTimeFormat = "dd MMM yyyy hh:mm:ss tt"; // old prov way
				}
			}

			return dateTimeFormat;
		}

		/// <summary>
		/// returns a date/time string that is nicely formatted for appending to a 
		/// UI text field (log display, etc.).
		/// </summary>
		public static	string GetDateTimeStringForUIAppend()
		{
			return GetDateTimeStringForUIAppend( System.DateTime.Now );
		}

		/// <summary>
		/// returns a date/time string that is nicely formatted for appending to a 
		/// UI text field (log display, etc.).
		/// </summary>
		public static	string GetDateTimeStringForUIAppend( System.DateTime dt )
		{
			// MinValue is treated as "no date" and renders as an empty string rather than
			// 01/01/0001.
			if( dt == System.DateTime.MinValue )
				return String.Empty;
			
			string format = string.Format(" {0}", GetDateTimeFormatString());
			
			return ( dt.ToString( format ) );
		}

		public static string GetDateTimeStringForUI(System.DateTime dt)
		{
			if (dt == System.DateTime.MinValue)
				return String.Empty;
			
			return (dt.ToString());
		}

		protected internal static string DEBUGLOC
		{
			get
			{
				// Get call stack
				StackFrame  stackFrame = new StackFrame( CallStackDepth, true );

				if (stackFrame == null)
					return String.Empty;

				String nameFile		= stackFrame.GetFileName();
				int	lineNumber		= stackFrame.GetFileLineNumber();

				// Without debug symbols there is no file name or line, and the location is left
				// out entirely.
				if ( String.IsNullOrEmpty( nameFile )
					|| lineNumber == 0 )
					return String.Empty;

				nameFile = nameFile.Substring( nameFile.LastIndexOf( '\\' ) + 1 );
				// This strips the extension: the length taken is LastIndexOf('.'), so
				// "PAction_Update_registry.cs" becomes "PAction_Update_registry". A name with no
				// dot gives a length of -1 and throws.
				nameFile = nameFile.Substring( 0, nameFile.Length - ( nameFile.Length - nameFile.LastIndexOf( '.' ) ) );

				// The leading newline puts the location on its own line after the message it is
				// appended to.
				return (String.Format("\n({0}:{1})", nameFile, lineNumber ));
			}
		}
	}

	/// <summary>
	/// PListElement is a class used internally by the business layer for displaying
	/// items in list or combo box controls where the name of an item is 
	/// language dependent.  It possesses a sort property and simple constructor.
	/// </summary>
	public class PListElement : IComparable
	{
		public string parent;
		public string Name;
		public string L10nName;
		public string s1;
		public int n1;
		public string s2;

		public PListElement()
		{
			Name = String.Empty;
			L10nName = String.Empty;
			s1 = String.Empty;
			n1 = 0;
			parent = String.Empty;
			s2 = String.Empty;
		}

		public PListElement(string L10nName, int n1)
		{
			// Name holds the translated text and L10nName keeps the lookup key. The parent field
			// is left null by this constructor, while the default constructor sets it to empty.
			Name = L10n.GetString(L10nName);
			this.L10nName = L10nName;
			s1 = String.Empty;
			this.n1 = n1;
			s2 = String.Empty;
		}

		public int CompareTo(object obj)
		{
			if(obj is PListElement) {
				// Sorting compares the localised display name with the current culture, so the
				// list order follows the UI language. An object of any other type compares as
				// equal.
				return String.Compare(Name, ((PListElement)obj).Name, false, System.Globalization.CultureInfo.CurrentCulture);
			}
			else if(obj is string) {
				return String.Compare(Name, obj.ToString(), false, System.Globalization.CultureInfo.CurrentCulture);
			}
			else {
				return 0;
			}
		}

		public override string ToString() { return Name; }
	}

	/// <summary>
	/// PError is the error object returned by the PBL methods when an error occurs.
	/// The object can store and message regarding the error, along with the location
	/// where it occurred in the source code, and maintains a stack of PErrors 
	/// generated inside the child methods.  The properties are cascaded so the errors
	/// in methods called by the method that fails are compiled into one error message.
	/// </summary>
	public class PError
	{
		#region Variables and Properties

		/// <summary>
		/// errorNumber is an int for storing an application defined value that can
		/// be set and retrieved in the calling code.
		/// </summary>
		protected int errorNumber;

		/// <summary>
		/// Gets or sets the value of the ErrorNumber property, which can be 
		/// used to store an application defined value in the error message.
		/// </summary>
		public int ErrorNumber
		{
			get 
            { 
                // An error number of 0 counts as unset, so the first non-zero number down the
                // chain is reported.
                if(internalPError != null && errorNumber == 0) 
                {
						return internalPError.ErrorNumber;
				}
				else return errorNumber; 
			}
			set { errorNumber = value; }
		}

		/// <summary>
		/// internalPError is used to store the chained PErrors generated in the
		/// methods called from the method the PError class was instantiated.
		/// </summary>
		protected PError internalPError;

		/// <summary>
		/// Gets or sets the value of the InternalPError property to a PError object
		/// which represents the chained pErrors from child methods.
		/// </summary>
		public PError InternalPError
		{
			get { return internalPError; }
			set { internalPError = value; }
		}

		/// <summary>
		/// message is a string guaranteed to return the message stored within the
		/// object, without concern for the messages stored within the chained errors.
		/// </summary>
		protected string message;

		/// <summary>
		/// Gets or sets the Message property of the PError object to store the 
		/// error message regarding the actual error.
		/// </summary>
		public string Message
		{
			get 
            { 
                if(message == null) return String.Empty;
				else return message;
			}
			// Messages that start with "L10n." are treated as localisation keys and replaced by
			// their translated text when assigned.
			set { message = ExpandString(value); }
		}

		public string PrependMessage
		{
			get { return Message; }
			set 
			{
				// New text goes in front of the current message, and only the new part is
				// expanded.
				message = ExpandString(value) + Message;
			}
		}
		
		/// <summary>
		/// fullMessage is a message that will be prepended to any errors stored
		/// in the error stack, and is returned by the FullMessage property.
		/// </summary>
		protected string fullMessage;

		/// <summary>
		/// returns a string containing the full error message for the object and
		/// all errors stored in its internal PError stack.
		/// </summary>
		public string FullMessage
		{
			get 
            {
                string sInner = String.Empty;
                if(internalPError != null) sInner = internalPError.FullMessage;
                string sThis = Message;
                // A non-empty full message replaces this error's own message in the output, and
                // chained messages follow it after a single space.
                if(fullMessage != null && fullMessage.Length > 0) sThis = fullMessage;
                string result = null;
                if(sInner == String.Empty) result = sThis;
                else result = String.Format("{0} {1}", sThis, sInner);
                return result;
			}
			set { fullMessage = ExpandString(value); }
		}

		/// <summary>
		/// debugMessage is a string container for additional
		/// error messages that the l10n file lookup does not facilitate.
		/// </summary>
		protected string debugMessage;

		/// <summary>
		/// Gets or sets the debug message of the object, which is for internal usage.
		/// </summary>
		public string DebugMessage
		{
			get 
            { 
                if(debugMessage == null) return String.Empty;
				else return debugMessage;
			}
			set { debugMessage = value; }
		}

		/// <summary>
		/// Returns the full debug message for the object and any objects stored
		/// within its internal PError stack.
		/// </summary>
		public string FullDebugMessage
		{
			get 
            {
                if(internalPError == null) return DebugMessage;
				string sInner = internalPError.FullDebugMessage;
                if(sInner == String.Empty) return DebugMessage;
                // Debug messages along the chain are joined with "++", and empty inner results are
                // dropped.
                return DebugMessage + "++" + sInner;
			}
		}
		#endregion
		#region Public methods
		public string ExpandString(string msg)
		{
			if(msg == null) return String.Empty;
			if(msg.StartsWith("L10n.")) {
				// The five-character "L10n." prefix is removed before lookup, so
				// "L10n.Provisioning.Error.InternalError" looks up
				// "Provisioning.Error.InternalError".
				return L10n.GetString(msg.Substring(5));
			}
			else {
				return msg;
			}
		}
		#endregion
		#region Public Constructors
		public PError()
		{
			ConstructorHelper ( null, null, null, null);
		}

		public PError(PError err)
		{
			ConstructorHelper(null, null, null, err);
		}

		public PError(string message)
		{
			ConstructorHelper(message, null, null, null);
		}

		public PError(string message, PError err)
		{
			ConstructorHelper(message, null, null, err);
		}

		public PError(string message, string fullMessage)
		{
			ConstructorHelper(message, fullMessage, null, null);
		}

		public PError(string message, string fullMessage, PError err)
		{
			ConstructorHelper(message, fullMessage, null, err);
		}

		public PError(string message, string fullMessage, string debugMessage)
		{
			ConstructorHelper(message, fullMessage, debugMessage, null);
		}

		public PError(string message, string fullMessage, string debugMessage, PError err)
		{
			ConstructorHelper(message, fullMessage, debugMessage, err);
		}

		protected void ConstructorHelper(string message, string fullMessage, string debugMessage, PError err)
		{
			// Clear runs first because every constructor goes through this helper and all fields
			// are then set from its arguments.
			Clear();
			if(err != null) {
				// A chained error that has neither a message nor a debug message is dropped
				// instead of linked, so empty errors passed by ref do not add blank links to the
				// chain.
				if(err.FullMessage != String.Empty || err.FullDebugMessage != String.Empty) {
					internalPError = err;
				}
			}
			Message = message;
			FullMessage = fullMessage;
			DebugMessage = debugMessage;
		}
		#endregion
		#region Public Methods
		public void Clear()
		{
			internalPError = null;
			message = null;
			fullMessage = null;
			debugMessage = null;
			errorNumber = 0;
		}
		#endregion Public Methods
	}
	#endregion Other Classes
}
