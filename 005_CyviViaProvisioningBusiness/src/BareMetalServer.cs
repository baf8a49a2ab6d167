/*
 * Holds a named bare metal server with its list of typed identifiers, and converts one server or a
 * list of servers to and from XML, optionally wrapped as Base64 of the UTF-8 bytes, and reads
 * servers from separated import text. Instances come from getInstance, which starts with an empty
 * identifier list. AddServerIdentifier validates each identifier and replaces any existing one of
 * the same type unless the type is None. FromXml and ServerListFromCsv route their parsed pairs
 * through AddServerIdentifier, so the same rules apply on import. ServerListFromXml reuses FromXml
 * per server element, and ServerListToXml reuses ServerToXml on one shared document.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Xml;

namespace CyviVia.Provisioning.Business
{
	public class BareMetalServer : IEquatable<BareMetalServer>, IComparable<BareMetalServer>
	{
		private string _serverName = null;
		private List<ServerIdentifier> _serverIdentifiers = null;
		private PRollingLog log = null;

		public string ServerName
		{
			get
			{
				return _serverName;
			}
			set
			{
				_serverName=value;
			}
		}

		public List<ServerIdentifier> ServerIdentifiers 
		{
			get
			{
				return _serverIdentifiers;
			}
		}

		public string SummaryString
		{
			get
			{
				// Gives the identifier count followed by the localized label; for example, two
				// identifiers give "2 " plus the label text.
				return String.Format("{0} {1}", _serverIdentifiers.Count, L10n.GetString("Provisioning.BareMetal.Identifiers"));
			}
		}
		private BareMetalServer(string serverName)
		{
			_serverName = serverName;
			log = new PRollingLog("BareMetalServer");
			_serverIdentifiers = new List<ServerIdentifier>();
		}

		public static BareMetalServer getInstance(string serverName)
		{
			return new BareMetalServer(serverName);
		}
		
		/// <summary>
		/// Returns false and logs when validation fails or the add throws; err holds whatever
		/// Validate wrote.
		/// </summary>
		public bool AddServerIdentifier(ServerIdentifier si, out string err)
		{
			bool rLooksGood = true;
			if(si.Validate(out err) == false)
			{
				log.Log(PRollingLog.logLevel.ERROR, "Trying to add an invalid server identifier to a bare metal server: {0}", err);
				rLooksGood = false;
			}
			else
			{
				try
				{
					// Removing first makes a new identifier replace an older one of the same type,
					// so adding two identifiers of one type leaves only the second. Identifiers of
					// type None are never removed and can pile up.
					if(si.sit != ServerIdentifierType.None)
					{
						//we're handling it a bit differently now, but you can't have more than one of the same identifier type I think.
						RemoveServerIdentifiersOfType(si.sit);
					}
					_serverIdentifiers.Add(si);
				}
				catch(Exception e)
				{
					log.Log(PRollingLog.logLevel.ERROR, "Unable to add server identifier [{0},{1}] to bare metal server: {2}", si.sit.ToString(), si.sIdentifier, e.Message);
					rLooksGood = false;
				}
			}
			return rLooksGood;
		}

		private void RemoveServerIdentifiersOfType(ServerIdentifierType sit)
		{
			// Walks backwards so that RemoveAt does not shift entries that have not yet been
			// checked.
			for(int i = _serverIdentifiers.Count - 1; i >=0; i--)
			{
				if(_serverIdentifiers[i].sit == sit)
					_serverIdentifiers.RemoveAt(i);
			}
		}
		#region IEquatable<BareMetalServer> Members

		/// <summary>
		/// Equality depends only on ServerName, compared ordinally with ==. Identifiers are
		/// ignored.
		/// </summary>
		public bool Equals(BareMetalServer other)
		{
			bool rEquals = false;
			if(other.ServerName == this.ServerName)
			{
				rEquals = true;
			}
			return rEquals;
		}

		/// <summary>
		/// Orders by name with string.CompareTo, which is culture-sensitive, unlike the ordinal ==
		/// in Equals.
		/// </summary>
		public int CompareTo(BareMetalServer other)
		{
			int rCompare = this.ServerName.CompareTo(other.ServerName);

			return rCompare;
		}

		#endregion



		
		/// <summary>
		/// The XmlDocument only creates the nodes. The result is the element's outer XML with no
		/// declaration, Base64-encoded from UTF-8 when requested.
		/// </summary>
		public string ToXml(bool base64Encode)
		{
			XmlDocument consoleDocument = new XmlDocument();
			XmlElement server = ServerToXml(consoleDocument, base64Encode);

			string rOutput = server.OuterXml;
			if(base64Encode)
			{
				byte[] definitionBytes = UTF8Encoding.UTF8.GetBytes(rOutput);
				rOutput = Convert.ToBase64String(definitionBytes);
			}

			return rOutput;
		}

		/// <summary>
		/// Builds
		/// &lt;BareMetalServer&gt;&lt;DeviceName&gt;name&lt;/DeviceName&gt;&lt;ServerIdentifiers&gt;
		/// with one &lt;ServerIdentifier type="short name"&gt;value&lt;/ServerIdentifier&gt; per
		/// entry. The element is not attached to doc, so the caller must append or serialize it.
		/// </summary>
		private XmlElement ServerToXml(XmlDocument doc, bool base64Encode)
		{
			
			XmlElement rOutput = doc.CreateElement("BareMetalServer");
			
			//Name
			XmlElement nameElem = doc.CreateElement("DeviceName");
			XmlText nameText = doc.CreateTextNode(this._serverName);
			nameElem.AppendChild(nameText);

			//Identifiers
			XmlElement identifiersElem = doc.CreateElement("ServerIdentifiers");
			foreach(ServerIdentifier si in _serverIdentifiers)
			{
				XmlElement sIdElem = doc.CreateElement("ServerIdentifier");
				sIdElem.SetAttribute("type", si.ShortTypeName);
				XmlNode textSiNode = doc.CreateTextNode(si.sIdentifier);
				sIdElem.AppendChild(textSiNode);

				identifiersElem.AppendChild(sIdElem);
			}

			rOutput.AppendChild(nameElem);
			rOutput.AppendChild(identifiersElem);
			return rOutput;
		}
		
		public static BareMetalServer FromXml(string xml, bool base64Encoded)
		{

			if(base64Encoded)
			{
				byte[] definitionBytes = Convert.FromBase64String(xml);
				xml = UTF8Encoding.UTF8.GetString(definitionBytes);
			}

			// This check runs after decoding, so an empty payload yields an unnamed server with no
			// identifiers instead of a parse error.
			if(xml == String.Empty)
			{
				return BareMetalServer.getInstance("");
			}

			XmlDocument serverDoc = new XmlDocument();
			serverDoc.LoadXml(xml);

			//get servername
			
			XmlNodeList nameNodeList = serverDoc.GetElementsByTagName("DeviceName");
			// Takes the first DeviceName element found anywhere in the parsed text.
			string name = nameNodeList[0].InnerText;

			BareMetalServer rOutput = BareMetalServer.getInstance(name);

			//get the server identifiers
			XmlNodeList siNodeList = serverDoc.GetElementsByTagName("ServerIdentifier");
			foreach(XmlNode node in siNodeList)
			{
				string err;
				string type = node.Attributes["type"].Value;
				string identifier = node.InnerText;

				ServerIdentifier si = ServerIdentifierFactory.getInstance(type, identifier);

				// The result is ignored, so invalid identifiers are logged and dropped. Same-type
				// identifiers later in the XML replace earlier ones.
				rOutput.AddServerIdentifier(si, out err);
			}

			return rOutput;

		}

		public static string ServerListToXml(List<BareMetalServer> serverList, bool base64Encode)
		{
			XmlDocument consoleDocument = new XmlDocument();

			XmlElement rOutput = consoleDocument.CreateElement("BareMetalServers");

			foreach(BareMetalServer server in serverList)
			{
				XmlElement serverElem = server.ServerToXml(consoleDocument, base64Encode);
				rOutput.AppendChild(serverElem);
			}

			string output = rOutput.OuterXml;
			if(base64Encode)
			{
				byte[] definitionBytes = UTF8Encoding.UTF8.GetBytes(output);
				output = Convert.ToBase64String(definitionBytes);
			}
			return output;

		}
		public static List<BareMetalServer> ServerListFromXml(string xml, bool base64Encoded)
		{
			List<BareMetalServer> rOutput = new List<BareMetalServer>();
			// Empty input returns an empty list. Unlike FromXml, the check happens before Base64
			// decoding.
			if(xml != String.Empty)
			{
				if(base64Encoded)
				{
					byte[] definitionBytes = Convert.FromBase64String(xml);
					xml = UTF8Encoding.UTF8.GetString(definitionBytes);
				}

				XmlDocument serverDoc = new XmlDocument();
				serverDoc.LoadXml(xml);

				XmlNodeList serverNodeList = serverDoc.GetElementsByTagName("BareMetalServer");

				foreach(XmlNode serverNode in serverNodeList)
				{
					// Each server element is reparsed on its own, so FromXml's document-wide
					// DeviceName lookup sees only that server.
					BareMetalServer server = FromXml(serverNode.OuterXml, false);
					if(server != null)
						rOutput.Add(server);
				}
			}
			return rOutput;
		}
		//identifiertype represents the column the values that are being imported from will take
		public static List<BareMetalServer> ServerListFromCsv(string csv, ServerIdentifierType sit, out string strErr)
		{
			List<BareMetalServer> rOutput = new List<BareMetalServer>();
			string[] lines = getImportLines(csv);
			strErr = string.Empty;
			
			// Each line becomes its own server with one identifier of type sit. The first line
			// with fewer than two fields, or with an identifier that fails to add, stops the loop.
			// The servers read before it are still returned, and strErr describes the failure. For
			// example, "web01, 00:11:22" is cleaned to "web01;001122", giving name web01 and
			// identifier 001122.
			foreach(string line in lines)
			{
				string[] values = line.Split(";".ToCharArray());
				if(values.Length < 2)
				{
					strErr = String.Format("Invalid import line: {0}", line);
					break;
				}
				string serverName = values[0];
				string serverIdentifier = values[1];

				BareMetalServer newServer = BareMetalServer.getInstance(serverName);
				ServerIdentifier newSi = ServerIdentifierFactory.getInstance(sit, serverIdentifier);
				if(! newServer.AddServerIdentifier(newSi, out strErr))
					break;

				rOutput.Add(newServer);
			}

			return rOutput;
		}

		/// <summary>
		/// Splits on '\n' only. Trim then removes a trailing '\r'. Spaces and colons are stripped
		/// everywhere, including from names, commas become semicolons, and blank lines are dropped.
		/// </summary>
		private static string[] getImportLines(string csv)
		{
			List<string> definitions = new List<String>();

			char[] separator = {'\n'};

			string[] lines = csv.Split(separator);

			foreach(string l in lines)
			{
				string line = l.Trim();

				//replace common delimiters with name;identifier
				line = line.Replace(" ", String.Empty);
				line = line.Replace(",", ";");
				line = line.Replace(":", String.Empty);
				if(line != string.Empty)
					definitions.Add(line);
			}

			return definitions.ToArray();
		}


    }
}
