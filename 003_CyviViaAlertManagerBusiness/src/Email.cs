/*
 * Holds one e-mail notification setup (recipients, sender, SMTP server and login, body, weekdays
 * and time window) and moves it between callers and the ManageEmail data layer. Instances built
 * from the settings dictionary do the database work. GetEmailConfigList and GetEmailConfig fill
 * new plain instances from rows, and Bind_Properties_Fields and BindUpdateProperties turn the
 * current properties into Hashtables keyed by column name. UpdateEmail chooses insert or update by
 * whether an e-mail row already exists for the configuration, then calls CreateFile so
 * AlertSignalProcess writes its signal file.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Specialized;
using CyviVia.AlertManager.Data;


namespace CyviVia.AlertManager.Business{
	public class Email{
		#region Declarations
		private int _id;
		private int _configId;
		private int _handlerId;
		private string _subject;
		private string _distribution, _sender;
		private string _smtpServer;
		private int _smtpPort;
		private string _smtpUser, _smtpPassword;
		private string _body;
		private string _weekDays;
		private DateTime _startTime;
		private DateTime _endTime;
		private string _displayName;
		private HybridDictionary _dictionary;
		private string _connectionString;
		/// <summary>
		/// Written as HandlerId by both bind methods, so a saved row carries this id whatever the
		/// HandlerId property holds.
		/// </summary>
		private const int EmailHandlerID =6;
		#endregion

		#region Properties
		public int Id{
			get{return _id;}
			set{_id =value;}
		}

		public int ConfigId{
			get{return _configId;}
			set{_configId =value;}
		}

		public int HandlerId{
			get{return _handlerId;}
			set{_handlerId =value;}
		}

		public string Subject{
			get{return _subject;}
			set{_subject =value;}
		}

		public string Distribution{
			get{return _distribution;}
			set{_distribution =value;}
		}

		public string Sender{
			get{return _sender;}
			set{_sender =value;}
		}

		public string SMTPServer{
			get{return _smtpServer;}
			set{_smtpServer =value;}
		}

		public string SMTPUser{
			get{return _smtpUser;}
			set{_smtpUser =value;}
		}

		public string SMTPPassword{
			get{return _smtpPassword;}
			set{_smtpPassword =value;}
		}

		/// <summary>
		/// Declared without an access modifier, so it is private and is only set inside this class,
		/// from loaded rows.
		/// </summary>
		int SMTPPort{
			get{return _smtpPort;}
			set{_smtpPort =value;}
		}

		public string Body{
			get{return _body;}
			set{_body =value;}
		}

		public string WeekDays{
			get{return _weekDays;}
			set{_weekDays =value;}
		}

		public DateTime StartTime{
			get{return _startTime;}
			set{_startTime =value;}
		}

		public DateTime EndTime{
			get{return _endTime;}
			set{_endTime =value;}
		}

		public string DisplayName{
			get{return _displayName;}
			set{_displayName =value;}
		}
		#endregion

		public Email() {
		}

		/// <summary>
		/// Requires a "ConnectionString" entry. Only instances built here have a connection string
		/// and dictionary, so only they can load or save.
		/// </summary>
		public Email(HybridDictionary dictionary) {
    		_dictionary =dictionary;
			_connectionString =dictionary["ConnectionString"].ToString();
		}

		public void CreateFile() {
			// Uses the dictionary from the loading constructor; UpdateEmail calls this after its
			// write.
			AlertSignalProcess signalProcess =new AlertSignalProcess(_dictionary);
			signalProcess.CreateSigFile();
		}

		/// <summary>
		/// Constructs a Hashtable complete information of the current object for insert
		/// </summary>
		/// <returns></returns>
		public Hashtable Bind_Properties_Fields() {
			// Null or empty text and DateTime.MinValue times become DBNull.Value so the insert
			// stores nulls. SMTPPort is always written as its current number, 0 when never set.
			Hashtable props =new Hashtable();
			props["HandlerId"] =EmailHandlerID;

			if(DisplayName !=null && DisplayName !="")
				props["DisplayName"] =DisplayName;
			else
				props["DisplayName"] =System.DBNull.Value;
			
			if(WeekDays !=null && WeekDays !="")
				props["WeekDays"] =WeekDays;
			else
				props["WeekDays"] =System.DBNull.Value;
			
			if(StartTime !=DateTime.MinValue)
				props["StartTime"] =StartTime;
			else
				props["StartTime"] =System.DBNull.Value;
			
			if(EndTime !=DateTime.MinValue)
				props["EndTime"] =EndTime;
			else
				props["EndTime"] =System.DBNull.Value;
			
			props["SMTPPort"] =SMTPPort;
			
			if(Subject !=null && Subject!="")
				props["Subject"] =Subject;
			else
				props["Subject"] =System.DBNull.Value;
			
			if(Distribution!=null && Distribution!="")
				props["Distribution"] =Distribution;
			else
				props["Distribution"] =System.DBNull.Value;

			if(Sender !=null && Sender !="")
				props["Sender"] =Sender;
			else
				props["Sender"] =System.DBNull.Value;

			if(SMTPServer !=null && SMTPServer !="")
				props["SMTPServer"] =SMTPServer;
			else
				props["SMTPServer"] =System.DBNull.Value;

			if(SMTPUser !=null && SMTPUser !="")
				props["SMTPUser"] =SMTPUser;
			else
				props["SMTPUser"] =System.DBNull.Value;

			if(SMTPPassword !=null && SMTPPassword !="")
				props["SMTPPassword"] =SMTPPassword;
			else
				props["SMTPPassword"] =System.DBNull.Value;

			if(Body !=null && Body !="")
				props["Body"] =Body;
			else
				props["Body"] =System.DBNull.Value;
			
			return props;
		}

		/// <summary>
		/// Constructs a Hashtable complete information of the current object for update
		/// </summary>
		/// <returns></returns>
		public Hashtable BindUpdateProperties(int emailId, int configId) {
			Hashtable props =new Hashtable();
			// Unlike the insert form, blank properties fall back to the stored row's values, so an
			// update only changes what the caller filled in. If the lookup by configId does not
			// return exactly one row, the returned table is empty.
			DataTable dt =new ManageEmail(_connectionString).GetEmailConfig(configId);
			
			if(dt !=null && dt.Rows.Count ==1) {
				// This field will not change
				props["HandlerId"] =EmailHandlerID;

				if(DisplayName !=null && DisplayName !="")
					props["DisplayName"] =DisplayName;
				else
					props["DisplayName"] =dt.Rows[0]["DisplayName"];
				
				if(WeekDays !=null && WeekDays !="")
					props["WeekDays"] =WeekDays;
				else
					props["WeekDays"] =dt.Rows[0]["WeekDays"];
				
				if(StartTime !=DateTime.MinValue)
					props["StartTime"] =StartTime;
				else
					props["StartTime"] =dt.Rows[0]["StartTime"];
				
				if(EndTime !=DateTime.MinValue)
					props["EndTime"] =EndTime;
				else
					props["EndTime"] =dt.Rows[0]["EndTime"];
				
				props["SMTPPort"] =SMTPPort;
				
				if(Distribution!=null && Distribution!="")
					props["Distribution"] =Distribution;
				else
					props["Distribution"] =dt.Rows[0]["Distribution"];

				if(Subject!=null && Subject!="")
					props["Subject"] =Subject;
				else
					props["Subject"] =dt.Rows[0]["Subject"];

				if(Sender !=null && Sender !="")
					props["Sender"] =Sender;
				else
					props["Sender"] =dt.Rows[0]["Sender"];

				if(SMTPServer !=null && SMTPServer !="")
					props["SMTPServer"] =SMTPServer;
				else
					props["SMTPServer"] =dt.Rows[0]["SMTPServer"];

				// SMTPUser and SMTPPassword are only checked for null, so an empty string replaces
				// the stored login with blank text, while the other text fields treat empty as
				// keep.
				if(SMTPUser !=null)
					props["SMTPUser"] =SMTPUser;
				else
					props["SMTPUser"] =dt.Rows[0]["SMTPUser"];

				if(SMTPPassword !=null)
					props["SMTPPassword"] =SMTPPassword;
				else
					props["SMTPPassword"] =dt.Rows[0]["SMTPPassword"];

				// An empty Body leaves the Body key out of the table rather than copying the
				// stored value.
				if(Body !=null && Body !="")
					props["Body"] =Body;
			}
			return props;
		}

		/// <summary>
		/// List the configurations for the current handler
		/// </summary>
		/// <returns></returns>
		public ArrayList GetEmailConfigList() {
			ManageEmail manageEmail =new ManageEmail(_connectionString);
			ArrayList configList =new ArrayList();
			DataTable dt =manageEmail.GetEmailConfigList();
			// A null table gives an empty list. DBNull text becomes an empty string and DBNull
			// times become DateTime.MinValue, the marker the bind methods read as no time.
			// SMTPPort must be non-null or Convert.ToInt32 throws.
			if(dt !=null) {
				foreach(DataRow dr in dt.Rows) {
					Email emailObj =new Email();
					emailObj.Id =Convert.ToInt32(dr["AlertEmail_Idn"]);
					emailObj.ConfigId =Convert.ToInt32(dr["AlertHandlerConfigs_Idn"]);
					emailObj.HandlerId =Convert.ToInt32(dr["AlertHandlers_Idn"]);
					emailObj.Distribution =dr["Distribution"].ToString();
					emailObj.Subject =dr["Subject"].ToString();
					emailObj.Sender =dr["Sender"].ToString();
					emailObj.SMTPPort =Convert.ToInt32(dr["SMTPPort"]);
					emailObj.SMTPServer =dr["SMTPServer"].ToString();
					emailObj.SMTPUser =dr["SMTPUser"].ToString();
					emailObj.SMTPPassword =dr["SMTPPassword"].ToString();
					emailObj.Body =dr["Body"].ToString();
					emailObj.WeekDays =dr["WeekDays"].ToString();
					if(dr["StartTime"] !=DBNull.Value)
						emailObj.StartTime =Convert.ToDateTime(dr["StartTime"]);
					else
						emailObj.StartTime =DateTime.MinValue;
				
					if(dr["EndTime"] !=DBNull.Value)
						emailObj.EndTime =Convert.ToDateTime(dr["EndTime"]);
					else
						emailObj.EndTime =DateTime.MinValue;

					emailObj.DisplayName =dr["DisplayName"].ToString();
					
					configList.Add(emailObj);
				}
			}
			return configList;
		}

		/// <summary>
		/// Get the email configuration details for the given email id
		/// </summary>
		/// <param name="emailId"></param>
		/// <returns></returns>
		public Email GetEmailConfig(int emailId) {
			DataTable dt =new ManageEmail(_connectionString).GetEmailConfig(emailId);
			Email email =new Email();
			// Only an exactly-one-row result is copied; otherwise a blank Email comes back. Id is
			// not set from the row.
			if(dt !=null && dt.Rows.Count ==1) {
				DataRow dr =dt.Rows[0];
				email.ConfigId =Convert.ToInt32(dr["AlertHandlerConfigs_Idn"]);
				email.HandlerId =Convert.ToInt32(dr["AlertHandlers_Idn"]);
				email.Distribution =dr["Distribution"].ToString();
				email.Subject =dr["Subject"].ToString();
				email.Sender =dr["Sender"].ToString();
				email.SMTPPort =Convert.ToInt32(dr["SMTPPort"]);
				email.SMTPServer =dr["SMTPServer"].ToString();
				email.SMTPUser =dr["SMTPUser"].ToString();
				email.SMTPPassword =dr["SMTPPassword"].ToString();
				email.Body =dr["Body"].ToString();
				email.WeekDays =dr["WeekDays"].ToString();

				if(dr["StartTime"] !=DBNull.Value)
					email.StartTime =Convert.ToDateTime(dr["StartTime"]);
				else
					email.StartTime =DateTime.MinValue;
				
				if(dr["EndTime"] !=DBNull.Value)
					email.EndTime =Convert.ToDateTime(dr["EndTime"]);
				else
					email.EndTime =DateTime.MinValue;

				email.DisplayName =dr["DisplayName"].ToString();
			}
			return email;
		}

		/// <summary>
		/// Add the email configuration 
		/// </summary>
		/// <param name="configId"></param>
		/// <returns></returns>
		private bool AddEmail(int configId) {
			// Any exception from binding or inserting is turned into false; UpdateEmail does not
			// look at this result.
			try {
				Hashtable properties =Bind_Properties_Fields();
				
				return new ManageEmail(_connectionString).InsertEmailConfig(properties, configId);
			}
			catch(Exception) {
				return false;
			}
		}

		/// <summary>
		/// Update the current Email object
		/// </summary>
		public void UpdateEmail(int configId) {
			ManageEmail manageEmail =new ManageEmail(_connectionString);
			// An id of 0 is taken to mean no e-mail row exists for this configuration, so the
			// current values are inserted instead of updated.
			int emailId =manageEmail.GetEmailId(configId);
			if(emailId !=0){
				Hashtable properties =BindUpdateProperties(emailId, configId);
				manageEmail.UpdateEmailConfig(properties, emailId, configId);
			}
			else
				AddEmail(configId);
			// Reached after either the update or the insert path returns.
			CreateFile();
		}

		/// <summary>
		/// Delete the email configuration with the given id
		/// </summary>
		/// <param name="configId"></param>
		public void DeleteEmail(int configId) {
			// Only the row is removed; no signal file is requested here, unlike UpdateEmail.
			new ManageEmail(_connectionString).DeleteEmailConfig(configId);
		}
	}
}
