/*
 * Collects failures from patch runs, grouped by category, and turns them into one alert. Each Add
 * method gets the record for its FailedPatchType from failedPatchHash through GetFailedPatchInfo,
 * which creates the record on first use. The method records the item there and adds to the shared
 * totalFailureCount. RaiseAlert sends nothing while that count is zero. Otherwise it joins every
 * record's getAlertString text, logs it through rollingLogWrapper and raises an Alert that carries
 * the text under the "list" key. GetInstance returns one process-wide instance, and the
 * two-argument constructor lets a caller supply its own Alert and log wrapper.
 */
using System;
using System.Collections;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.PatchBiz;
using CyviVia.ManagementSuite.PatchBiz.Log;

namespace CyviVia.ManagementSuite.PatchBiz
{
    public class FailedPatchAlert : IFailedPatchAlert
    {
        // Lock for making class thread safe.
        private static readonly System.Object padlock = new System.Object();

        /// <summary>
        /// Keys for failedPatchHash. Unknown has no case in GetFailedPatchInfo, so asking for a
        /// record of that type throws.
        /// </summary>
        public enum FailedPatchType
        {
            Unknown,
            Vulnerability,
            Product,
            Update,
			AVUpdate,
			Patch,
            Spyware,
            Timber,
            AutofixChanged
        }
        
        /// <summary>
        /// Shared instance handed out by GetInstance, built with the parameterless constructor.
        /// </summary>
        private static IFailedPatchAlert fpa;
        
        /// <summary>
        /// Stays null when the parameterless constructor is used, and RaiseAlert then builds a new
        /// Alert named by its alertName argument on every call.
        /// </summary>
        private Alert patchAlert;
        
        private CyviVia.ManagementSuite.PatchBiz.Log.IRollingLogWrapper rollingLogWrapper;

        /// <summary>
        /// Sum of everything passed to AddTotalFailCount. No code here lowers it, and
        /// ClearRaisedAlert removing a category leaves it unchanged.
        /// </summary>
        private int totalFailureCount = 0;
        
        /// <summary>
        /// Holds at most one IFailedPatchInfo record per FailedPatchType, added the first time that
        /// type is requested.
        /// </summary>
        private Hashtable failedPatchHash = new Hashtable();

        public FailedPatchAlert(Alert _alert, IRollingLogWrapper _rollingLogWrapper)
        {
            patchAlert = _alert;
            rollingLogWrapper = _rollingLogWrapper;
        }

        public FailedPatchAlert()
        {
            rollingLogWrapper = new CyviVia.ManagementSuite.PatchBiz.Log.RollingLogWrapper();
        }

        /// <summary>
        /// Double-checked creation: the outer null test skips the lock once the instance exists,
        /// and the inner test stops a second thread that passed the first test from building
        /// another instance.
        /// </summary>
        public static IFailedPatchAlert GetInstance()
        {
            // Use singletone pattern to initialize this only once.
            if (fpa == null)
            {
                lock (padlock)
                {
                    if (fpa == null)
                    {
                        fpa = new FailedPatchAlert();
                    }
                }
            }
            return fpa;
        }
    
        /// <summary>
        /// Reports whether any failure has been counted, not the count itself. For example, it
        /// returns true after one AddFailedPatch call. RaiseAlert uses it as its gate.
        /// </summary>
        public virtual bool GetTotalFailureCount()
        {
            return (totalFailureCount > 0);
        }

        /// <summary>
        /// Removes the category's record so its text is left out of the next alert. A later Add for
        /// the same type starts a fresh, empty record.
        /// </summary>
        public void ClearRaisedAlert(FailedPatchType keyType)
        {
            if (IsAlertValuePresent(keyType))
            {
                failedPatchHash.Remove(keyType);
            }
        }
    
        public bool IsAlertValuePresent(FailedPatchType keyType)
        {
            return (failedPatchHash != null && failedPatchHash.ContainsKey(keyType));
        }
    
