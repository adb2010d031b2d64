using System;
using System.Collections.Generic;
using System.Linq;

using System.Management;
using System.Management.Instrumentation;
using System.IO;

namespace ExpressDetection
{
    class Program
    {
        //
        //  Output codes:
        //
        //  -1      - no SQL Server WMI name space found
        //  -100    - no installed instances
        //  -101    - instances installed, but not the DORRILIXDATA instance
        //  2005    - SQL Server 2005
        //  2008    - SQL Server 2008
        //  12005   - SQL Server 2005 Express
        //  12008   - SQL Server 2008 Express
        //
        
        static void Main(string[] args)
        {
            EnumerateSQLInstances();
        }


        /// <summary>
        /// Enumerate all SQL Server instances
        /// </summary>
        public static void EnumerateSQLInstances()
        {
            string connectString = GetCorrectWmiNameSpace();
            // No SQL Server WMI provider was found, so no instances are enumerated and no output
            // file is written.
            if (string.Equals(connectString, String.Empty))
            {
               Environment.ExitCode = -1;
            }
            else
            {

                //
                //  Get the service type for SQL Server instances
                //
              
                string queryString =
                    "select * from SqlServiceAdvancedProperty where SQLServiceType = 1 and PropertyName = 'instanceID'";
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                                                                connectString, queryString );
                if (searcher.Get().Count == 0)
                {
                    Environment.ExitCode = 0;
                }

                //
                //  WMI Servicename is the Engine Service Name
                //
                string instanceName = string.Empty;
                string serviceName = string.Empty;

                string version = string.Empty;
                string skuName = string.Empty;

                // A relative path, so the file goes to the working directory and replaces any
                // earlier list.
                StreamWriter fout = new StreamWriter("sqlserverinstances.txt");

                int instances = 0;
                int yearCode = 0;
                bool bDorrilixDatabase = false;
                bool bExpressEdition = false;

                //
                //  We look at each instance and determine name and version number
                //
                foreach (var service in searcher.Get())
                {
                    serviceName = service["ServiceName"].ToString();

                    instanceName = GetInstanceNameFromServiceName(serviceName);
                    // Each property needs its own WMI query, filtered by the engine service name.
                    version = GetWmiPropertyValueForEngineService(
                                   serviceName, connectString, "Version");
                    skuName = GetWmiPropertyValueForEngineService(
                                   serviceName, connectString, "SKUNAME");

                     
                    instances++;
                    // Every instance is listed, in the form "NAME  (SKU  VERSION)".
                    fout.WriteLine(instanceName + "  (" + skuName + "  " + version + ")");

                    // The comparison ignores case because both sides are upper-cased. Only this
                    // instance affects the version and edition in the exit code; other instances
                    // are only listed in the file.
                    if (instanceName.ToUpper() == "DORRILIXDATA")
                    {
                        bDorrilixDatabase = true;       // flagged when we believe we have installed the database

                        // SKUNAME is compared upper-cased, so "Express Edition" in any casing
                        // matches.
                        if (skuName.ToUpper() == "EXPRESS EDITION")
                            bExpressEdition = true;

                        // Engine versions start with the major number: "9." maps to 2005 and "10."
                        // maps to 2008.
                        if (version.StartsWith("9."))
                            yearCode = 2005;
                        else if (version.StartsWith("10."))
                            yearCode = 2008;
                    }
                }

                fout.Close();

                // The codes separate an empty machine (-100) from one whose instances are all
                // foreign (-101).
                if (bDorrilixDatabase == false)
                {
                    if (instances == 0)
                        Environment.ExitCode = -100;
                    else
                        Environment.ExitCode = -101;
                }
                else
                {
                    if (bExpressEdition == false)
                    {
                        Environment.ExitCode = yearCode;
                    }
                    else
                    {
                        // The free edition is marked by adding 10000 to the year code, e.g. 2008 +
                        // 10000 = 12008. For a version not matched above, yearCode stays 0, so the
                        // result is 0 or 10000.
                        Environment.ExitCode = yearCode + 10000;
                    }
                }

            }     // if correct name space found

        }

