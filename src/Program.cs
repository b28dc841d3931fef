/*
 * Entry point that starts the web server on its own thread and keeps the process alive until that
 * thread ends; with /debug or -debug it runs in a console window and waits for a quit command.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Threading;
using System.ServiceModel;


using DgnSPService;

namespace DNSSPServer
{
    class Program
    {
        [DllImport("kernel32.dll",
           EntryPoint = "AllocConsole",
           SetLastError = true,
           CharSet = CharSet.Auto,
           CallingConvention = CallingConvention.StdCall)]
        private static extern int AllocConsole();

        [DllImport("kernel32.dll",
            EntryPoint = "FreeConsole", 
            SetLastError = true,
        CharSet = CharSet.Auto, 
        CallingConvention = CallingConvention.StdCall)]
        public static extern int FreeConsole();

        static byte[] sThisIsATest_11k;
        static byte[] sThisIsATest_22k;

        static void Main(string[] args)
        {
            bool bRunAsConsoleApp = false;
            int argc = args.Length;

            for (int i = 0; i < argc; ++i)
            {
                string arg = args[i];

                if (arg == "/debug" || arg == "-debug")
                {
                    bRunAsConsoleApp = true;
                }
            }

            StartThread(bRunAsConsoleApp);
        }

        /// <summary>
        /// Order matters: sync objects are acquired before the web server thread starts. In
        /// finally, the server is stopped and joined before SyncMgr is disposed and the console
        /// freed.
        /// </summary>
        static void StartThread(bool use_console_window)
        {
            SyncMgr syncMgr = null;
            WebServerThread webServerThread = null;
            Thread threadWebServer = null;

            try
            {
                if (use_console_window)
                {
                    AllocConsole();
                }

                syncMgr = new SyncMgr();
                syncMgr.GetSyncObjects();

                webServerThread = new WebServerThread(use_console_window);
                threadWebServer = new Thread(new ThreadStart(webServerThread.Run));
                threadWebServer.Start();

                if (use_console_window)
                {
                    // Waits for a line reading exactly Q or the end of the input; the finally
                    // block then stops the server.
                    Console.WriteLine("Type 'Q<ENTER>' to terminate");
                    while (Console.ReadLine() is string line && line != "Q");
                }
                else
                {
                    // Blocks until the web server thread exits by itself; clearing both references
                    // makes finally skip Stop and the second Join.
                    threadWebServer.Join();
                    threadWebServer = null;
                    webServerThread = null;
                }
            }
            catch (Exception e) { 
                // Outside console mode the exception is rethrown, so the process ends as failed.
                if (use_console_window)
                {
                    Console.WriteLine("Error: Exception starting Web Server {0}",e.ToString());
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                if (webServerThread != null)
                {
                    webServerThread.Stop();
                }

                if (threadWebServer != null)
                {
                    threadWebServer.Join();
                }

                if (syncMgr != null)
                {
                    syncMgr.Dispose();
                }

                if (use_console_window) {
                    FreeConsole();
                }

            }
        }
    }
}
