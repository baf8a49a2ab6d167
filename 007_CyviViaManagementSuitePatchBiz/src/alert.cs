/*
 * Wraps a core alert so that it is raised against the core server's own inventory device.
 * RaiseAlert finds the core's device id, either from the local host name when running on the core
 * or from the database core name without its domain. It then adds that id as an override and
 * raises the alert. Lookup and raise failures go to an injectable log wrapper rather than to the
 * caller, and several lookup methods are virtual so a subclass can replace them.
 */
using CyviVia.ManagementSuite.PatchBiz.Log;
using CyviVia.Core.Alerting;
using System;
using System.Linq;
using System.Data;
using CyviVia.ManagementSuite.Database;
using System.Net;


namespace CyviVia.ManagementSuite.PatchBiz
{
    public class Alert
    {
        private Alerts _alert;
        private string _coreName = "";
        private IRollingLogWrapper rollingLogWrapper;

        public string CoreName
        {
            get
            {
                return _coreName;
            }

            set
            {
                _coreName = value;
            }
        }

        /// <summary>
        /// Alerts made from an id start at level 1 and are flagged as core alerts.
        /// </summary>
        public Alert(string alertId)
        {
            _alert = new Alerts(alertId);
            rollingLogWrapper = new RollingLogWrapper();
            _alert.AlertLevel = 1;
            _alert.IsCoreAlert = true;
        }

        /// <summary>
        /// Uses the given alert and log wrapper as they are, without setting the level or core
        /// flag.
        /// </summary>
        public Alert(Alerts alert, IRollingLogWrapper rollLogWrapper)
        {
            _alert = alert;
            rollingLogWrapper = rollLogWrapper;
        }

        public virtual void AddPair(string name, string value)
        {
            _alert.AddPair(name, value);
        }

        public void AddOverride(string name, string value)
        {
            _alert.AddOverride(name, value);
        }

        public virtual bool IsCoreMachine()
        {
            // True only on a core server whose DNS host name matches the database core name,
            // ignoring case.
            return (GlobalBiz.IsCoreServer() && Dns.GetHostEntry(Dns.GetHostName()).HostName.Equals(DBCache.db.CoreName, StringComparison.InvariantCultureIgnoreCase));
        }

        public void RaiseAlert()
        {
            string coreDeviceId = string.Empty;

            // Runs outside the try block, so DNS or database errors from IsCoreMachine reach the
            // caller.
            if (IsCoreMachine())
            {
                coreDeviceId = GetCoreDeviceId(Dns.GetHostName());
            }
            else
            {
                coreDeviceId = GetCoreDeviceId();
            }

            // An empty id means every lookup failed, so the alert is not raised and only a log
            // line is written.
            if(coreDeviceId.Equals(string.Empty))
            {
                rollingLogWrapper.Log("Alert.RaiseAlert failed : DeviceId for the core is unknown--cannot issue core alert.," +
                                      " alertId = " + _alert.AlertId.ToString());
                return;
            }

            try
            {
                // Ties the alert to the core's inventory device before raising it.
                _alert.AddOverride("alert_inventoryId", coreDeviceId);
                _alert.RaiseAlert();
            
                rollingLogWrapper.Log("Alert.RaiseAlert succeeded : alertId = " + _alert.AlertId.ToString());
                }
            catch (Exception ex)
            {
                rollingLogWrapper.Log("Alert.RaiseAlert failed : " + ex.ToString() + ", alertId = " + _alert.AlertId.ToString());
            }
        }

        public virtual DataRow GetDeviceIdFromDatabase(string dbCoreName)
        {
            const string SQL = "select deviceid from computer where devicename = ?";
            // A non-empty CoreName property wins over the name passed in.
            DataRow row = DBCache.db.ExecuteRowP(SQL, CoreName.Length > 0? CoreName : dbCoreName);
            return row;
        }

        public virtual string GetCoreDeviceId(string dbCoreName = "")
        {
            string deviceId = "";
            // With no name given, the core name loses its domain part, so "corebox.domain" becomes
            // "corebox".
            if (string.IsNullOrEmpty(dbCoreName) && (!string.IsNullOrEmpty(DBCache.db.CoreName)))
            {
                // strip off the domain part, so it is just <machine name>
                dbCoreName = DBCache.db.CoreName.Split('.')[0];
            }

            try
            {
                DataRow myrow = GetDeviceIdFromDatabase(dbCoreName);
                if (myrow != null)
                {
                    // A missing row or a failed cast leaves the id empty, and RaiseAlert treats
                    // empty as failure.
                    deviceId = (string)myrow["DeviceId"];
                }
                else
                {
                    rollingLogWrapper.Log("Alert.GetCoreDeviceId failed : Unable to retrieve DeviceID for " + DBCache.db.CoreName.ToString() + "from the database");
                }
            }
            catch(Exception ex)
            {
                rollingLogWrapper.Log("Alert.GetCoreDeviceId failed : " + ex.ToString());
            }
            return deviceId;
        }

        public virtual void SetAlertLevel(int alertLevel)
        {
            _alert.AlertLevel = alertLevel;
        }
    }
}
