/*
 * Measures incoming audio throughput and detects silent gaps in the audio stream while the
 * microphone is on. The audio client starts and stops a NetStats session and reports each packet's
 * size through BytesReceived. Two System.Timers timers work on top of that: one logs the
 * per-window and whole-session rates, and the other fires whenever no packet has arrived within
 * the maximum gap. The counters live in a NetStatData object that each new session creates fresh.
 * Every message goes to the TraceSource and is also queued to the SDK thread, and a configured run
 * of gap timeouts queues an AudioDataGap operation.
 */
using System;
using System.Diagnostics;
using DgnSPService;
using System.Timers; // DO NOT add reference to System.Timer - using System.Threading.Timer is incorrect

namespace DNSSPServer
{
    class NetStats : IDisposable
    {
        /// <summary>
        /// Timer callbacks run on thread-pool threads while BytesReceived runs on the caller's
        /// thread, and both read and write the same NetStatData fields, under a lock on that object.
        /// </summary>
        private TraceSource tracer;
        private DgnSPService.AppSettings appSettings;
        private DNSSDKThread sdk;
        private Timer timerStatWindow;
        private Timer timerGapWindow;
        private NetStatData data;
        private Stopwatch watchPacketGap;
        /// <summary>
        /// Read once from settings in the constructor; when false, StartMonitoring does nothing, so
        /// every other public method also returns early.
        /// </summary>
        private bool isMonitoringEnabled;
        /// <summary>
        /// Session flag: it makes a repeated StartMonitoring a no-op, and it makes StopMonitoring
        /// log its summary only once per session.
        /// </summary>
        private bool isMonitoring;
        /// <summary>
        /// The DEFAULT_ values only seed these fields; the constructor always replaces all three
        /// from AppSettings.
        /// </summary>
        private const int DEFAULT_STAT_WINDOW = 60000;
        private int timerStatWindow_ms = DEFAULT_STAT_WINDOW;
        private const int DEFAULT_MAX_PACKET_GAP = 5000;
        private int maxPacketGap_ms = DEFAULT_MAX_PACKET_GAP;
        private const int DEFAULT_NUM_AT_GAP_GAPS = 3;
        private int numAtGapGaps = DEFAULT_NUM_AT_GAP_GAPS;
        private bool disposed = false;

        public NetStats(TraceSource tracer, DgnSPService.AppSettings appSettings, DNSSDKThread sdk)
        {
            this.tracer = tracer;
            this.appSettings = appSettings;
            this.sdk = sdk;
            isMonitoringEnabled = appSettings.IsNetMonitoringEnabled;
            timerStatWindow_ms = appSettings.NetMonitorStatisticsWindow_ms;
            maxPacketGap_ms = appSettings.NetMonitorMaxPacketGap_ms;
            numAtGapGaps = appSettings.NetMonitorAtGapGaps;

            timerStatWindow = new System.Timers.Timer();
            timerStatWindow.Elapsed += new ElapsedEventHandler(OnStatWindowTimerElapsed);
            timerStatWindow.AutoReset = true;
            timerStatWindow.Interval = timerStatWindow_ms;
            // Both timers are created stopped; only StartMonitoring enables them.
            timerStatWindow.Enabled = false;

            timerGapWindow = new System.Timers.Timer();
            timerGapWindow.Elapsed += new ElapsedEventHandler(OnGapWindowTimerElapsed);
            timerGapWindow.AutoReset = true;
            // The gap timer's period equals the maximum allowed gap, and AutoReset makes it keep
            // firing every period for as long as no packet arrives.
            timerGapWindow.Interval = maxPacketGap_ms;
            timerGapWindow.Enabled = false;
        }

        public void StartMonitoring()
        {
            if (!isMonitoringEnabled || isMonitoring || disposed)
                return;

            isMonitoring = true;

            // A new NetStatData per session restarts the totals, the window count and the gap
            // count, and starts the session clock.
            data = new NetStatData(timerStatWindow_ms);
            // Times the gap since the last packet, or since monitoring began if no packet has
            // arrived yet.
            watchPacketGap = Stopwatch.StartNew();

            timerStatWindow.Enabled = true;
            timerGapWindow.Enabled = true;
        }

        public void StopMonitoring()
        {
            if (!isMonitoring || disposed)
                return;
            isMonitoring = false;

            timerStatWindow.Enabled = false;
            timerGapWindow.Enabled = false;

            // Integer seconds; for example, 125400 ms elapsed is logged as Session=125s.
            Log("NetStats: Info: [Session={0}s, Total={1}Bps]",
                data.Elapsed_ms/1000, data.TotalBytesPerSecond);
        }

