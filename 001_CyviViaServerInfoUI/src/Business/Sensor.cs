using System;
using System.Globalization;
using System.Xml;

namespace CyviVia.ServerInfo.Business
{
	/// <summary>A threshold of a sensor; IsNull when the agent gives none, Modified when it was changed from its default.</summary>
	public class Threshold
	{
		public Threshold(XmlNode node, decimal scale)
		{
			decimal v = 0;
			IsNull = node == null || !decimal.TryParse(node.InnerText.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out v);
			Value = IsNull ? 0 : v / scale;
			string m = XmlUtil.GetAttribute(node, "Modified");
			Modified = m == "1" || string.Equals(m, "true", StringComparison.OrdinalIgnoreCase);
		}

		public bool IsNull { get; private set; }
		public decimal Value { get; private set; }
		public bool Modified { get; private set; }
	}

	/// <summary>
	/// A sensor of the agent's /temperatures, /voltages, /fans or /current reply: a Temperature,
	/// Voltage, Fan or Current element. Voltages and currents come in milli-units and are shown in
	/// volts and amperes.
	/// </summary>
	public class Sensor
	{
		private readonly XmlNode m_node;
		private readonly decimal m_scale = 1;

		public Sensor(XmlNode node)
		{
			m_node = node;
			switch (node.Name)
			{
				case "Temperature": Units = "&deg;C"; break;
				case "Voltage": Units = "V"; m_scale = 1000; break;
				case "Current": Units = "A"; m_scale = 1000; break;
				case "Fan": Units = "RPM"; break;
				default: Units = string.Empty; break;
			}
			LowerCritical = new Threshold(node.SelectSingleNode("LowerCritical"), m_scale);
			LowerNonCritical = new Threshold(node.SelectSingleNode("LowerNonCritical"), m_scale);
			UpperNonCritical = new Threshold(node.SelectSingleNode("UpperNonCritical"), m_scale);
			UpperCritical = new Threshold(node.SelectSingleNode("UpperCritical"), m_scale);
		}

		string Text(string name)
		{
			XmlNode n = m_node.SelectSingleNode(name);
			return n == null ? string.Empty : n.InnerText.Trim();
		}

		decimal Scaled(string raw)
		{
			decimal v;
			return decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v / m_scale : 0;
		}

		public string Units { get; private set; }
		public string SensorID { get { return Text("SensorID"); } }
		public string SensorName { get { string d = Text("Description"); return d != string.Empty ? d : Text("SensorName"); } }
		public string CurrentState { get { return Text("CurrentState"); } }
		public string rawCurrentReading { get { string c = Text("CurrentReading"); return c != string.Empty ? c : Text("LastValue"); } }
		public string rawNominalReading { get { return Text("NominalReading"); } }
		public decimal CurrentReading { get { return Scaled(rawCurrentReading); } }
		public decimal NominalReading { get { return Scaled(rawNominalReading); } }

		/// <summary>False when the agent marks the sensor Unavailable or gives no reading.</summary>
		public bool isSensorAvailable
		{
			get
			{
				string u = Text("Unavailable");
				bool unavailable = u == "1" || string.Equals(u, "true", StringComparison.OrdinalIgnoreCase);
				return !unavailable && rawCurrentReading != string.Empty;
			}
		}

		public Threshold LowerCritical { get; private set; }
		public Threshold LowerNonCritical { get; private set; }
		public Threshold UpperNonCritical { get; private set; }
		public Threshold UpperCritical { get; private set; }
	}
}