        public void RaiseAlert(string alertName, int alertLevel)
        {
            // With no failures counted, nothing is logged and no alert is raised.
            if (!GetTotalFailureCount())
            {
                return;
            }

            string failedListToString = string.Empty;

            // Categories are joined in Hashtable enumeration order, which need not match the enum
            // order.
            foreach (FailedPatchType failedPatchTypeKey in failedPatchHash.Keys)
            {
                IFailedPatchInfo failedPatchStr = (IFailedPatchInfo)failedPatchHash[failedPatchTypeKey];
                failedListToString += failedPatchStr.getAlertString();
            }

            try
            {
                rollingLogWrapper.Log(String.Format("Sending alert: {0} failures.{1}", totalFailureCount.ToString(), failedListToString));

                // An Alert given to the constructor is reused for each call, and the same level
                // and "list" pair are set on it every time.
                Alert alert = patchAlert ?? new Alert(alertName);
                alert.SetAlertLevel(alertLevel);
                alert.AddPair("list", failedListToString);
                alert.RaiseAlert();
            }
            catch(Exception e)
            {
                // Any exception from logging or raising the alert is written to the log as text
                // and not rethrown, so the caller carries on.
                rollingLogWrapper.Log(e.ToString());
            }
        } 

        public void AddAutofixRemovedForVulnerabilities(string vulerabilityDescription)
        {
            // A description already held by the record is not stored again, but the total still
            // grows by one on every call.
            AutofixRemoved aVuln = (AutofixRemoved)(GetFailedPatchInfo(FailedPatchType.AutofixChanged));
            aVuln.addAutofixRemovedForVulnerability(vulerabilityDescription);
            AddTotalFailCount(1);
        }

        public void AddFailedVulnerabilities(ArrayList failedDownloads, string vulerabilityDescription)
        {
            // A null list is reported through RollingLog, not rollingLogWrapper, and records
            // nothing.
            if (failedDownloads == null)
            {
                RollingLog.Log("AddFailedVulnerabilities: failedDownloads array is null.");
                return;
            }
            FailedVulnerability failedVuln = (FailedVulnerability)(GetFailedPatchInfo(FailedPatchType.Vulnerability));
            failedVuln.addFailedVulnerability(failedDownloads, vulerabilityDescription);
            // The total grows by the list's item count. Example: calling twice with three items
            // for "X" leaves 6 against "X" and adds 6 to the total.
            AddTotalFailCount(failedDownloads.Count);
        }

        /// <summary>
        /// Adds Failed Products to the FailedVulnerability Count.
        /// Also Increments the Total Failed count.
        /// Uses the addFailedVulnerability() method to merge new failed products with the current failed products.
        /// </summary>
        /// <param name="failedDownloads">The failed downloads.</param>
        /// <param name="productDesc">The product desc.</param>
        public void AddFailedProducts(ArrayList failedDownloads, string productDesc)
        {
            if (failedDownloads == null)
            {
                RollingLog.Log("AddFailedProducts: failedDownloads array is null.");
                return;
            }
            // Uses the same FailedVulnerability class as AddFailedVulnerabilities but a separate
            // record, filed under the Product key.
            FailedVulnerability failedP = (FailedVulnerability)(GetFailedPatchInfo(FailedPatchType.Product));
            failedP.addFailedVulnerability(failedDownloads, productDesc);
            AddTotalFailCount(failedDownloads.Count);
        }

        public void AddFailedUpdate(XML.FileUpdate failedUpdate, string updateDesc)
        {
            // Only updateDesc is stored. Repeated descriptions appear once in the alert text, yet
            // each call still adds one to the total.
            FailedUpdate failedUpdateType = (FailedUpdate)(GetFailedPatchInfo(FailedPatchType.Update));
            failedUpdateType.addFailedUpdateType(updateDesc);
            AddTotalFailCount(1);
        }

        public void AddFailedTimberFile(XML.FileUpdate failedUpdate, string updateDesc)
        {
            // The Timber record is kept apart from the Update record, although both are
            // FailedUpdate lists of descriptions.
            FailedUpdate failedUpdateType = (FailedUpdate)(GetFailedPatchInfo(FailedPatchType.Timber));
            failedUpdateType.addFailedUpdateType(updateDesc);
            AddTotalFailCount(1);
        }