        public void BytesReceived(int bytes)
        {
            if (!isMonitoring || disposed)
                return;

            lock (data)
            {
                // Both counters grow here; the stat timer clears only windowBytes after each report.
                data.totalBytes += (ulong)bytes;
                data.windowBytes += (ulong)bytes;

                // Any packet ends a run of silence, so AudioDataGap can be queued again only after
                // another numAtGapGaps timeouts in a row.
                data.numPacketGaps = 0;
            }
            // Setting Interval on an enabled System.Timers.Timer restarts its countdown, so each
            // packet pushes the next gap timeout a full maxPacketGap_ms away.
            timerGapWindow.Interval = maxPacketGap_ms;
            watchPacketGap.Stop();

            // Example: with a 5000 ms maximum and 7300 ms since the last packet, this logs gap=7s
            // > max=5s.
            long timeSinceLastPacket_ms = watchPacketGap.ElapsedMilliseconds;
            if (timeSinceLastPacket_ms > maxPacketGap_ms)
            {
                Log("Warning: NetStats: Audio data gap={0}s > max={1}s", 
                    timeSinceLastPacket_ms/1000, maxPacketGap_ms/1000);

            }
            // Restarting from zero makes the next packet measure only its own gap.
            watchPacketGap.Reset();
            watchPacketGap.Start();
        }

        private void OnStatWindowTimerElapsed(object source, ElapsedEventArgs e)
        {
            string report;
            lock (data)
            {
                report = string.Format("Info: NetStats: [Interval={0}s, {1}Bps, Total={2}Bps]", 
                    data.window_ms/1000, 
                    data.WindowBytesPerSecond, 
                    data.TotalBytesPerSecond);
                // Cleared after the report, so each window counts only its own bytes.
                data.windowBytes = 0;
            }
            Log(report);
        }

        private void OnGapWindowTimerElapsed(object source, ElapsedEventArgs e)
        {
            // The pre-increment counts consecutive timeouts; with 5000 ms it logs 5s, 10s, 15s and
            // so on.
            int numPacketGaps;
            lock (data)
            {
                numPacketGaps = ++data.numPacketGaps;
            }
            Log("Warning: NetStats: No audio data for {0}s", (maxPacketGap_ms/1000)*numPacketGaps);
            // Equality rather than >= queues the pause only once per silent run, even though the
            // counter keeps rising until a packet resets it.
            if (numPacketGaps == numAtGapGaps)
            {
                // queue operation to pause microphone (SRReleaseMic)
                // see defect# 292243
                sdk.QueueOpProxy(new OpProxyData()
                {
                    Operation = OpProxyData.ProxyOperation.AudioDataGap,
                    Who = "OnGapWindowTimerElapsed",
                });
            }
        }

        private void Log(string sFormat, params object[] args)
        {
            Log(string.Format(sFormat, args));
        }
        private void Log(string s)
        {
            // The message text travels in the Who field of a LogMessage operation for the SDK
            // thread.
            tracer.TraceEvent(TraceEventType.Information, 1, s);

            // send the message to the DNS Journal so user can see it
            sdk.QueueOpProxy(new OpProxyData()
            {
                Operation = OpProxyData.ProxyOperation.LogMessage,
                Who = s,
            });
        }


        #region Implement Dispose()

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool user_invoked) below.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // NOTE: Leave out the finalizer altogether if this class doesn't
        // own unmanaged resources itself, but leave the other methods
        // exactly as they are. 
        protected virtual void Dispose(bool user_invoked)
        {
            // The timers are closed only on an explicit Dispose; from the finalizer nothing is
            // released here.
            if (!disposed)
            {
                // If user_invoked is true, it was called by the user and you
                // can release everything.
                if (user_invoked)
                {
                    timerStatWindow.Close();
                    timerGapWindow.Close();
                }

            }
            // Set in both paths, so after disposal StartMonitoring, BytesReceived and
            // StopMonitoring all return at once.
            disposed = true;
        }

        // Use C# destructor syntax for finalization code.
        // This finalizer will run only if the Dispose method
        // does not get called.
        // It gives your base class the opportunity to finalize.
        // Do not provide destructors in types derived from this class.
        ~NetStats()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }
        #endregion
    }

    /// <summary>
    /// Counter holder for one monitoring session; its clock starts when it is constructed.
    /// </summary>
    class NetStatData
    {
        public UInt64 totalBytes = 0;
        public UInt64 windowBytes = 0;
        public Int32 numPacketGaps = 0;
        public Stopwatch watchTotalTime;
        public UInt64 window_ms = 0;

        public NetStatData(int statWindow_ms)
        {
            window_ms = (UInt64)statWindow_ms;
            watchTotalTime = Stopwatch.StartNew();
        }

        /// <summary>
        /// Time since this session's data was created, not since the last packet.
        /// </summary>
        public UInt64 Elapsed_ms { get { return (UInt64)watchTotalTime.ElapsedMilliseconds; } }
        public UInt64 TotalBytesPerSecond
        {
            get
            {
                // Rounds to the nearest second: 1499 ms gives 1 s and 1500 ms gives 2 s. Under 500
                // ms the result is 0 seconds, and the property returns 0 instead of dividing.
                UInt64 seconds = (Elapsed_ms + 500) / 1000;
                return seconds == 0 ? 0 : totalBytes / seconds;
            }
        }
        /// <summary>
        /// Divides by the configured window, not the measured time; for example, 960000 bytes in a
        /// 60000 ms window gives 960000 / 60 = 16000 Bps.
        /// </summary>
        public UInt64 WindowBytesPerSecond { get { return windowBytes / (window_ms / 1000); } }

    }
}
