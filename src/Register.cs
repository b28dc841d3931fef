/*
 * Runs a helper program elevated to reserve the server's HTTP address for the current account,
 * open its port in the firewall, or both. ConfigureAccess builds the command line from the RegType
 * flags and the configured port, then starts the helper from the assembly's own folder through the
 * speech service's misc-services object. It logs the returned code as a RegError, and any
 * exception is logged as a warning rather than thrown.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using DgnSPService;

namespace DNSSPServer
{
    class Register
    {
        const string sRegExe = "dnsspregister.exe";
        const int registerWait_ms = 2000;

        /// <summary>
        /// A bit-flag set: All is HttpListener | Firewall, and each set bit is tested with AND and
        /// adds its own argument.
        /// </summary>
        public enum RegType
        {
            HttpListener = 0x1,
            Firewall = 0x2,
            All = 0x3
        }

        #region RegError_e enum

        //  Registration enum (note that not all constants are used - those that are used correlate with the DNSSPRegister program):
        public enum RegError
        {
            RegError_NoError = 0,   
            RegError_SetUrlAcl = 1, 
            RegError_DeleteUrlAcl = 2,
            RegError_TestUrlAcl = 3,  
            RegError_ConvertSidToString = 4,
            RegError_AccountSid = 5,          
            RegError_MissingPortSpec = 6,    
            RegError_FirewallOpenPort = 7,   
            RegError_FirewallRemovePort = 8
        }

        #endregion

        #region configureAccess (static)

        public static bool ConfigureAccess(AppSettings settings, TraceSource tracer, RegType reg_type)
        {
            bool success = false;
            string account = Environment.UserDomainName + @"\" + Environment.UserName;
            string servicePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string port = settings.Port.ToString();

            try
            {
                DragonService dragonService = new DragonService();
                IDragonService dragonServiceInterface = (IDragonService)dragonService;
                IDgnMiscServices miscServices = dragonServiceInterface.GetMiscServices();

                // Launch registration program and wait for it to complete.
                Collection<string> args = new Collection<string>();
                if ((reg_type & RegType.HttpListener) != 0)
                {
                    args.Add(@"/r """ + account + @"""");
                }
                if ((reg_type & RegType.Firewall) != 0)
                {
                    args.Add(@"/a");
                }
                args.Add("/p " + port);

                // Build args string
                string sArgs = string.Empty;
                foreach (string s in args)
                {
                    sArgs += s + " ";
                }

                // The helper must sit beside the running assembly, and that folder is also passed
                // as the working directory.
                string exe = servicePath + "\\" + sRegExe;
                // Launch elevated
                tracer.TraceEvent(TraceEventType.Information, 1, @"DNSSPServer: Performing elevated registration: ""{0} {1}""", exe, sArgs);
                // The helper's result is cast to RegError; only RegError_NoError counts as success.
                RegError ret = (RegError)miscServices.LaunchProcess(exe, sArgs, servicePath, true);
                tracer.TraceEvent(TraceEventType.Information, 1, @"DNSSPServer: Elevated registration returned: {0}", ret);
                success = ret == RegError.RegError_NoError;
            }
            catch (Exception ex)
            {
                // Failures are only traced here, never rethrown to the caller.
                tracer.TraceEvent(TraceEventType.Warning, 1, "DNSSPServer: Failed to perform elevated registration: {0}", ex.Message);
            }
            return success;
        }

        #endregion
    }
}