        public void AVUpdateFailed(string AVDescription)
        {
            // AV update failures get their own FailedUpdate record under AVUpdate.
            FailedUpdate failedUpdateType = (FailedUpdate)(GetFailedPatchInfo(FailedPatchType.AVUpdate));
            failedUpdateType.addFailedUpdateType(AVDescription);
            AddTotalFailCount(1);
        }

        public void AddFailedPatch(Patch failedPatch)
        {
            // The Patch record keeps only a running count, so nothing about the individual patch
            // reaches the alert text.
            FailedPatch failedP = (FailedPatch)(GetFailedPatchInfo(FailedPatchType.Patch));
            failedP.addFailedPatchs(1);
            AddTotalFailCount(1);
        }

        public void AddPatchException(string message)
        {
            // Adds to the same Patch record as AddFailedPatch, so exceptions and failed patches
            // show as one combined number.
            FailedPatch failedP = (FailedPatch)(GetFailedPatchInfo(FailedPatchType.Patch));
            failedP.addFailedPatchs(1);
            AddTotalFailCount(1);
        }

        public void AddFailedSpyware(string message, string spywareDesc)
        {
            // Only spywareDesc is recorded.
            FailedUpdate failedUpdateType = (FailedUpdate)(GetFailedPatchInfo(FailedPatchType.Spyware));
            failedUpdateType.addFailedUpdateType(spywareDesc);
            AddTotalFailCount(1);
        }

        private void AddTotalFailCount (int n)
        {
            // Makes every caller of this method take the same lock before the read-add-write on
            // totalFailureCount.
            lock(typeof(int))
            {    
                totalFailureCount += n;
            }
        }

        /// <summary>
        /// Returns the existing record for the type or creates one. The lookup and the insert share
        /// one lock on failedPatchHash, so two threads asking for the same new type end up with a
        /// single record. Callers cast the result to the class this switch creates for that type.
        /// </summary>
        private IFailedPatchInfo GetFailedPatchInfo(FailedPatchType type)
        {
            IFailedPatchInfo info = null;

            lock(failedPatchHash)
            {
                if (failedPatchHash.ContainsKey(type))
                {
                    info = (IFailedPatchInfo)failedPatchHash[type];
                }
                else
                {
                    switch (type)
                    {
                        case FailedPatchType.Vulnerability:
                        case FailedPatchType.Product:
                            info = new FailedVulnerability(type);
                            break;
                        case FailedPatchType.AutofixChanged:
                            info = new AutofixRemoved();
                            break;
                        case FailedPatchType.Patch:
                            info = new FailedPatch(type);
                            break;
						case FailedPatchType.Update:
						case FailedPatchType.AVUpdate:
						case FailedPatchType.Spyware:
                        case FailedPatchType.Timber:
                            info = new FailedUpdate();
                            break;
                        default:
                            // Reached for Unknown or any value with no listed case, so nothing is
                            // added to failedPatchHash.
                            throw new Exception(String.Format("Invalid FailedPatchType: {0}", type.ToString()));
                    }
                    failedPatchHash.Add(type, info);
                }
            }
            return info;
        }

        public interface IFailedPatchInfo
        {
            string getAlertString();
        }

        /// <summary>
        /// Keeps a count of failed patches and picks its resource text by type. GetFailedPatchInfo
        /// only builds it with Patch, so the alert uses the FailedPatches resource filled with the
        /// count.
        /// </summary>
        public class FailedPatch : IFailedPatchInfo
        {
            private int failedPatchCount = 0;
            private FailedPatchType type;

            public FailedPatch(FailedPatchType t)
            {
                type = t;
            }

            public void addFailedPatchs(int falureCount)
            {
                // Zero or negative counts are ignored, so the count never goes down.
                if (falureCount > 0)
                {
                    failedPatchCount += falureCount;
                }
            }

