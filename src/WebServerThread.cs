/*
 * Runs the web server on a thread of its own until it is told to stop or finds the dictation
 * engine gone. The constructor loads the application settings and sets up tracing. Run builds the
 * audio client, service and web server, then waits on a stop event in fixed-length polls. Stop
 * sets that event from another thread, and Run's finally block stops the server and shuts down the
 * service however the loop ends.
 */
using System;
using System.Threading;
using DgnSPService;
using System.Diagnostics;

namespace DNSSPServer
{
    public class WebServerThread
    {
        /// <summary>
        /// Manual reset: once Stop sets it, every later WaitOne returns true at once.
        /// </summary>
        private ManualResetEvent eventStopThread = new ManualResetEvent(false);
        private bool usingConsoleWindow;
        private TraceSource tracer;
        private DgnSPService.AppSettings appSettings;

        public WebServerThread(bool use_console_window)
        {
            usingConsoleWindow = use_console_window;

            appSettings = new AppConfigInitializer();
            ((AppConfigInitializer)appSettings).initialize();

            // The log file is always a target; console mode adds the console as well.
            TracingMgr.TraceWhere trace_where = TracingMgr.TraceWhere.Logfile;
            if (use_console_window)
                trace_where = trace_where | TracingMgr.TraceWhere.Console;
            tracer = DNSSPServer.TracingMgr.Initialize(trace_where);
        }

        public void Run()
        {
            tracer.TraceEvent(TraceEventType.Critical, 1, "DNSSPServer: Local time is {0}", DateTime.Now.ToLongTimeString());
            tracer.TraceEvent(TraceEventType.Verbose, 1, "DNSSPServer: Started Web Server Thread");

            Register.ConfigureAccess(appSettings, tracer, Register.RegType.All);

            // Start the Web Server
            SPService spService = null;
            SPWebServer webServer = null;
            try
            {
                DNSAudioClient dsaudio_client = new DNSAudioClient(tracer, appSettings);
                spService = new SPService(dsaudio_client, tracer, appSettings);
                webServer = new SPWebServer(spService, tracer, appSettings);
                webServer.start();

                bool reqShutdown = false;
                while (!reqShutdown)
                {
                    // Returns true when Stop has set the event and false after the timeout, so the
                    // loop wakes every DNSAlivePollFreq_ms (2000 ms) to check the engine.
                    reqShutdown = eventStopThread.WaitOne(DNSSPServer.SyncMgr.DNSAlivePollFreq_ms);
                    // In console mode the liveness poll is skipped, so only Stop ends the loop.
                    if (!reqShutdown && !usingConsoleWindow)
                    {
                        // poll DNS to see if it is shut down - if so, shutdown
                        if (!DNSSPServer.SyncMgr.IsDNSAlive(tracer))
                        {
                            tracer.TraceEvent(TraceEventType.Information, 1, "DNSSPServer: Detected DNS not running. Shutting down.");
                            reqShutdown = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures while building the client, service or server land here and then fall
                // through to the cleanup below.
                tracer.TraceEvent(TraceEventType.Critical, 1, "DNSSPServer: Problem running Web Server: {0}", ex.Message);
            }
            finally
            {
                // webServer is still null if a constructor threw before it was assigned.
                if (webServer != null)
                    webServer.stop();
                SPService.Shutdown();
            }
            tracer.TraceEvent(TraceEventType.Verbose, 1, "DNSSPServer: Web Server Thread Exiting.");
        }

        public void Stop()
        {
            tracer.TraceEvent(TraceEventType.Verbose, 1, "DNSSPServer: Stopping Web Server Thread...");
            eventStopThread.Set();
        }
    }
}