        /// <summary>
        /// Identify which WMI name space is applicable for the sql server top level name space.
        /// Vista or later supports both 2005 and 2008, and thus there are two possible name
        /// spaces.
        /// </summary>
        /// <returns> a valid WMI name space for Sql Server on the current machine.
        ///          If not able to find one, returns empty string. </returns>
        public static string GetCorrectWmiNameSpace()
        {
            //
            //  Look for either SQL Server 2008 or 2005 WMI provider
            //
            //Specify the namespace at which to start
            string path = "root\\Microsoft\\sqlserver";

            List<string> namespaces = new List<string>();

            try
            {

                //Traverse using the __namespace system class
                ManagementClass nsClass = new ManagementClass(new ManagementScope(path),
                    new ManagementPath("__namespace"), null);

                // Only the first-level namespace names are collected. If a ManagementException is
                // thrown, the list stays empty and the method returns an empty path.
                foreach (ManagementObject adminNameSpace in nsClass.GetInstances())
                {
                    //List the first level namespaces (Administrative namespace)
                    //since we already know the sql path, we add that path to the current namespace
                    namespaces.Add(adminNameSpace["Name"].ToString());
                }
            }
            catch (ManagementException err)
            {
                //Process any WMI specific errors here
                System.Console.WriteLine("Exception = " + err.Message);
            }

            if (namespaces.Count > 0)
            {
                // ComputerManagement10 is checked first, so when both namespaces exist the newer
                // provider is used; it also reports the older instances.
                if (namespaces.Contains("ComputerManagement10"))
                {
                    path += @"\ComputerManagement10";
                }
                else if (namespaces.Contains("ComputerManagement"))
                {
                    path += @"\ComputerManagement";
                }
                else
                {
                    path = string.Empty;
                }
            }
            else
            {
                // An empty string is the agreed "not found" value, and the caller tests for it.
                path = string.Empty;
            }
            return path;

        }

        /// <summary>
        /// Determines what instance name is associated with the given service name.
        /// </summary>
        /// <param name="serviceName">name of the service.</param>
        /// <returns> instance name of the sql server</returns>
        public static string GetInstanceNameFromServiceName(string serviceName)
        {
            if (!string.IsNullOrEmpty(serviceName))
            {
                if (string.Equals(serviceName, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
                {
                    return serviceName;
                }
                else
                {
                    // For a named instance the service is "MSSQL$NAME", and the text after '$' is
                    // the instance, e.g. "MSSQL$SQLEXPRESS" gives "SQLEXPRESS". If there is no
                    // '$', IndexOf returns -1 and the whole name comes back unchanged.
                    return serviceName.Substring(serviceName.IndexOf('$') + 1,
                        serviceName.Length - serviceName.IndexOf('$') - 1);
                }
            }
            else
            {
                return string.Empty;
            }

        }

        /// <summary>
        /// Grabs the given WMI property value for the specified engine service.
        /// </summary>
        /// <param name="serviceName">name of the sql server engine service</param>
        /// <param name="wmiNamespace">name space of the sql server</param>
        /// <param name="propertyName">which property value to grab</param>
        /// <returns> string value of the requested instance property</returns>
        public static string GetWmiPropertyValueForEngineService(string serviceName, string wmiNamespace, string propertyName)
        {
            string propertyValue = string.Empty;

            string queryString = string.Format(
               @"select * from SqlServiceAdvancedProperty where SQLServiceType = 1 and PropertyName = '{0}' and ServiceName = '{1}'", EscapeWql(propertyName), EscapeWql(serviceName));

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(wmiNamespace, queryString);

            foreach (var service in searcher.Get())
            {
                // If several rows match, the last one wins. With no match, the empty string is
                // returned.
                propertyValue = service["PropertyStrValue"].ToString();
            }
            return propertyValue;
        }

        private static string EscapeWql(string value)
        {
            if (value == null)
                return value;
            // Backslashes must be doubled before quotes are escaped, or the backslash added for
            // each quote would be doubled again. For example, O'x becomes O\'x.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }


    }
}
