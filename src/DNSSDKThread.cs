/*
 * Runs a worker loop that owns the dictation engine's COM objects and feeds them microphone
 * commands and audio. Other threads call QueueOpProxy, which appends an OpProxyData item to a
 * locked FIFO and signals an event. Run wakes on that event, on Stop or every 2 seconds. It
 * services the queue only while connected, and uses the 2-second heartbeat to connect or
 * disconnect according to SyncMgr.IsDNSAlive. After every wake it drains the thread's Windows
 * message queue. Audio moves through enable, push, end-of-data close and disable steps, tracked by
 * two flags, and speaker and microphone changes go out through two events.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;

using Interop.DNSSDK;
using DgnSPService;

namespace DNSSPServer
{
    public partial class DNSSDKThread
    {
        const int bitsPerSample = 16; // DNS requires bitsPerSample==16

        /// <summary>
        /// Set once when Run begins and never reset, so WaitForStarted callers block until the loop
        /// is live.
        /// </summary>
        ManualResetEvent eventStarted = new ManualResetEvent(false);
        /// <summary>
        /// Index 0 in Run's wait array; WaitAny reports the lowest signalled index, so a stop wins
        /// over pending queue work.
        /// </summary>
        ManualResetEvent eventStop = new ManualResetEvent(false);
        /// <summary>
        /// Auto-reset: one signal wakes Run once, and serviceOpProxyQueue then drains every item
        /// queued so far, so several enqueues between wakes are handled in a single pass.
        /// </summary>
        AutoResetEvent eventOpProxyAvailable = new AutoResetEvent(false);
        object lockDNSConnections = new Object();
        DgnEngineControl DgnEngineControl; // protected by lockDNSConnections
        DgnMicBtn DgnMic; // protected by lockDNSConnections
        bool isConnectedToDNS; // protected by lockDNSConnections
        int samplesPerSecond = 22050; // DNS requires 11025 or 22050
        /// <summary>
        /// True between a successful AudioSourceEnable and the matching AudioSourceDisable or a
        /// disconnect; gates pushes, gaps and close.
        /// </summary>
        bool isAudioSourceEnabled;
        /// <summary>
        /// Set when closeAudioSource pushes end-of-data; while true, audio and gap items are
        /// dropped until disableAudioSource or a disconnect clears it.
        /// </summary>
        bool isWaitingForEndOfData;
        /// <summary>
        /// Makes updateDNSRegistry run its work at most once per instance.
        /// </summary>
        bool updatedDNSRegistry = false;
        string sCurrentSpeaker = string.Empty;
        DgnDictationSourceConstants currentDictationSource = DgnDictationSourceConstants.DgnDictationSource_None;
        TraceSource tracer;
        OpProxyQueue opProxyQueue = new OpProxyQueue();
        /// <summary>
        /// Passed by reference to WAV file creation, so that call can change it between successive
        /// debug captures.
        /// </summary>
        uint wavFileNameCntr = 0;
        /// <summary>
        /// Non-null only while a debug WAV capture is open: created on the first pushed buffer,
        /// closed and cleared in closeAudioSource.
        /// </summary>
        WAVwriter.WAV_file wavFile = null;
        AppSettings appSettings = null;

        /// <summary>
        /// Mirrors the Win32 MSG structure field by field, with its POINT member flattened into
        /// pt_x and pt_y; sequential layout keeps the order the native API expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct NativeMessage
        {
            public IntPtr handle;
            public uint msg;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public int pt_x;
            public int pt_y;
        }

        [DllImport("user32.dll")]
        public static extern int PeekMessage(out NativeMessage lpMsg, IntPtr window,
           uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

        [DllImport("user32.dll")]
        public static extern sbyte GetMessage(out NativeMessage lpMsg, IntPtr hWnd, uint wMsgFilterMin,
           uint wMsgFilterMax);

        [DllImport("user32.dll")]
        public static extern bool TranslateMessage([In] ref NativeMessage lpMsg);
        [DllImport("user32.dll")]
        public static extern IntPtr DispatchMessage([In] ref NativeMessage lpmsg);

        [DllImport("Kernel32", EntryPoint = "QueryPerformanceCounter", ExactSpelling = true)]
        private static extern bool Win32API_QueryPerformanceCounter(out long lpPerformanceCount);
        
        [DllImport("Kernel32", EntryPoint = "GetCurrentProcessId", ExactSpelling = true)]
        private static extern UInt32 Win32API_GetCurrentProcessId();

        [DllImport("Kernel32", EntryPoint = "GetCurrentThreadId", ExactSpelling = true)]
        private static extern UInt32 Win32API_GetCurrentThreadId();

        public DNSSDKThread(TraceSource tracer, AppSettings appSettings)
        {
            this.tracer = tracer;
            this.appSettings = appSettings;
        }

        public bool IsConnected
        {
            get { return isConnectedToDNS; }
        }

        public bool IsAudioSourceEnabled
        {
            get { return isAudioSourceEnabled; }
        }

        /// <summary>
        /// Returns the engine only while connected, and null otherwise; taking the lock means a
        /// caller never sees the object in the middle of a connect or disconnect.
        /// </summary>
        public DgnEngineControl EngineControl
        {
            get
            {
               lock (lockDNSConnections)
               {
                  return isConnectedToDNS ? DgnEngineControl : null;
               }
            }
        }

        /// <summary>
        /// Same rule as EngineControl: null unless connected, read under the connection lock.
        /// </summary>
        public IDgnMicBtn MicControl
        {
            get
            {
                lock (lockDNSConnections)
                {
                    return isConnectedToDNS ? DgnMic: null;
                }
            }
        }

        public int SamplesPerSecond
        {
            get { return samplesPerSecond; }
            set { samplesPerSecond = value; }
        }

        public string CurrentSpeaker
        {
            get { return sCurrentSpeaker; }
        }

        public DgnDictationSourceConstants CurrentDictationSource
        {
            get { return currentDictationSource; }
        }

        /// <summary>
        /// Intended as the worker thread's entry point: every engine call made by the heartbeat and
        /// the queue runs from here. Returns only after Stop, ending with a disconnect.
        /// </summary>
        public void Run()
        {
            eventStarted.Set();
            WaitHandle[] wait_handles = { eventStop, eventOpProxyAvailable };
            int wait_rc;
            Stopwatch watchHeartbeat = Stopwatch.StartNew();

            do
            {
                // A timeout means neither event fired within 2 s; a result of 1 means queued work.
                // The heartbeat runs on a timeout or once 2 s have passed since the last one, so
                // steady queued work does not hold it off.
                wait_rc = WaitHandle.WaitAny(wait_handles, SyncMgr.DNSAlivePollFreq_ms);

                if (wait_rc == WaitHandle.WaitTimeout || (wait_rc == 1 && watchHeartbeat.ElapsedMilliseconds >= SyncMgr.DNSAlivePollFreq_ms))
                {
                    // 2 second heartbeat
                    watchHeartbeat.Restart();
                    checkDNSAlive();
                }
                if (wait_rc == 1)
                {
                    // While disconnected, queued items stay in the queue; because the event has
                    // already been consumed, they are handled only after a later signal arrives
                    // while connected.
                    if (isConnectedToDNS)
                    {
                        serviceOpProxyQueue();
                    }
                }

                while (true)
                {
                    NativeMessage msg;
                    // Removes (PM_REMOVE) and dispatches every pending window message for this
                    // thread whatever woke the loop, so messages are handled at least every 2
                    // seconds; the inner loop ends once PeekMessage returns 0 for an empty queue.
                    int rc = PeekMessage(out msg, IntPtr.Zero, 0, 0, 1/* 1 = PM_REMOVE*/);

                    if (rc == 0)
                    {
                        break;
                    }

                    TranslateMessage(ref msg);
                    DispatchMessage(ref msg);
                }
            } while (wait_rc != 0 /* not eventStop */);

            // Runs after the stop signal; disconnectFromDNS also raises SpeakerChanged with an
            // empty name here.
            disconnectFromDNS();
        }

        public void WaitForStarted()
        {
            eventStarted.WaitOne();
        }

        public void Stop()
        {
            eventStop.Set();
        }

        /// <summary>
        /// Callable from other threads: the item is added under the queue's lock before the event
        /// is set, so the worker cannot wake without finding it.
        /// </summary>
        public void QueueOpProxy(OpProxyData data)
        {
            opProxyQueue.Enqueue(data);
            eventOpProxyAvailable.Set();
        }

        public void LogDragon(string sFormat, params object[] args)
        {
            LogDragon(string.Format(sFormat, args));
        }

        /// <summary>
        /// Writes a line into the engine's own log, tagged with the UTC file time, the performance
        /// counter and the process and thread ids. It reads the engine field without the connection
        /// lock. With no engine the message is dropped, and a COM failure is reported only to the
        /// trace source.
        /// </summary>
        public void LogDragon(string sMessage)
        {
            long performanceCount;
            Win32API_QueryPerformanceCounter(out performanceCount);
            DateTime now = System.DateTime.UtcNow;

            try
            {
                if (DgnEngineControl != null)
                {
                    ((IDgnEngine)DgnEngineControl).LogMsgFromCsharp(now.ToFileTime(), performanceCount,
                        Win32API_GetCurrentProcessId(), Win32API_GetCurrentThreadId(), sMessage);
                }
            }
            catch (Exception e)
            {
                tracer.TraceEvent(TraceEventType.Error, 1,
                    "DNSSDKThread.LogDragon: Exception: \"{0}\" logging: \"{1}\"", e.Message, sMessage);
            }
        }

        /// <summary>
        /// Drains the queue in FIFO order until Dequeue returns null, dispatching each item by its
        /// operation; items with None or an unhandled operation are discarded.
        /// </summary>
        private void serviceOpProxyQueue()
        {
            OpProxyData data = null;
            do
            {
                data = opProxyQueue.Dequeue();

                if (data != null)
                {
                    if (data.Operation == OpProxyData.ProxyOperation.MicOffReq)
                    {
                        closeAudioSource(data.Who);
                    }
                    else if (data.Operation == OpProxyData.ProxyOperation.MicOnReq)
                    {
                        // A first MicOnReq only enables the audio source; once the source is
                        // enabled, later requests set the microphone state to on instead.
                        if (!isAudioSourceEnabled)
                        {
                            enableAudioSource(data.Who);
                        }
                        else
                        {
                            setMicState(DgnMicStateConstants.DgnMicStateOn);
                        }
                    }
                    else if (data.Operation == OpProxyData.ProxyOperation.MicOffAck)
                    {
                        disableAudioSource(data.Who);
                    }
                    else if (data.Operation == OpProxyData.ProxyOperation.AudioData)
                    {
                        pushAudioData(data.AudioData);
                    }
                    else if (data.Operation == OpProxyData.ProxyOperation.AudioDataGap)
                    {
                        audioDataGap(data.Who);
                    }
                    else if (data.Operation == OpProxyData.ProxyOperation.LogMessage)
                    {
                        // For LogMessage items the Who field carries the text to log, not an
                        // originator.
                        LogDragon(data.Who);
                    }
                }
            } while (data != null);
        }

        private void setMicState(DgnMicStateConstants mic_state)
        {
            // The message is built and copied into the engine log only when the trace switch is at
            // Verbose.
            if (tracer.Switch.Level >= SourceLevels.Verbose)
            {
                string f = string.Format("DNSSDKThread.setMicState: Setting DNS Mic State to {0}",
                    mic_state);
                tracer.TraceEvent(TraceEventType.Verbose, 1, f);

                LogDragon("Info: " + f);
            }

            try
            {
                DgnMic.MicState = mic_state;
            }
            catch (Exception e)
            {
                tracer.TraceEvent(TraceEventType.Error, 1,
                    "DNSSDKThread.setMicState: Exception: {0}", e.Message);
            }
        }

        /// <summary>
        /// Drops the buffer unless the source is enabled and no end-of-data has been sent. With
        /// DebugSaveWAV set, the same bytes are also appended to a WAV file opened on the first
        /// buffer. The push goes through EngineControl, which takes the connection lock; on failure
        /// the exception is traced and the buffer is lost.
        /// </summary>
        private void pushAudioData(byte[] audioBuffer)
        {
            try
            {
                if (isAudioSourceEnabled && !isWaitingForEndOfData)
                {
                    if (appSettings.DebugSaveWAV)
                    {
                        if (wavFile == null)
                        {
                            wavFile = WAVwriter.WAV_file_creation.CreateTEMP_WAV_file(ref wavFileNameCntr);
                            wavFile.WriteMetaData();
                        }

                        wavFile.AddDataChunk(audioBuffer);
                    }

                    // DNS docs say Async is preferred, However Async doesn't respond to AudioSourceDisable()
                    // without a NaturallySpeaking crash.
                    ((IDgnEngine)EngineControl).AudioSourcePushDataEx(audioBuffer, 
                        false/*end_of_data*/);
                }
            }
            catch (Exception e)
            {
                tracer.TraceEvent(TraceEventType.Error, 1,
                    "DNSSDKThread.pushAudioData: Exception: {0}", e.Message);
            }
        }

        private void audioDataGap(string sWho)
        {
            if (isAudioSourceEnabled && !isWaitingForEndOfData)
            {
                // Zero bytes sized as 2 × bytes per sample × sample rate/100, rounded to nearest.
                // At 22050 Hz: 2*16/8 = 4 and (22050+50)/100 = 221, giving 884 bytes; at 11025 Hz:
                // 4 × 110 = 440 bytes.
                int bufferSize = 2 * bitsPerSample / 8 * ((samplesPerSecond + 50) / 100);

                tracer.TraceEvent(TraceEventType.Information, 1,
                    "DNSSDKThread.audioDataGap: \"{0}\" Sending {1} bytes of digital silence", sWho, bufferSize);

                LogDragon("Warning: Data gap initiated by \"{0}\" Sending {1} bytes of digital silence", sWho, bufferSize);

                byte[] audioBuffer = new byte[bufferSize];

                pushAudioData(audioBuffer);
            }
        }

        /// <summary>
        /// Opens the engine's audio input as mono, 16-bit, at samplesPerSecond.
        /// </summary>
        private void enableAudioSource(string sWho)
        {
            try
            {
                if (!isAudioSourceEnabled)
                {
                    LogDragon("Info: {0}. Enabling audio source HZ={1}", sWho, samplesPerSecond);

                    tracer.TraceEvent(TraceEventType.Verbose, 1,
                        "DNSAudioClient.enableAudioSource({0}): HZ={1}",
                        sWho, samplesPerSecond);

                    ((IDgnEngine)EngineControl).AudioSourceEnable(
                        1,  // always NbChannel=1
                        samplesPerSecond,  // SamplePerSecond
                        bitsPerSample); // BitsPerSample
                    
                    // Set only after AudioSourceEnable returns, so if it throws the source stays
                    // marked disabled and the next MicOnReq tries again.
                    isAudioSourceEnabled = true;
                }
            }
            catch (Exception e)
            {
                tracer.TraceEvent(TraceEventType.Error, 1,
                    "DNSAudioClient.enableAudioSource: Exception: {0}", e.Message);
            }
        }

        /// <summary>
        /// Starts the shutdown half of the audio cycle by pushing a final 2-byte zero buffer
        /// flagged as end of data. The cycle completes in onDgnEngine_AudioSourceEndOfData or on a
        /// MicOffAck, both of which call disableAudioSource.
        /// </summary>
        private void closeAudioSource(string sWho)
        {
            try
            {
                if (isAudioSourceEnabled && !isWaitingForEndOfData)
                {
                    LogDragon("Info: {0}, Closing audio source", sWho);

                    tracer.TraceEvent(TraceEventType.Verbose, 1,
                        "DNSAudioClient.closeAudioSource({0})", sWho);

                    byte[] noData = new byte[2];

                    // Set before the push, so even if the push throws, further audio and gap items
                    // stay blocked until disableAudioSource resets it.
                    isWaitingForEndOfData = true;
                    // DNS docs say Async is preferred, However Async doesn't respond to AudioSourceDisable()
                    // without a NaturallySpeaking crash.
                    ((IDgnEngine)EngineControl).AudioSourcePushDataEx(noData, true/*end_of_data*/);

                    // Closing the debug file here ties each WAV file to one enable/close cycle;
                    // the next pushed buffer starts a new file.
                    if (appSettings.DebugSaveWAV)
                    {
                        if (wavFile != null)
                        {
                            wavFile.CompleteMetadataAndClose();
                            LogDragon("closeAudioSource() WAV data captured [{1}] {0} [{2}]", 
                                sWho, wavFile.TotalSamplesAdded, wavFile.FilePath);
                            wavFile = null;
                        }
                        else
                        {
                            LogDragon("closeAudioSource() No WAV data captured !?! {0}", sWho);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                tracer.TraceEvent(TraceEventType.Error, 1,
                    "DNSAudioClient.closeAudioSource: Exception: {0}", e.Message);
            }
        }

        /// <summary>
        /// Last step of the audio cycle. Both flags are cleared only after AudioSourceDisable
        /// succeeds; if it throws, the source stays marked enabled. After a successful call, a
        /// repeat call does nothing.
        /// </summary>
        private void disableAudioSource(string sWho)
        {
            try
            {
                if (isAudioSourceEnabled)
                {
                    LogDragon("Info: {0}. Disabling audio source", sWho);

                    tracer.TraceEvent(TraceEventType.Verbose, 1,
                        "DNSAudioClient.disableAudioSource({0})", sWho);

                    ((IDgnEngine)EngineControl).AudioSourceDisable();

                    isAudioSourceEnabled = false;
                    isWaitingForEndOfData = false;
                }
            }
            catch (Exception e)
            {
                tracer.TraceEvent(TraceEventType.Error, 1,
                    "DNSAudioClient.disableAudioSource: Exception: {0}", e.Message);
            }
        }

        /// <summary>
        /// Brings the connection in line with SyncMgr.IsDNSAlive: connects when the engine is alive
        /// and not connected, and disconnects when it is not alive but still connected.
        /// </summary>
        private void checkDNSAlive()
        {
            bool dnsAlive = SyncMgr.IsDNSAlive(tracer /* must be called from the worker thread */);

            tracer.TraceEvent(TraceEventType.Verbose, 1,
                "DNSSDKThread.checkDNSAlive: DNS Alive = {0}, Connected = {1}", dnsAlive, isConnectedToDNS);

            if (dnsAlive)
            {
                if (!isConnectedToDNS)
                {
                    connectToDNS();
                }
            }
            else
            {
                if (isConnectedToDNS)
                {
                    disconnectFromDNS();
                }
            }
        }

        /// <summary>
        /// Connects under lockDNSConnections so EngineControl and MicControl readers never see a
        /// half-built state. If an exception is thrown, isConnectedToDNS stays false and the next
        /// heartbeat tries again. SpeakerChanged is raised after the lock is released, so
        /// subscribers do not run while it is held.
        /// </summary>
        private void connectToDNS()
        {
            bool connected = false;

            lock (lockDNSConnections)
            {
                try
                {
                    if (!isConnectedToDNS)
                    {
                        isConnectedToDNS = tryConnectToDNS();
                        connected = isConnectedToDNS;
                    }
                }
                catch (Exception e)
                {
                    tracer.TraceEvent(TraceEventType.Error, 1,
                        "DNSSDKThread.connectToDNS: Exception {0}", e.Message);
                }
            }

            if (connected)
            {
                FireSpeakerChanged(sCurrentSpeaker);
            }
        }

        /// <summary>
        /// Clears the cached speaker state and creates a new engine object. registerEngine runs
        /// before the speaker is read, so the SpeakerChanged raised by connectToDNS carries the
        /// engine's current speaker. DgnMic is created and registered only while the field is still
        /// null; an existing instance is kept.
        /// </summary>
        private bool tryConnectToDNS()
        {
            bool rc = false;

            sCurrentSpeaker = string.Empty;
            currentDictationSource = DgnDictationSourceConstants.DgnDictationSource_None;

            DgnEngineControl = new DgnEngineControlClass();
            
            if (DgnEngineControl != null)
            {
                registerEngine();
                refreshCurrentSpeakerSettings();

                if (DgnMic == null)
                {
                    DgnMic = new DgnMicBtnClass();
                    registerMic();
                }

                rc = true;

                tracer.TraceEvent(TraceEventType.Information, 1,
                    "DNSSDKThread.tryConnectToDNS(connected)");
            }
            else
            {
                tracer.TraceEvent(TraceEventType.Critical, 1,
                    "DNSSDKThread.tryConnectToDNS: Unable to create Engine Control interface");
            }

            return rc;
        }

        /// <summary>
        /// disconnected is true whenever the flag ends false, including when it was already
        /// disconnected. So each call that returns normally raises SpeakerChanged with an empty
        /// name, including the final call in Run.
        /// </summary>
        private void disconnectFromDNS()
        {
            bool disconnected = false;

            lock (lockDNSConnections)
            {
                if (isConnectedToDNS)
                {
                    unregister();
                    isConnectedToDNS = false;
                    isAudioSourceEnabled = false;
                    isWaitingForEndOfData = false;

                    tracer.TraceEvent(TraceEventType.Information, 1,
                        "DNSSDKThread.disconnectFromDNS(disconnected)");
                }

                disconnected = !isConnectedToDNS;
            }

            if (disconnected)
            {
                FireSpeakerChanged(string.Empty);
            }
        }

        /// <summary>
        /// Called with lockDNSConnections held. Clears the cached speaker state before
        /// unregisterMic and unregisterEngine run, so CurrentSpeaker reads empty from then on.
        /// </summary>
        private void unregister()
        {
            LogDragon("Info: Unregistering...");
            
            sCurrentSpeaker = string.Empty;
            currentDictationSource = DgnDictationSourceConstants.DgnDictationSource_None;

            unregisterMic();
            unregisterEngine();

            tracer.TraceEvent(TraceEventType.Verbose, 1,
                "DNSSDKThread.unregister(unregistered)");
        }

        /// <summary>
        /// Engine callback: rereads the speaker and dictation source from the engine, then forwards
        /// the new name.
        /// </summary>
        private void onDgnEngine_SpeakerChanged()
        {
            refreshCurrentSpeakerSettings();

            tracer.TraceEvent(TraceEventType.Verbose, 1,
                "DNSSDKThread.SpeakerChanged(\"{0}\" [{1}])", sCurrentSpeaker, currentDictationSource);

            FireSpeakerChanged(sCurrentSpeaker);
        }

        /// <summary>
        /// Handler for the engine's end-of-data after closeAudioSource's final push; disabling the
        /// source also clears isWaitingForEndOfData so a new cycle can start.
        /// </summary>
        private void onDgnEngine_AudioSourceEndOfData()
        {
            string sFunctionName = "DNSSDKThread.onAudioSourceEndOfData()";

            tracer.TraceEvent(TraceEventType.Information, 1, sFunctionName);

            LogDragon("Info: " + sFunctionName);

            disableAudioSource("onAudioSourceEndOfData()");
        }

        /// <summary>
        /// The short value is cast straight to DgnMicStateConstants. When
        /// SyncMgr.IsIgnoringMicStateChanges returns true, the change is logged as a warning and
        /// not forwarded.
        /// </summary>
        private void onDgnMic_MicStateChanged(ref Int16 new_mic_state)
        {
            DgnMicStateConstants dnsMicState = (DgnMicStateConstants) new_mic_state;

            string sTraceMsg = string.Format("DNSSDKThread.onDgnMic_MicStateChanged({0})", dnsMicState);

            if (SyncMgr.IsIgnoringMicStateChanges(tracer /* must be called from the worker thread */))
            {
                string sIgnore = sTraceMsg + " Ignored by DNS request";

                tracer.TraceEvent(TraceEventType.Warning, 1, sIgnore);

                LogDragon("Warning: " + sIgnore);

                return;
            }

            if (tracer.Switch.Level >= SourceLevels.Verbose)
            {
                tracer.TraceEvent(TraceEventType.Verbose, 1, sTraceMsg);

                LogDragon("Info: " + sTraceMsg);
            }

            FireMicStateChanged(dnsMicState);
        }

        /// <summary>
        /// Raised from the connect and disconnect paths and from the engine and microphone
        /// handlers; subscribers run synchronously on the raising thread.
        /// </summary>
        public event DgnSPService.SpeakerChanged_EventHandler SpeakerChanged_Event;
        public event MicStateChanged_EventHandler MicStateChanged_Event;

        private void FireSpeakerChanged(string speaker_name)
        {
            if (SpeakerChanged_Event != null)
            {
                SpeakerChanged_Event(speaker_name);
            }
        }

        private void FireMicStateChanged(DgnMicStateConstants mic_state)
        {
            if (MicStateChanged_Event != null)
            {
                MicStateChanged_Event(mic_state);
            }
        }

        /// <summary>
        /// Needs a live DgnEngineControl. Both values are cached, so the CurrentSpeaker and
        /// CurrentDictationSource getters make no COM calls.
        /// </summary>
        private void refreshCurrentSpeakerSettings()
        {
            sCurrentSpeaker = ((IDgnEngine)DgnEngineControl).Speaker;
            currentDictationSource = ((IDgnEngine)DgnEngineControl).DictationSource;
        }

        /// <summary>
        /// Writes the configured port into the engine's ClientPort option once per instance. The
        /// flag is set even when set_Option throws, so a failure is not retried.
        /// </summary>
        private void updateDNSRegistry()
        {
            if (!updatedDNSRegistry)
            {
                try
                {
                   ((IDgnEngine)DgnEngineControl).set_Option(DgnEngineOptionConstants.DgnEngineOption_ClientPort, appSettings.Port);
                }
                catch (Exception e)
                {
                    tracer.TraceEvent(TraceEventType.Error, 1,
                        "DNSSDKThread.updateDNSRegistry: Exception {0}", e.Message);
                }

                updatedDNSRegistry = true;
            }
        }
    }

    /// <summary>
    /// Carrier for one queued operation: AudioData is read only for AudioData items, and Who holds
    /// the originator name or, for LogMessage, the message text.
    /// </summary>
    public class OpProxyData
    {
        public enum ProxyOperation { None, MicOnReq, MicOffReq, MicOffAck, AudioData, AudioDataGap, LogMessage}

        ProxyOperation operation;
        byte[] audio_buffer;
        string who;

        public ProxyOperation Operation
        {
            get { return operation; }
            set { operation = value; }
        }
        
        public byte[] AudioData
        {
            get { return audio_buffer; }
            set { audio_buffer = value; }
        }

        public string Who
        {
            get { return who; }
            set { who = value; }
        }
    }

    /// <summary>
    /// FIFO built on Collection, with Enqueue and Dequeue serialised on a private lock. Dequeue
    /// returns null when the queue is empty, which ends serviceOpProxyQueue's loop; removing index
    /// 0 shifts the remaining items each time.
    /// </summary>
    public class OpProxyQueue : System.Collections.ObjectModel.Collection<OpProxyData>
    {
        object lockQueue = new object();

        public void Enqueue(OpProxyData item)
        {
            lock (lockQueue)
            {
                this.Add(item);
            }
        }

        public OpProxyData Dequeue()
        {
            OpProxyData item = null;

            lock (lockQueue)
            {
                if (this.Count > 0)
                {
                    item = this[0];
                    this.RemoveItem(0);
                }
            }

            return item;
        }
    }
}