            public string getAlertString()
            {
                string alertString = string.Empty;
                // A type with no case here yields an empty string.
                switch (type)
                {
                    case FailedPatchType.Product:
                        alertString += String.Format(PatchResources.GetString("FailedPatchAlert.FailedProductDefinitions"), (failedPatchCount.ToString()));
                        break;
                    case FailedPatchType.Update:
                        alertString += String.Format(PatchResources.GetString("FailedPatchAlert.FailedUpdates"), (failedPatchCount.ToString()));
                        break;
                    case FailedPatchType.Patch:
                        alertString += String.Format(PatchResources.GetString("FailedPatchAlert.FailedPatches"), (failedPatchCount.ToString()));
                        break;
                    case FailedPatchType.Timber:
                        alertString += String.Format(PatchResources.GetString("FailedPatchAlert.FailedUpdates"), (failedPatchCount.ToString()));
                        break;
                }
                return alertString;
            }
        }

        /// <summary>
        /// Keeps the distinct descriptions in the order they were added. For example, adding "A",
        /// "B" and "A" gives the text " A - Failed, B - Failed,".
        /// </summary>
        public class FailedUpdate : IFailedPatchInfo
        {
            private ArrayList failedUpdates = new ArrayList();
            
            public void addFailedUpdateType(string failedUpdateType)
            {
                if (!failedUpdates.Contains(failedUpdateType))
                {
                    failedUpdates.Add(failedUpdateType);
                }
            }
            
            public string getAlertString()
            {
                string alertStr = string.Empty;
                foreach (string failedUpdateType in failedUpdates)
                {
                    alertStr += String.Format(" {0} - Failed,", failedUpdateType);
                }
                return alertStr;
            }
        }

        public class FailedVulnerability : IFailedPatchInfo
        {
            private FailedPatchType type; 

            private Hashtable failedVulHash = new Hashtable();

            public FailedVulnerability(FailedPatchType t)
            {
                type = t;
            }
            
            public void addFailedVulnerability(ArrayList failedVulnerabilities, string vulnerabilityDescription)
            {
                // The lock serialises the read-then-write of a description's running count.
                lock(failedVulHash)
                {
                    if (!failedVulHash.ContainsKey(vulnerabilityDescription))
                    {
                        // Seeds a new description with 0 so the cast and addition below work on
                        // the first call. An empty list still creates the key, with the value 0.
                        failedVulHash[vulnerabilityDescription] = 0;
                    }
                    failedVulHash[vulnerabilityDescription] = (int)failedVulHash[vulnerabilityDescription] + failedVulnerabilities.Count;
                }
            }

            public string getAlertString()
            {
                string strAlert = string.Empty;
                string resourceStr = string.Empty;
                switch (type)
                {
                    case FailedPatchType.Vulnerability:
                        resourceStr = PatchResources.GetString("FailedPatchAlert.FailedVulnerabilities");
                        break;
                    case FailedPatchType.Product:
                        resourceStr = PatchResources.GetString("FailedPatchAlert.FailedProductDefinitions");
                        break;
                    case FailedPatchType.AutofixChanged:
                        resourceStr += String.Format(PatchResources.GetString("FailedPatchAlert.AutofixChanged")); 
                        break;
                }
                // Each description and its count are passed as the two format arguments to the
                // resource string, and the results are joined with no separator.
                foreach (string key in failedVulHash.Keys)
                {
                    strAlert += string.Format(resourceStr, key, failedVulHash[key].ToString());
                }

                return strAlert;
            }
        }

        /// <summary>
        /// Same de-duplicated list as FailedUpdate, but its text has no "Failed" suffix. For
        /// example, "A" and "B" give " A, B,".
        /// </summary>
        public class AutofixRemoved : IFailedPatchInfo
        {
            private ArrayList failedUpdates = new ArrayList();
            
            public void addAutofixRemovedForVulnerability(string autofixChangedVulenerability)
            {
                if (!failedUpdates.Contains(autofixChangedVulenerability))
                {
                    failedUpdates.Add(autofixChangedVulenerability);
                }
            }
            
            public string getAlertString()
            {
                string alertStr = string.Empty;
                foreach (string failedUpdateType in failedUpdates)
                {
                    alertStr += String.Format(" {0},", failedUpdateType);
                }
                return alertStr;
            }
        }
    }
}
