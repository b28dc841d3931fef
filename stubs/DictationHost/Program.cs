/*
 * Stand-in for the dictation program, which these machines lack. The dictation program signals a
 * named event while it accepts DNSSPServer; under Mono a named event is seen only inside the
 * process that made it, so this stand-in creates that event, signaled, and then runs DNSSPServer.exe
 * (beside it) in the same process, in an application domain of its own that reads
 * DNSSPServer.exe.config, with the arguments it was given. Mono's own configuration sends calls to
 * kernel32.dll to the runtime itself, so on Unix it first loads the Windows API stand-in
 * (stubs/WinApi) into the process's global scope, where those calls find it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace DictationHost
{
    static class Program
    {
        const string ConnectEventName = "Dragon NaturallySpeaking 1.0 -> SP Server Connect";
        const int RTLD_NOW = 2;
        const int RTLD_GLOBAL = 0x100;

        [DllImport("libdl.so.2")]
        static extern IntPtr dlopen(string file, int mode);

        static int Main(string[] args)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string server = Path.Combine(folder, "DNSSPServer.exe");
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                dlopen(Path.Combine(folder, "libkernel32.dll.so"), RTLD_NOW | RTLD_GLOBAL);

            using (EventWaitHandle connectEvent = new EventWaitHandle(true, EventResetMode.ManualReset, ConnectEventName))
            {
                AppDomainSetup setup = new AppDomainSetup();
                setup.ApplicationBase = folder;
                setup.ConfigurationFile = server + ".config";
                AppDomain domain = AppDomain.CreateDomain("DNSSPServer", null, setup);
                return domain.ExecuteAssembly(server, args);
            }
        }
    }
}
