/*
 * Asks the User Management business assembly, by reflection, whether an agent behavior type may be
 * edited. The answer is false whenever its ResolutionFactory type cannot be found or the call
 * fails.
 */
using System;
using System.Reflection;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Data.Utils;

namespace CyviVia.ManagementSuite.Data
{
    public class PromissionHelper
    {
        private static Type _userPromission;
        private static Type UserPromission
        {
            get
            {
                if (null == _userPromission)
                {
                    // Kept only once found; a null lookup is repeated on every access.
                    _userPromission = AssemblyCache.Inst.GetType("UserManagement.Business", "CyviVia.ManagementSuite.UserManagement.Business.ResolutionFactory");
                }
                return _userPromission;
            }
        }
        /// <summary>
        /// Whether the user has the edit rights of the Behavior.
        /// </summary>
        /// <param name="behaviorType"> behavior type</param>
        internal static bool HasBehaviorSettingsEidtRight(int behaviorType)
        {
            if (UserPromission == null)
            {
                RollingLog.Log("HasBehaviorSettingsEidtRight: ResolutionFactory failed");
                return false;
            }
            try
            {
                // The int behaviorType is the only argument to the static
                // CheckAgentBehaviorEditRight, and its bool result is returned unchanged.
                return (bool)UserPromission.InvokeMember("CheckAgentBehaviorEditRight", BindingFlags.InvokeMethod | BindingFlags.Static | BindingFlags.Public, null, null, new object[] { behaviorType });
            }
            catch (Exception e)
            {
                RollingLog.Log("HasBehaviorSettingsEidtRight: CheckAgentBehaviorEditRight has exception - {0}", e.Message);
                return false;
            }
        }
    }
}
