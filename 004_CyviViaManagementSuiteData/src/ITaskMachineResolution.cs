/*
 * Exposes to COM the steps that turn a task's LDAP users, machines and groups into computers. Each
 * Resolve method returns pairs whose two fields match InsertResolvedMachine's first two
 * parameters. The remaining methods clean up orphaned LDAP task machines and maintain canonical
 * names.
 */
using System;
using System.Runtime.InteropServices;

namespace CyviVia.ManagementSuite.Data
{
    [ComVisible(true)]
    [Guid("C22B8430-99A8-4bf0-8A50-C62F2469C508")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ITaskMachineResolution
    {
        ResolvedTaskMachine[] ResolveLDAPUsers(int taskId);
        ResolvedTaskMachine[] ResolveLDAPMachines(int taskId, bool useCanonicalNames);
        ResolvedTaskMachine[] ResolveLDAPGroups(int taskId);

        bool InsertResolvedMachine(int apmPolicyUsersIdn, int computerIdn, int taskId);
        bool CleanupOrphanedLDAPTaskMachines(int taskId, bool useCanonicalNames);
        bool InsertStatusOnlyTaskMachine(int computerIdn, int taskId);

        bool ResolveCanonicalNamesForMachines(int taskid);
        bool ResolveCanonicalNamesForAllComputers();
        bool UpgradeCanonicalNamesToUpperCase();

    }
}
