/*
 * Stand-in for the dictation engine's DragonService automation object, which these machines lack;
 * the build compiles it into DNSSPServer. Its misc-services object launches a program with its
 * arguments and, when asked to wait, returns the program's exit code. There is no elevation.
 */
using System.Diagnostics;

namespace DNSSPServer
{
    public class DragonService : IDragonService
    {
        public string GetEnvironmentInfo()
        {
            return string.Empty;
        }

        public object GetProductServices()
        {
            return null;
        }

        public object GetSchedulingServices()
        {
            return null;
        }

        public IDgnMiscServices GetMiscServices()
        {
            return new DgnMiscServices();
        }
    }

    public class DgnMiscServices : IDgnMiscServices
    {
        public uint LaunchProcess(string ApplicationName, string CommandLine, string CurrentDirectory, bool WaitForCompletion)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(ApplicationName, CommandLine);
            startInfo.WorkingDirectory = CurrentDirectory;
            startInfo.UseShellExecute = false;
            using (Process process = Process.Start(startInfo))
            {
                if (!WaitForCompletion)
                    return 0;
                process.WaitForExit();
                return (uint)process.ExitCode;
            }
        }
    }
}
