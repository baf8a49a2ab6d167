/*
 * Defines the exception raised when a named LDAP object has no database record; its message
 * appends " not found in db" to that name.
 */
using System;
using System.Runtime.InteropServices;


namespace CyviVia.ManagementSuite.Data
{
    [ComVisible(true)]
    public class LdapObjectNotFoundException : ApplicationException
    {
        public LdapObjectNotFoundException(string ldapObjectName)
            : base(String.Format("{0} not found in db", ldapObjectName))
        {
        }
    }
}
