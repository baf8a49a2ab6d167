/*
 * Connects this assembly to the PatchBiz assembly, which it reaches only by reflection. Each
 * PatchBiz type is resolved through AssemblyCache.Inst on first use and kept in a static field; a
 * lookup that yields null is tried again on the next access. Each wrapper calls a public static
 * method by name. A missing type gives a neutral result (nothing done, null or false), and an
 * exception gives the same result after logging. Several public methods forward to internal
 * virtual ones on the shared patchHelper instance, and two query methods read vulnerability data
 * straight from the database.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Reflection;
using System.Data;
using CyviVia.ManagementSuite.KeyValue;
using CyviVia.ManagementSuite.Database;
using System.Web.UI;

namespace CyviVia.ManagementSuite.Data
{
	public class PatchHelper
	{
        /// <summary>
        /// The public static methods reach their internal virtual counterparts through this
        /// instance. Because it is internal and not readonly, code in this assembly can assign a
        /// subclass instance to change what those methods return.
        /// </summary>
        internal static PatchHelper patchHelper = new PatchHelper();

        private static System.Type GlobalBiz
        {
            get
            {
                // The field stays null if AssemblyCache returns null, so the next access tries
                // again, and every caller must check for null.
                if (null == _globalBiz)
                {
                    _globalBiz = CyviVia.ManagementSuite.Data.Utils.AssemblyCache.Inst.GetType("PatchBiz", "CyviVia.ManagementSuite.PatchBiz.GlobalBiz");
                }
                return _globalBiz;
            }
        }
        private static System.Type _globalBiz = null;

        internal static void EnsureDefaultAgentBehaviorsExist()
        {
            // If PatchBiz is absent this returns silently with nothing logged.
            if (null == GlobalBiz)
                return;
            try
            {
                // Exceptions thrown inside the invoked method arrive wrapped in
                // TargetInvocationException. The logged message is therefore the wrapper's message
                // rather than the inner one, and nothing is rethrown.
                GlobalBiz.InvokeMember("EnsureDefaultAgentBehaviorsExist", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public, null, null, null);
            }
            catch (Exception e)
            {
                RollingLog.Log("Error trying to call EnsureDefaultAgentBehaviorsExist in PatchBiz, message: {0}", e.Message);
            }
        }

        public static void PatchbizBackgroundTasks()
        {
            if (null == GlobalBiz)
                return;
            try
            {
                // Same pattern with no arguments; the caller cannot tell from the return whether
                // the tasks ran.
                GlobalBiz.InvokeMember("PatchbizBackgroundTasks", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public, null, null, null);
            }
            catch (Exception e)
            {
                RollingLog.Log("Error trying to call PatchbizBackgroundTasks in PatchBiz, message: {0}", e.Message);
            }
        }

        public static void LoadDistAndPatchAddDefaultSchedulePairs(AgentBehavior ab)
        {
            if (null == GlobalBiz)
                return;
            try
            {
                // The public name adds Load; the invoked member is
                // DistAndPatchAddDefaultSchedulePairs, with ab as its only argument.
                GlobalBiz.InvokeMember("DistAndPatchAddDefaultSchedulePairs", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public, null, null, new object[] { ab });
            }
            catch (Exception e)
            {
                RollingLog.Log("Error trying to call DistAndPatchAddDefaultSchedulePairs in PatchBiz, message: {0}", e.Message);
            }
		}

        /// <summary>
        /// One row of GetVulGroupID: the group's Guid and Name, and the name of its parent group.
        /// </summary>
        public struct VulGroupID
        {
            public String guid;
            public String name;
            public String parent;
        }

        /// <summary>
        /// One row of GetVulID: vulnerability id, title and the shortened description.
        /// </summary>
        public struct VulID
        {
            public String vulid;
            public String title;
            public String desc;
        }

        public static VulGroupID[] GetVulGroupID()
        {
	        VulGroupID item;
	        List<VulGroupID> items = new List<VulGroupID>();
	        // A self-join on CustomGroup pairs each Type 4 group with its parent of the same type.
	        // The left join keeps groups without a parent, whose Parent column is null, and
	        // ordering by Parent puts siblings next to each other.
	        const string sql = "select c1.Guid, c1.Name, c2.Name as Parent from CustomGroup c1 " +
		        "left join CustomGroup c2 on c1.Type = c2.Type and c1.ParentCustomGroup_Idn = c2.CustomGroup_Idn "
		        + "where c1.Type=4 order by Parent";
	        DataTable dt = DBCache.db.ExecuteDataTable(sql);
	        foreach (DataRow dr in dt.Rows)
	        {
		        item = new VulGroupID
			        {
				        guid = DataRowExtension.GetString(dr, "Guid"),
				        name = DataRowExtension.GetString(dr, "Name"),
				        parent = DataRowExtension.GetString(dr, "Parent")
			        };
		        items.Add(item);
	        }

	        // An empty array comes back when no rows match.
	        return items.ToArray();
        }
        public static VulID[] GetVulID()
        {
	        VulID item;
	        List<VulID> items = new List<VulID>();
	        // SQL LEFT cuts Description to its first 60 characters. Rows whose Status is 0, 5 or
	        // 99 are excluded.
	        const string sql = "select Vul_ID, Title, (LEFT(Description, 60)) AS Description from Vulnerability where Status not in (0, 5, 99)";
	        DataTable dt = DBCache.db.ExecuteDataTable(sql);
	        foreach (DataRow dr in dt.Rows)
	        {
		        item = new VulID
			        {
				        vulid = DataRowExtension.GetString(dr, "Vul_ID"),
				        title = DataRowExtension.GetString(dr, "Title"),
				        desc = DataRowExtension.GetString(dr, "Description")
			        };
		        items.Add(item);
	        }

	        return items.ToArray();
        }

        /// <summary>
        /// This property and the HipsState, DeviceControl, CyviViaFirewall and Lta8021xBehavior
        /// properties follow the GlobalBiz pattern, each for its own PatchBiz.AgentBehaviors type.
        /// </summary>
        private static System.Type EndpointSecurity
        {
            get
            {
                if (null == _endpointSecurity)
                {
                    _endpointSecurity = CyviVia.ManagementSuite.Data.Utils.AssemblyCache.Inst.GetType("PatchBiz", "CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.EndpointSecurity");
                }
                return _endpointSecurity;
            }
        }
        private static System.Type _endpointSecurity = null;

        private static System.Type HipsState
        {
            get
            {
                if (null == _hipsState)
                {
                    _hipsState = CyviVia.ManagementSuite.Data.Utils.AssemblyCache.Inst.GetType("PatchBiz", "CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.HipsState");
                }
                return _hipsState;
            }
        }
        private static System.Type _hipsState = null;

        private static System.Type DeviceControl
        {
            get
            {
                if (null == _deviceControl)
                {
                    _deviceControl = CyviVia.ManagementSuite.Data.Utils.AssemblyCache.Inst.GetType("PatchBiz", "CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.DeviceControl");
                }
                return _deviceControl;
            }
        }
        private static System.Type _deviceControl = null;

        private static System.Type CyviViaFirewall
        {
            get
            {
                if (null == _cyviViaFirewall)
                {
                    _cyviViaFirewall = CyviVia.ManagementSuite.Data.Utils.AssemblyCache.Inst.GetType("PatchBiz", "CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.CyviViaFirewall");
                }
                return _cyviViaFirewall;
            }
        }
        private static System.Type _cyviViaFirewall = null;

        private static System.Type Lta8021xBehavior
        {
            get
            {
                if (null == _lta8021xBehavior)
                {
                    _lta8021xBehavior = CyviVia.ManagementSuite.Data.Utils.AssemblyCache.Inst.GetType("PatchBiz", "CyviVia.ManagementSuite.PatchBiz.AgentBehaviors.Lta8021xBehavior");
                }
                return _lta8021xBehavior;
            }
        }
        private static System.Type _lta8021xBehavior = null;

        public static ArrayList EndpointSecurity_GetBehaviors()
        {
            return patchHelper.EndpointSecurity_GetBehaviorsInternal();
        }

        internal virtual ArrayList EndpointSecurity_GetBehaviorsInternal()
        {
            if (null == EndpointSecurity)
                return null;
            try
            {
                // Casts the result of the static GetBehaviors to ArrayList. A null result passes
                // through as null. A result of another type throws inside the try and also becomes
                // null after logging.
                return (ArrayList)EndpointSecurity.InvokeMember("GetBehaviors", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public, null, null, null);
            }
            catch (Exception e)
            {
                RollingLog.Log("Error trying to call GetBehaviors on EndpointSecurity, message: {0}", e.Message);
                return null;
            }
        }

        public static ArrayList HipsState_GetBehaviors()
        {
            return patchHelper.HipsState_GetBehaviorsInternal();
        }

        internal virtual ArrayList HipsState_GetBehaviorsInternal()
        {
            if (null == HipsState)
                return null;
            try
            {
                // Same handling as EndpointSecurity_GetBehaviorsInternal, for HipsState.
                return (ArrayList)HipsState.InvokeMember("GetBehaviors", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public, null, null, null);
            }
            catch (Exception e)
            {
                RollingLog.Log("Error trying to call GetBehaviors on HipsState, message: {0}", e.Message);
                return null;
            }
        }

        public static ArrayList DeviceControl_GetBehaviors()
        {
            return patchHelper.DeviceControl_GetBehaviorsInternal();
        }

        internal virtual ArrayList DeviceControl_GetBehaviorsInternal()
        {
            if (null == DeviceControl)
                return null;
            try
            {
                // Same handling as EndpointSecurity_GetBehaviorsInternal, for DeviceControl.
                return (ArrayList)DeviceControl.InvokeMember("GetBehaviors", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public, null, null, null);
            }
            catch (Exception e)
            {
                RollingLog.Log("Error trying to call GetBehaviors on DeviceControl, message: {0}", e.Message);
                return null;
            }
        }

        public static ArrayList CyviViaFirewall_GetBehaviors()
        {
            return patchHelper.CyviViaFirewall_GetBehaviorsInternal();
        }

        internal virtual ArrayList CyviViaFirewall_GetBehaviorsInternal()
        {
            if (null == CyviViaFirewall)
                return null;
            try
            {
                // Same handling as EndpointSecurity_GetBehaviorsInternal, for CyviViaFirewall.
                return (ArrayList)CyviViaFirewall.InvokeMember("GetBehaviors", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public, null, null, null);
            }
            catch (Exception e)
            {
                RollingLog.Log("Error trying to call GetBehaviors on CyviViaFirewall, message: {0}", e.Message);
                return null;
            }
        }

        public static AgentBehavior Lta8021xBehavior_GetInstance()
        {
            // Unlike the GetBehaviors wrappers, this has no virtual counterpart on patchHelper, so
            // it always calls PatchBiz directly.
            if (null == Lta8021xBehavior)
                return null;
            try
            {
                return (AgentBehavior)Lta8021xBehavior.InvokeMember("GetInstance", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public, null, null, null);
            }
            catch (Exception e)
            {
                RollingLog.Log("Error trying to call GetInstance on Lta8021xBehavior, message: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Determine whether current user has rights to modify a particular agent behavior.
        /// </summary>
        public static bool OldBehavior_UserHasEditRight(BehaviorTypeEnum behaviorType, int? OwnerID, bool ignoreOwner, bool isPublic)
        {
            return patchHelper.OldBehavior_UserHasEditRightInternal(behaviorType, OwnerID, ignoreOwner, isPublic);
        }

        internal virtual bool OldBehavior_UserHasEditRightInternal(BehaviorTypeEnum behaviorType, int? OwnerID, bool ignoreOwner, bool isPublic)
        {
            if (null == GlobalBiz)
                return false;
            try
            {
                // Arguments are passed in PatchBiz's parameter order, and a null OwnerID is boxed
                // as null. A missing PatchBiz or any failure answers false, so edit rights are
                // denied when the check cannot run.
                return (bool)GlobalBiz.InvokeMember("OldBehavior_UserHasEditRight", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public, null, null, new object[] { behaviorType, OwnerID, ignoreOwner, isPublic });
            }
            catch (Exception e)
            {
                RollingLog.Log("Error trying to call OldBehavior_UserHasEditRight in GlobalBiz, message: {0}", e.Message);
                return false;
            }
        }

        public static bool UserHasAdminRight()
        {
            return patchHelper.UserHasAdminRightInternal();
        }

        internal virtual bool UserHasAdminRightInternal()
        {
            if (null == GlobalBiz)
                return false;
            try
            {
                // Calls UserHasAdministratorRights, which takes no user argument. The answer is
                // false when PatchBiz is missing or the call fails.
                return (bool)GlobalBiz.InvokeMember("UserHasAdministratorRights", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public, null, null, null);
            }
            catch (Exception e)
            {
                RollingLog.Log("Error trying to call UserHasAdministratorRights in GlobalBiz, message: {0}", e.Message);
                return false;
            }
        }
	}


}
