/*
 * Loads, saves, deletes, lists and moves OS install scripts in and out of XML. Each script is
 * stored as a ScriptedOsDef row holding its metadata, plus a blob holding the script text as
 * UTF-16 bytes. Instances are keyed by m_guid: Refresh fills the fields from the row and its blob,
 * and Commit updates the stored script with that guid or creates one. m_nBlobId links an instance
 * to its blob. The static methods wrap these steps, and most add a rights check and chain a PError
 * into the ref err.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Text;
using CyviVia.Provisioning.Data;
using CyviVia.ManagementSuite.Data;

namespace CyviVia.Provisioning.Business
{
	public class POSInstallScript : PObject
	{
		/// <summary>
		/// Id of the blob holding the script text, set by Refresh, Commit and Read; 0 means no
		/// blob, which Refresh treats as an empty script and which makes Delete refuse to run.
		/// </summary>
		protected int m_nBlobId = 0;
		protected int m_nUserId = 0;
		/// <summary>
		/// Row id of the stored script; it stays 0 until Refresh, Create or GetAllScripts sets it,
		/// and Delete resets it to 0.
		/// </summary>
		protected int m_nId = 0;
		/// <summary>
		/// Import and Read use -1 here to mean the target OS is unknown.
		/// </summary>
		protected int m_nOsId = 0;
		protected string m_comment = string.Empty;
		protected string m_name = string.Empty;
		protected string m_script = string.Empty;
		/// <summary>
		/// Key used by Refresh and Commit; an empty value means the script is not stored yet, so
		/// Commit generates a new guid and creates it.
		/// </summary>
		protected string m_guid = string.Empty;

		/// <summary>
		/// Element names shared by exportXML and importXML, so output from one can be read by the
		/// other.
		/// </summary>
		const string SCRIPT_TAG		= "script";
		const string UUID_TAG		= "uuid";
		const string OWNER_TAG		= "owner";
		const string NAME_TAG		= "name";
		const string COMMENT_TAG	= "comment";
		const string OSID_TAG		= "targetos";
		const string INSTALL_SCRIPT_TAG = "install_script";

		#region properties
		public int UserId
		{
			get { return m_nUserId; }
			set { m_nUserId = value; }
		}

		/// <summary>
		/// Read-only; set only by Refresh, Commit (through Create) and GetAllScripts.
		/// </summary>
		public int Id
		{
			get { return m_nId; }
		}

		public int OsId
		{
			get { return m_nOsId; }
			set { m_nOsId = value; }
		}

		public string Comment
		{
			get { return m_comment; }
			set { m_comment = value; }
		}

		public string Name
		{
			get { return m_name; }
			set { m_name = value; }
		}

		public string Script
		{
			get { return m_script; }
			set { m_script = value; }
		}

		public string LUID
		{
			get { return m_guid; }
		}
		#endregion

		#region constructors
		/// <summary>
		/// Leaves every field at its default; GetAllScripts uses it and then fills the fields
		/// directly.
		/// </summary>
		public POSInstallScript()
		{
		}

		/// <summary>
		/// If no stored script has this guid, Refresh clears the other fields but keeps the guid.
		/// </summary>
		public POSInstallScript( string guid )
		{
			m_guid = guid;
			Refresh();
		}

		public POSInstallScript( int id )
		{
			// LookupGuid returns an empty string for an unknown id, so Refresh then leaves the
			// object cleared.
			m_guid = LookupGuid(id);
			Refresh();
		}

		/// <summary>
		/// Builds an unsaved script with an empty guid; it is written only when Commit is called,
		/// which then creates a new guid.
		/// </summary>
		public POSInstallScript( int userId, int osId, string name, string comment, string script )
		{
			m_guid = string.Empty;
			m_nUserId = userId;
			m_nOsId = osId;
			m_name = name;
			m_comment = comment;
			m_script = script;
		}
		#endregion

		/// <summary>
		/// Save the installation script.  Create a new one if it doesn't exist.
		/// </summary>
		/// <returns>Whether the script was saved</returns>
		public override bool Commit()
		{
            // Cleared so that an error from an earlier call is not chained into this call's error.
            err = null; //reset
			bool bRetval = false;
			try
			{
				// Modify and Create run inside this transaction, which the finally block commits
				// or rolls back depending on bRetval.
				OleDbHelper.BeginTransaction();

                // A non-empty guid is tried as an update first; if no stored script has that guid,
                // control falls through to Create with the same guid.
                bool bModifyTried = false;
                if (m_guid != string.Empty)
                {
                    //modify
                    if (ScriptedOsScriptFactory.getInstance().fetch(m_guid) != null)
                    {
                        bModifyTried = true;
                        // Modify writes a new blob and returns its id into m_nBlobId; m_nId is
                        // unchanged.
                        bRetval = POSInstallScript.Modify(m_guid, m_nUserId, m_nOsId, m_name, m_comment, m_script, out m_nBlobId, ref err);
                    }
                }
                else
                {
					// The new guid is passed by ref to Create, which replaces it with the LUID of
					// the inserted row.
					m_guid = Guid.NewGuid().ToString();
                }

                // Create runs only when no update was attempted; a failed Modify is reported as
                // an error.
                if (!bRetval && !bModifyTried)
                {
                    //create
					bRetval = POSInstallScript.Create(m_nUserId, m_nOsId, m_name, m_comment, m_script, out m_nId, out m_nBlobId, ref m_guid, ref err);
                }

			}
			catch( Exception ex )
			{
				// Keeps the exception message in the error and chains any earlier err.
				err = new PError( "L10n.Provisioning.Error.InternalError", null, PBL.DEBUGLOC + ex.Message, err );
				bRetval = false;
			}
            finally
            {
                // A failed or thrown save is rolled back, so no part of it is kept.
                if (bRetval)
                    OleDbHelper.CommitTransaction();
                else
                    OleDbHelper.RollbackTransaction();
            }

			return bRetval;
		}


		/// <summary>
		/// Works only on a loaded script, meaning both m_nId and m_nBlobId are nonzero; otherwise
		/// it reloads from m_guid and reports failure.
		/// </summary>
		public override bool Delete()
		{
			//if exists
			Error.Clear();
			bool bRetval = true;

			if( m_nId != 0 && m_nBlobId != 0 )
			{
				try
				{
					OleDbHelper.BeginTransaction();
					
					//delete OSInstallScript
					bRetval = ScriptedOsScriptFactory.getInstance().fetch(m_nId).Delete();
					if( bRetval )
					{
						//delete blob
						bRetval = BlobFactory.getInstance().fetch(m_nBlobId).Delete();
						if( bRetval ) //success
						{
							// The guid and id are cleared so the object no longer refers to the
							// deleted row; m_nBlobId keeps its old value.
							m_guid = string.Empty;
							m_nId = 0;
						}
					}
				}
				catch( Exception ex )
				{
					err = new PError( "L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err );
					bRetval = false;
				}
                finally
                {
                    OleDbHelper.CommitTransaction();
                }
			}
			else
			{
				bRetval = false;
				Refresh();
			}
			if( !bRetval )
			{
				// The failure is set on Error, with any err from the steps above chained inside
				// it.
				Error = new PError( "L10n.Provisioning.Error.UnableToDeleteTemplate", null, PBL.DEBUGLOC, err );
			}

			return bRetval;
		}

		/// <summary>
		/// Try to refresh the member variables of this object.  If this guid doesn't exist, it clears
		/// the member variables.
		/// </summary>
		public override void Refresh()
		{
			bool bRetval = false;
			if( m_guid != string.Empty )
			{
				try
				{
                    // The cast gives null both when no row has the guid and when the row is not a
                    // ScriptedOsDef, and both cases lead to clearing the fields.
                    ScriptedOsDef osScript =
                        ScriptedOsScriptFactory.getInstance().fetch(m_guid) as ScriptedOsDef;
                    if (osScript != null)
                    {
						//success
						m_nId			= osScript.IDN;
						m_nUserId		= osScript.OwnerIdn;
						m_nOsId			= osScript.TargetOsIdn;
						m_name			= osScript.Name;
						m_comment		= osScript.Description;
						m_nBlobId		= osScript.ScriptIdn;

						if( m_nBlobId != 0 )
						{
							CyviVia.Provisioning.Data.Blob blob =
                                BlobFactory.getInstance().fetch(m_nBlobId);
							if( blob.BlobData == null )
								m_script = string.Empty;
							else
								m_script = new UnicodeEncoding().GetString(blob.BlobData);
						}
						else
							m_script = string.Empty;
						bRetval = true;
					} 
				}
				catch (Exception ex )
				{
					err = new PError( "L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err );
				}
			}

			// Reached on an empty guid, an unknown guid or an exception; all loaded fields are
			// cleared except m_guid and m_nUserId.
			if( !bRetval )
			{
				m_nId		= 0;
				m_nOsId		= 0;
				m_comment	= string.Empty;
				m_name		= string.Empty;
				m_script	= string.Empty;
				m_nBlobId	= 0;
			}
		}

		/// <summary>
		/// Inserts the blob first and then a ScriptedOsDef row that points to it; nId and nScriptId
		/// stay 0 if the rights check or the blob insert fails.
		/// </summary>
		public static bool Create( int userId, int osId, string name, string comment, string script, out int nId, out int nScriptId, ref string strGuid, ref PError err )
		{
			nScriptId = 0;
			nId = 0;
			if (strGuid == string.Empty)
			{
				strGuid = System.Guid.NewGuid().ToString();
			}

			bool bRetval = true;
			if (bRetval)
				bRetval = PUser.ValidateProvisioningCreateRight(ref err);
			if (bRetval)
			{
				try
				{
                    OleDbHelper.BeginTransaction();

					// The script text is stored as UTF-16 bytes, which Refresh decodes with the
					// same encoding.
					nScriptId = new BlobDef(new UnicodeEncoding().GetBytes(script)).Insert();
					bRetval = OleDbHelper.IsGoodInsertReturnValue(nScriptId);

					if (bRetval)
					{
						ScriptedOsDef newScript =
                            new ScriptedOsDef(userId, name, comment, osId, nScriptId);
						nId = newScript.Insert();
						// The caller's guid is replaced by the LUID that the inserted row reports.
						strGuid = newScript.LUID;
					}
				}
				finally
				{
                    OleDbHelper.CommitTransaction();
				}
			}
			if( !bRetval )
			{
				err = new PError("L10n.Provisioning.Error.UnableToCreateOSInstallScript", null, PBL.DEBUGLOC, err);
			}
			return bRetval;
		}

		/// <summary>
		/// Static versions of API for objects that don't have commit and delete
		/// </summary>

		public static bool Modify( string luid, int ownerIdn, int osId, string name, string comment, string script, out int blobId, ref PError err)
		{
			// Inserts a new blob, points the existing row at it, writes the row and then deletes
			// the old blob; blobId returns the new blob's id.
			bool bRetval = true;
			blobId = 0;
			if (bRetval)
				bRetval = PUser.ValidateProvisioningCreateRight(ref err);

			try
			{
				if (bRetval)
				{
					ScriptedOsDef osScript = ScriptedOsScriptFactory.getInstance().fetch(luid) as ScriptedOsDef;
					osScript.OwnerIdn = ownerIdn;
					osScript.Name = name;
					osScript.Description = comment;
					osScript.TargetOsIdn = osId;
					// The old blob id is saved before ScriptIdn is changed, because the old blob
					// can only be deleted once the row points to the new one.
					int oldScriptIDN = osScript.ScriptIdn;
					try
					{
                        OleDbHelper.BeginTransaction();

						blobId = new BlobDef(new UnicodeEncoding().GetBytes(script)).Insert();
						bRetval = OleDbHelper.IsGoodInsertReturnValue(blobId);
						if (bRetval)
						{
							osScript.ScriptIdn = blobId;
							// Write returns -1 on failure; in that case the old blob is kept and
							// the call reports failure.
							int nOldId = osScript.Write();
                            if (nOldId != -1)
                            {   //success
                                //delete old blob
                                bRetval = BlobFactory.getInstance().fetch(oldScriptIDN).Delete();
                            }
                            else
                            {
                                bRetval = false;
                            }
						}
					}
					finally
					{
                        OleDbHelper.CommitTransaction();
					}
				}
			}
			catch (Exception )
			{
				// The exception detail is dropped, and the failure is reported through the generic
				// modify error below.
				bRetval = false;
			}
			if( !bRetval )
			{
				err = new PError( "L10n.Provisioning.Error.UnableToModifyOSInstallScript", null, PBL.DEBUGLOC, err );
			}

			return bRetval;
		}

		/// <summary>
		/// Loads the script through the guid constructor and rejects it when the script or name is
		/// empty or OsId is -1. An unknown guid fails here because Refresh clears the name.
		/// </summary>
		private static bool Read( string guid, out int nId, out int userId, out int osId, out string name, out string comment, out int blobIdn, out string script, ref PError err )
		{
			blobIdn = 0;
			nId = 0;
			osId = 0;
			userId = 0;
			name = string.Empty;
			comment = string.Empty;
			script = string.Empty;
			// Reading needs the visibility right, not the create right.
			bool bRetval = PUser.ValidateProvisioningIsVisibleRight( ref err );

			if( bRetval )
			{
				try
				{
					POSInstallScript oos = new POSInstallScript(guid);
					if (oos != null)
					{
						if (oos.Script == string.Empty || oos.Name == string.Empty || oos.OsId == -1)
						{
							err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC, err);
							bRetval = false;
						}
						else
						{
							nId = oos.Id;
							osId = oos.OsId;
							userId = oos.UserId;
							name = oos.Name;
							comment = oos.Comment;
							script = oos.Script;
							// No property exposes the blob id, so the field is read directly.
							blobIdn = oos.m_nBlobId;
							bRetval = true;
						}
					}
					else
					{
						err = new PError("L10n.Provisioning.Error.MemoryAllocation", null, PBL.DEBUGLOC, err);
					}
				}
				catch( Exception ex)
				{
					err = new PError( "L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err );
					bRetval = false;
				}
			}
			return bRetval;
		}

		/// <summary>
		/// pscript is set to a new instance even on an unknown guid; only the empty-guid case below
		/// sets it to null.
		/// </summary>
		public static bool Read(string guid, out POSInstallScript pscript, ref PError err)
		{
			bool bRetval = true;
			pscript = new POSInstallScript( guid );
            // LUID returns the guid passed in, so this rejects only an empty guid; an unknown guid
            // gives an object with cleared fields.
            if (pscript.LUID == string.Empty)
                pscript = null;
			if (pscript == null)
			{
				err = new PError("L10n.Provisioning.Error.MemoryAllocation", null, PBL.DEBUGLOC, err);
				bRetval = false;
			}
			return bRetval;
		}

		public static bool Delete (string guid, ref PError err)
		{
			bool bRetval = true;

			//if exists
			POSInstallScript oos = new POSInstallScript( guid );
			// The instance Delete fails unless the constructor found a stored script with its
			// blob.
			bRetval = oos.Delete();
			if( !bRetval )
			{
				err = oos.err;
			}

			return bRetval;
		}

		public static bool Delete (int script_idn, ref PError err)
		{
			// An unknown id maps to an empty guid, so the delete fails.
			return Delete( LookupGuid(script_idn), ref err );
		}

		/// <summary>
		/// Returns an empty string when no script has this id.
		/// </summary>
		public static string LookupGuid( int script_idn )
		{
			string strRetval = string.Empty;
            ScriptedOsScript osScript = ScriptedOsScriptFactory.getInstance().fetch(script_idn);
			if( osScript != null )
				strRetval = osScript.LUID;
			return strRetval;
		}

		/// <summary>
		/// Keeps the scripts whose OS has the same Family as osID's OS. pscripts is assigned only
		/// on success, and a failed OS lookup for any single script makes the whole call fail.
		/// </summary>
		public static bool GetValidScriptsForOSID( int osID, ref POSInstallScript[] pscripts, ref PError err)
		{
			List<POSInstallScript> validScripts = new List<POSInstallScript>();
			POSInstallScript[] allScripts = null;
			// GetAllScripts returns false when there are no scripts, so this call fails as well in
			// that case.
			bool bRetval = GetAllScripts(ref allScripts, ref err);
			if (!bRetval)
				return bRetval;

			POSDef os;
			if (POSDef.GetOS(osID, out os, ref err))
			{
				foreach (POSInstallScript script in allScripts)
				{
					POSDef scriptOs;
					if (POSDef.GetOS(script.OsId, out scriptOs, ref err))
					{
						if (scriptOs.Family == os.Family)
						{
							validScripts.Add(script);
						}
					}
					else
					{
						bRetval = false;
						break;
					}
				}
			}
			else
			{
				bRetval = false;
			}
			if (bRetval)
				pscripts = validScripts.ToArray();

			return bRetval;
		}

		/// <summary>
		/// Builds lightweight objects from the script list without loading script text or blob ids.
		/// It returns false with pscripts null when the list is null or empty, and it sets err only
		/// on an exception.
		/// </summary>
		public static bool GetAllScripts( ref POSInstallScript[] pscripts, ref PError err)
		{
			bool bRetval = true;
			pscripts = null;
			try 
			{
				System.Collections.ArrayList scriptsTmp = new System.Collections.ArrayList();
				ScriptedOsScript[] scripts = ScriptedOsScriptFactory.getInstance().fetch();
				if (scripts != null)
				{
					foreach( ScriptedOsScript script in scripts )
					{
                        POSInstallScript pscript = new POSInstallScript();
						// The id comes from ScriptedOsDefIdn here, whereas Refresh reads IDN.
						pscript.m_nId			= script.ScriptedOsDefIdn;
						pscript.m_nUserId		= script.OwnerIdn;
						pscript.m_guid			= script.LUID;
						pscript.m_name			= script.Name;
						pscript.m_comment		= script.Description;
						pscript.OsId			= script.TargetOsIdn;
						scriptsTmp.Add(pscript);
					}
					if (scriptsTmp != null && scriptsTmp.Count > 0)
                    {
						pscripts = scriptsTmp.ToArray(typeof (POSInstallScript)) as POSInstallScript[];
                    }
					else
						return false;
				}
				else
					bRetval = false;
			}
			catch( Exception ex )
			{
				bRetval = false;
				err = new PError( "L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err );
			}

			return bRetval;
		}

		/// <summary>
		/// Writes uuid, owner, comment, name, targetos and script under install_script. The OS is
		/// written by name, not by id, and is left empty when no OS matches m_nOsId.
		/// </summary>
		public bool exportXML(out string strXml)
		{
			strXml = string.Empty;
			XmlDocument xmlDocument = new XmlDocument();
			XmlElement xmlTop = xmlDocument.CreateElement(POSInstallScript.INSTALL_SCRIPT_TAG);

			
			XmlElement child = xmlDocument.CreateElement(UUID_TAG);
			child.InnerText =m_guid;
			xmlTop.AppendChild(child);

			child = xmlDocument.CreateElement(OWNER_TAG);
			child.InnerText = this.UserId.ToString();
			xmlTop.AppendChild(child);

			child = xmlDocument.CreateElement(COMMENT_TAG);
			child.InnerText = m_comment;
			xmlTop.AppendChild(child);


			child = xmlDocument.CreateElement(NAME_TAG);
			child.InnerText = m_name;
			xmlTop.AppendChild(child);

			child = xmlDocument.CreateElement(OSID_TAG);
            IOperatingSystem os = OperatingSystemFactory.getInstance().fetch(m_nOsId);
            if (os != null)
                child.InnerText = os.Name;
            xmlTop.AppendChild(child);

			child = xmlDocument.CreateElement(SCRIPT_TAG);
			//CDATA is not an element. It's an XMLNode of type CDATA
			XmlCDataSection cdata = xmlDocument.CreateCDataSection("\r\n" + m_script);
			child.AppendChild(cdata);
			
			xmlTop.AppendChild(child);

			xmlDocument.AppendChild(xmlTop);

			strXml = XmlHelper.FormatXMLForHumans(xmlDocument.OuterXml);
			return true;
		}

		public static POSInstallScript importXML(int userId, string strXML, bool shouldCommit, ref PError err )
		{
			POSInstallScript pscript = null;
			try
			{	//create xml document from the xml string
				XmlDocument doc = new XmlDocument();
				// With no resolver, loading the XML does not fetch external resources.
				doc.XmlResolver = null;
				doc.LoadXml(strXML);
				pscript = importXML(userId, doc, shouldCommit, ref err);
			}
			catch ( Exception ex )
			{
				// Parse errors, and any exception thrown by the node overload, are reported as a
				// database error and null is returned.
				err = new PError("L10n.Provisioning.Error.DatabaseError", null, PBL.DEBUGLOC + ex.Message, err);
			}
			return pscript;
		}


		public static POSInstallScript importXML(int userId, XmlNode xml, bool shouldCommit, ref PError err )
		{
			POSInstallScript pscript = null;
			// Selects install_script elements that are direct children of the given node, so a
			// document or a parent element must be passed in.
			XmlNodeList scriptXmlNode = xml.SelectNodes(INSTALL_SCRIPT_TAG);
			foreach( XmlNode xmlNode in scriptXmlNode)
			{
				pscript = null;
				string strScript = string.Empty;
				string strUUID = string.Empty;
				string strComment = string.Empty;
				string strName = string.Empty;
				// -1 stays here if the targetos element is missing or no OS name matches it
				// exactly.
				int nOsId = -1;
				foreach (XmlNode xmlNodeChild in xmlNode.ChildNodes)
				{
					if ( xmlNodeChild.Name == OSID_TAG )
					{
						//get os id from this name
                        IOperatingSystem[] allOs = OperatingSystemFactory.getInstance().fetch();
						if (allOs != null)
						{
                            foreach (IOperatingSystem os in allOs)
							{
								if (os.Name == xmlNodeChild.InnerText)
                                {
									nOsId = os.OperatingSystemIdn;
                                    break;
                                }
							}
						}
					}
					else if (xmlNodeChild.Name == UUID_TAG)
					{
						strUUID = xmlNodeChild.InnerText;
					}
					else if (xmlNodeChild.Name == COMMENT_TAG)
					{
						strComment = xmlNodeChild.InnerText;
					}
					else if (xmlNodeChild.Name == NAME_TAG)
					{
						strName = xmlNodeChild.InnerText;
					}
					else if (xmlNodeChild.Name == SCRIPT_TAG)
					{
						// Assumes the script element's first child is a CDATA section; any other
						// node makes the cast throw.
						XmlCDataSection cdata = (XmlCDataSection)xmlNodeChild.FirstChild;
						strScript = cdata.Value;
					}
				}

				// For example, a script whose targetos names no known OS keeps nOsId at -1 and is
				// rejected here.
				if (strScript == string.Empty || strName == string.Empty || nOsId == -1)
				{
					err = new PError("L10n.Provisioning.Error.UnableToCreateOSInstallScript", null, PBL.DEBUGLOC, err);
				}
				else
				{
					pscript = new POSInstallScript(userId, nOsId, strName, strComment, strScript);
					if ( pscript != null)
					{
						// The guid from the file is kept, so Commit updates the stored script with
						// that guid if it exists and otherwise creates one with it; an empty uuid
						// makes Commit create a new guid.
						pscript.m_guid = strUUID;
						if (shouldCommit && !pscript.Commit())
                        {
							// The commit error replaces err rather than being chained onto it.
							err = new PError(pscript.err);
                            pscript = null;
                        }

					}
					else
						err = new PError("L10n.Provisioning.Error.MemoryAllocation", null, PBL.DEBUGLOC, err);
				}
				if (pscript == null)
				{
					err = new PError("L10n.Provisioning.Error.UnableToCreateOSInstallScript", null, PBL.DEBUGLOC, err);
					// Stops at the first failed entry; entries committed before it stay saved, and
					// null is returned.
					break;
				}
			}
			return pscript;
		}
	}  // POSInstallScript
}
