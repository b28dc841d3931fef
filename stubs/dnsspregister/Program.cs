/*
 * Stand-in for dnsspregister.exe, the helper that reserves DNSSPServer's HTTP address for an
 * account (/r "domain\user") and opens its port in the firewall (/a) on Windows. Here there is no
 * URL reservation or firewall to change: it reads the arguments as DNSSPServer passes them, says
 * what it was asked to do, and exits with the code DNSSPServer's Register.RegError names.
 */
using System;

namespace DNSSPRegister
{
    static class Program
    {
        const int RegError_NoError = 0;
        const int RegError_AccountSid = 5;
        const int RegError_MissingPortSpec = 6;

        static int Main(string[] args)
        {
            string account = null;
            bool openPort = false;
            int port = 0;

            for (int i = 0; i < args.Length; ++i)
            {
                if (args[i] == "/r")
                    account = i + 1 < args.Length ? args[++i] : string.Empty;
                else if (args[i] == "/a")
                    openPort = true;
                else if (args[i] == "/p" && i + 1 < args.Length)
                    int.TryParse(args[++i], out port);
            }

            if (port <= 0 || port > 65535)
                return RegError_MissingPortSpec;
            if (account != null && account.Trim().Length == 0)
                return RegError_AccountSid;

            if (account != null)
                Console.WriteLine("dnsspregister: reserved http://+:{0}/ for {1}", port, account);
            if (openPort)
                Console.WriteLine("dnsspregister: opened port {0}", port);
            return RegError_NoError;
        }
    }
}
