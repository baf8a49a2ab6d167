/*
 * Looks up a managed computer's name, IP and MAC addresses in the database, resolves names to IPv4
 * through DNS, and reads the core server's address and names. FindValidAddresses ties these
 * together: it reads the device name and stored IP through GetDeviceNameAndIPFromDB, resolves that
 * name with ResolveNameToIP, then pings candidates in a fixed order until one answers. Every
 * method is static, and each opens and disposes its own database handle from CyviViaDatabase.Get,
 * so calls share no state. Most failures are logged or swallowed and reported only through a false
 * return.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using CyviVia.ManagementSuite.Database;
using CyviVia.Provisioning.Data;
using System.Data;
using System.Collections.Generic;

namespace CyviVia.Provisioning.Business
{
    public class NetworkUtils
    {
        public NetworkUtils()
        {
        }

        /// <summary>
        /// Resolves the name to ip, caller owns responsibility for validity of DHCPHost handle
        /// </summary>
        /// <param name="DHCPHost"></param>
        /// <param name="DHCPAddresses"></param>
        /// <returns></returns>
        public static bool ResolveNameToIP(string DHCPHost, out IPAddress[] DHCPAddresses)
        {
            // bOK and IPAddresType are set together on the first IPv4 address found, so a true
            // return always comes with a non-null array.
            bool bOK = false;
            ArrayList iplist = new ArrayList();
            Type IPAddresType = null;
            try
            {
                // Any exception from the lookup, including an unresolvable name, is caught below,
                // logged and turned into a false return with a null array.
                IPHostEntry host = Dns.GetHostEntry(DHCPHost);
                if ((host.AddressList.Length > 0))
                {
                    foreach (IPAddress RegistryTest in host.AddressList)
                    {
                        if (RegistryTest.ToString().Length > 0)
                        {
                            // Only IPv4 (InterNetwork) entries are taken; IPv6 entries in the host
                            // list are skipped.
                            if (RegistryTest.AddressFamily == AddressFamily.InterNetwork)
                            {
                                iplist.Add(RegistryTest);
                                IPAddresType = RegistryTest.GetType();
                                bOK = true;
                                // Stopping at the first match means the returned array holds at
                                // most one address, even when DNS lists several IPv4 addresses.
                                break; //should only have one
                            }
                        }
                    }
                }
            }
            catch (SocketException se)
            {
                // Each catch block logs to a new rolling log under the NetworkUtils name, then
                // falls through to build the result.
                PRollingLog rollingLog = new PRollingLog("NetworkUtils");
                rollingLog.Log(PRollingLog.logLevel.ERROR, "Business.DHCPServerInterface.ResolveNameToIP: Exception: " + se.Message);
            }
            catch (System.ArgumentNullException ae)
            {
                PRollingLog rollingLog = new PRollingLog("NetworkUtils");
                rollingLog.Log(PRollingLog.logLevel.ERROR, "Business.DHCPServerInterface.ResolveNameToIP: Exception: " + ae.Message);
            }
            catch (System.Security.SecurityException sece)
            {
                PRollingLog rollingLog = new PRollingLog("NetworkUtils");
                rollingLog.Log(PRollingLog.logLevel.ERROR, "Business.DHCPServerInterface.ResolveNameToIP: Exception: " + sece.Message);
            }
            catch (Exception de)
            {
                PRollingLog rollingLog = new PRollingLog("NetworkUtils");
                rollingLog.Log(PRollingLog.logLevel.ERROR, "Business.DHCPServerInterface.ResolveNameToIP: Exception: " + de.Message);
            }

            if (IPAddresType != null)
            {
                // ArrayList.ToArray(Type) builds a typed IPAddress[] from the list, which is why
                // the element type was captured when the address was added.
                DHCPAddresses = (IPAddress[])iplist.ToArray(IPAddresType);
            }
            else
            {
                // With no IPv4 address found, or after an exception, the out array is null, so
                // callers must check the return value before using it.
                DHCPAddresses = null;
            }
            return bOK;
        }

        /// <summary>
        /// Reads DEVICENAME from the Computer row and ADDRESS from the TCP row of one computer,
        /// trimming both, and returns true only when both fields were non-null.
        /// </summary>
        public static bool GetDeviceNameAndIPFromDB(int computerIDN, out string devName, out string devIP)
        {
            bool result = false;
            // The out strings start empty, so they stay defined after an exception; a failure
            // after the name was read keeps the name but returns false.
            devName = string.Empty;
            devIP = string.Empty;

            try
            {
                using (CyviViaDatabase db = CyviViaDatabase.Get())
                {
                    DataRow computerRow = db.ExecuteRow("Computer", computerIDN, "Computer_Idn");
                    string devNameTemp = OleDbHelper.StringNullHelper(computerRow["DEVICENAME"]);
                    if (devNameTemp != null)
                    {
                        devName = devNameTemp.Trim();
                    }

                    DataRow tcpRow = db.ExecuteRow("TCP", computerIDN, "Computer_Idn");
                    string devIPTemp = OleDbHelper.StringNullHelper(tcpRow["ADDRESS"]);
                    if (devIPTemp != null)
                    {
                        //IP address' stored in TCP table are not padded with zeros.
                        //Have to unpad them so they match with the result from DNS
                        devIP = IpAddressString.Unpad(devIPTemp).Trim();
                    }

                    if (devIPTemp != null && devNameTemp != null)
                    {
                        result = true;
                    }
                }
            }
            catch (Exception)
            {
                //just eat it for now
            }

            return result;
        }

        /// <summary>
        /// Gathers trimmed MAC strings for a computer from BoundAdapter.PhysAddress, then from
        /// NetworkSoftware.NicAddress, and returns true when at least one was found.
        /// </summary>
        public static bool GetDeviceMacAddressesFromDB(int computerIDN, out List<string> macAddresses)
        {
            bool result = false;
            macAddresses = new List<string>();

            // The handle is acquired outside the try, so an exception from CyviViaDatabase.Get
            // reaches the caller, while query failures are swallowed and give false with whatever
            // addresses were already collected.
            using (CyviViaDatabase db = CyviViaDatabase.Get())
            {
                try
                {
                    string strSQL = "select PhysAddress from BoundAdapter where Computer_Idn = ?";
                    ArrayList parmList = new ArrayList();
                    // The same one-item parameter list, holding computerIDN for the ? placeholder,
                    // is reused for both queries.
                    parmList.Add(computerIDN);

                    DataTable dt = db.ExecuteDataTableParameters(strSQL, parmList);
                    foreach (DataRow row in dt.Rows)
                    {
                        string objMacAddress = OleDbHelper.StringNullHelper(row["PhysAddress"]);
                        if (objMacAddress != null)
                        {
                            macAddresses.Add(objMacAddress.Trim());
                        }
                    }

                    strSQL = "select NicAddress from NetworkSoftware where Computer_Idn = ?";
                    dt = db.ExecuteDataTableParameters(strSQL, parmList);
                    foreach (DataRow row in dt.Rows)
                    {
                        string objMacAddress = OleDbHelper.StringNullHelper(row["NicAddress"]);
                        // Duplicates are filtered only here, against the trimmed strings collected
                        // so far; the first query adds every non-null row.
                        if (objMacAddress != null && !macAddresses.Contains(objMacAddress.Trim()))
                        {
                            macAddresses.Add(objMacAddress.Trim());
                        }
                    }

                    if (macAddresses.Count > 0)
                    {
                        result = true;
                    }
                }
                catch (Exception)
                {
                    //just eat it for now
                }
            }
            return result;
        }

        /// <summary>
        /// GetCoreIPAddress, GetCoreFQDN and GetCoreShortName each open a short-lived handle, read
        /// one property, and dispose the handle as the return leaves the using block.
        /// </summary>
        public static string GetCoreIPAddress()
        {
            using (CyviViaDatabase db = CyviViaDatabase.Get())
            {
                return db.CoreIpAddress;
            }
        }

        public static string GetCoreFQDN()
        {
            using (CyviViaDatabase db = CyviViaDatabase.Get())
            {
                return db.CoreFQDN;
            }
        }

        public static string GetCoreShortName()
        {
            using (CyviViaDatabase db = CyviViaDatabase.Get())
            {
                return db.CoreShortName;
            }
        }
		
        //Given a computer IDN, try and find one of its IP addresses.
        //Please note that the ipAddress parameter is an OUT only
        public static bool FindValidAddresses(int computerIDN, ref string computerName, out IPAddress ipAddress, PRollingLog log)
        {                    
            ipAddress = new IPAddress(0);

            string devName;
            string devIP;
            // The return value is ignored: an empty devName stops the method here, while an empty
            // devIP only means no DNS address can match it.
            GetDeviceNameAndIPFromDB(computerIDN, out devName, out devIP);
            if (string.IsNullOrEmpty(devName))
            {
                log.Log(PRollingLog.logLevel.ERROR, "FindValidAddresses() found no device name in the database for computer [{0}].", computerIDN);
                return false;
            }
            // A mismatch is only logged; from here on the database name is used for resolution.
            if (computerName != devName)
            {
                log.Log(PRollingLog.logLevel.WARNING, "FindValidAddresses() is confused.  " +
                    "The name from the database [{0}] does not match the name provided [{1}].  " +
                    "The database name will be used.", devName, computerName);
            }

            IPAddress[] addresses;            
            if (!NetworkUtils.ResolveNameToIP(devName, out addresses))
            {
                log.Log(PRollingLog.logLevel.ERROR, "FindValidAddresses() was unable to resolve the network name [{0}].", devName);
                return false;
            }
            // computerName is overwritten only after the database name resolves, so on either
            // earlier false return the caller's value is unchanged.
            computerName = devName;
            bool gotIP = false;
            bool pingOK = false;
            for (int i = 0; i < addresses.Length; i++)
            {
                if (addresses[i].ToString() == devIP)
                {
                    //this is to check that the confirmed IP address itself is also valid
                    gotIP = true;
                    // A Ping result of 0 is treated as a reply; any other value counts as no
                    // answer.
                    if (CPPRaxferWrapper.Ping(addresses[i].ToString(), computerName) == 0)
                    {
                        ipAddress = addresses[i];
                        pingOK = true;
                        break;
                    }
                }
            }
            if (!gotIP)
            {
                log.Log(PRollingLog.logLevel.ERROR, "FindValidAddresses(): The database IP address for computer [{0}] is [{1}]" +
                    " but that name does not match the address list returned by DNS.  Now trying the addresses found by using DNS name resolution.", 
                    computerName, devIP);
            }
            if (!pingOK)
            {
                // Pass 2 pings each DNS address without a name, so the address that matched the
                // database is tried again here if its first ping failed.
                foreach (IPAddress addr in addresses)
                {
                    if (CPPRaxferWrapper.Ping(addr.ToString(),"") == 0)
                    {
                        ipAddress = addr;
                        pingOK = true;
                        gotIP = true;
                        break;
                    }
                }
            }
            // Pass 3 pings the database IP directly and parses it into ipAddress only when that
            // ping answers.
            if (!pingOK)
            {
                log.Log(PRollingLog.logLevel.WARNING, "FindValidAddresses(): No response from the DNS addresses, " +
                    "and DNS disagrees with the database.  Now trying the database address.");
                if (CPPRaxferWrapper.Ping(devIP,"") == 0)
                {
                    ipAddress = IPAddress.Parse(devIP);
                    pingOK = true;
                }
                //try anyway, forget about it if not
            }
                            
            // True means ipAddress holds the address that answered; gotIP only steers the log
            // message and is not returned.
            return pingOK;
        }
    }
}
