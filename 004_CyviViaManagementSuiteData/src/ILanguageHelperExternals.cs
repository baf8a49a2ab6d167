/*
 * Declares one method that formats a DateTime as a localized date string for a given CultureInfo,
 * so the formatting can be supplied by an implementer.
 */
using System;
using System.ServiceProcess;
using System.Globalization;
using Microsoft.Win32;
using System.Management;
using System.Security.Principal;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Diagnostics;

namespace CyviVia.ManagementSuite.Data {
    /// <summary>
    /// Summary description for ILanguageHelperExternals.
    /// </summary>
    public interface ILanguageHelperExternals {
        string GetLocalizedDateString(DateTime dt, CultureInfo ci);
    }
}
