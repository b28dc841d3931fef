/*
 * Adapts the dictation SDK to the service's audio-client interface so that a phone can drive the
 * microphone and stream audio. DNSAudioClient runs a DNSSDKThread on its own STA thread and waits
 * until it has started. Mic on and off, gap handling and audio buffers go to that thread as queued
 * OpProxyData operations, while PAUSE and RESUME are set directly on MicControl. The client tracks
 * the mic state from SDK events, starts and stops NetStats as the mic turns on and off, and checks
 * the connection, the loaded speaker and the dictation source through isSpeakerValid before
 * accepting requests. Dispose stops NetStats, unhooks the events, stops the SDK thread and waits
 * up to four seconds for it.
 */
using System;
using System.Threading;
using Interop.DNSSDK;
using DgnDSLib;
using System.Diagnostics;
using DgnSPService;

namespace DNSSPServer
{
    class DNSAudioClient : ISPAudioClient, IDisposable
    {
        private DNSSDKThread sdk;
        private NetStats netStats;
        private Thread sdkThread;
        private TraceSource tracer;
        private DgnSPService.AppSettings appSettings;
        private const int opProxyTime_ms = 50;
        private bool disposed = false;

        /// <summary>
        /// Updated from SDK mic-state events, refreshed in GetMicState, and set early to
        /// ResumePending by SetMicState("ON").
        /// </summary>
        DgnMicStateConstants currentMicState;
        /// <summary>
        /// The last state a caller asked for; while it is Off, incoming audio is dropped even if
        /// the SDK still reports On.
        /// </summary>
        DgnMicStateConstants requestedMicState;

        public DNSAudioClient(TraceSource tracer, DgnSPService.AppSettings appSettings)
        {
            this.tracer = tracer;
            this.appSettings = appSettings;

            sdk = new DNSSDKThread(tracer, appSettings);
            sdk.SpeakerChanged_Event += new SpeakerChanged_EventHandler(onSpeakerChanged_Event);
            sdk.MicStateChanged_Event += new MicStateChanged_EventHandler(onMicStateChanged_Event);

            // The SDK runs in an STA thread, and WaitForStarted blocks the constructor until it is
            // ready, before NetStats is given the same sdk to queue operations on.
            sdkThread = new Thread(sdk.Run);
            sdkThread.SetApartmentState(ApartmentState.STA);
            sdkThread.Start();
            sdk.WaitForStarted();

            netStats = new NetStats(tracer, appSettings, sdk);
        }

        public void Initialize()
        {
        }

        public string GetSpeaker()
        {
            string speaker = sdk.CurrentSpeaker;
            // Quiet mode returns false instead of throwing, so an invalid setup reports an empty
            // speaker name.
            if (!isSpeakerValid(true))
                speaker = string.Empty;
            return speaker;
        }
        public bool IsSpeakerLoaded(string speaker_name)
        {
            string loaded_speaker = GetSpeaker();

            // An empty loaded speaker never matches, not even an empty speaker_name; the
            // comparison ignores case using the current culture.
            if (loaded_speaker != string.Empty && string.Equals(loaded_speaker, speaker_name, StringComparison.CurrentCultureIgnoreCase))
                return true;
            return false;
        }

        public string GetMicState()
        {
            string micState = "UNKNOWN";
            // The state is re-read from MicControl only when the audio source is not enabled and
            // the cached state is not ResumePending; otherwise the event-tracked value is
            // reported, and ResumePending shows as PAUSE.
            if (currentMicState != DgnMicStateConstants.DgnMicStateResumePending && !sdk.IsAudioSourceEnabled)
            {
                currentMicState = sdk.MicControl.MicState;
            }
            // Any state not listed below leaves "UNKNOWN".
            switch (currentMicState)
            {
                case DgnMicStateConstants.DgnMicStateDisabled: micState = "DISABLED"; break;
                case DgnMicStateConstants.DgnMicStateOff: micState = "OFF"; break;
                case DgnMicStateConstants.DgnMicStateOn: micState = "ON"; break;
                case DgnMicStateConstants.DgnMicStateResumePending: micState = "PAUSE"; break;
                case DgnMicStateConstants.DgnMicStateResumeRequested: micState = "RESUME"; break;
                case DgnMicStateConstants.DgnMicStateSleeping: micState = "SLEEPING"; break;
            }
            return micState;
        }

        // Set DNS Microphone on/off
        public string SetMicState(string newState)
        {
            // Throws SPServiceException when the speaker is invalid, before any state is changed.
            throwOnSpeakerInvalid();

            if (newState == "ON")
            {
                requestedMicState = DgnMicStateConstants.DgnMicStateOn;

                // see defect# 292243
                if (currentMicState != DgnMicStateConstants.DgnMicStateOn &&
                    currentMicState != DgnMicStateConstants.DgnMicStateResumePending)
                {
                    currentMicState = DgnMicStateConstants.DgnMicStateResumePending;
                }

                // queue operation to resume microphone (SRPauseMic)
                sdk.QueueOpProxy(new OpProxyData()
                {
                    Operation = OpProxyData.ProxyOperation.AudioDataGap,
                    Who = "Mic=ON",
                });

                // queue operation to resume microphone (SRPauseMic)
                sdk.QueueOpProxy(new OpProxyData()
                {
                    Operation = OpProxyData.ProxyOperation.MicOnReq,
                    Who = "Mic=ON",
                });

                return GetMicState();
            }

            if (newState == "OFF")
            {
                // Setting the request to Off makes isMicStateValid false at once, so PushAudioData
                // drops packets before the SDK confirms the mic is off.
                requestedMicState = DgnMicStateConstants.DgnMicStateOff;

                // queue operation to shutdown microphone (SRReleaseMic)
                sdk.QueueOpProxy(new OpProxyData()
                {
                    Operation = OpProxyData.ProxyOperation.MicOffReq,
                    Who = "Mic=OFF",
                });
                return GetMicState();
            }

            // PAUSE and RESUME are set directly on MicControl from this thread instead of being
            // queued.
            if (newState == "PAUSE")
            {
                requestedMicState = DgnMicStateConstants.DgnMicStateResumePending;
            }
            else if (newState == "RESUME")
            {
                requestedMicState = DgnMicStateConstants.DgnMicStateResumeRequested;
            }
            else
            {
                // String == is an ordinal, case-sensitive comparison, so "on" or "pause" lands
                // here with NotImplemented.
                throw new SPServiceException(System.Net.HttpStatusCode.NotImplemented, "Invalid Mic state: \"" + newState + "\"");
            }
            sdk.MicControl.MicState = requestedMicState;

            return GetMicState();
        }

        public void ConfigureAudio(int Channels, int SamplesPerSecond, int BitsPerSample, eEndian Endian)
        {
            throwOnSpeakerInvalid();

            // Only mono, little-endian, 16-bit audio is accepted, and each mismatch throws with
            // NotModified.
            if (Channels != 1)
                throw new SPServiceException(System.Net.HttpStatusCode.NotModified, "Error: Audio channels must be MONO (1)");
            if (Endian != eEndian.Little)
                throw new SPServiceException(System.Net.HttpStatusCode.NotModified, "Error: Audio data must be Little-Endian");
            if (BitsPerSample != (int)DgnAudioInfo.DgnAudioInfoBitsPerSample._16)
                throw new SPServiceException(System.Net.HttpStatusCode.NotModified, "Error: Audio data must 16-bits");

            // Only the sample rate is stored, and it is not range-checked here.
            sdk.SamplesPerSecond = SamplesPerSecond;
        }

        public void PushAudioData(byte[] buffer)
        {
            throwOnSpeakerInvalid();

            // Bytes are counted before the mic check, so even dropped packets add to throughput
            // and restart the gap timer.
            netStats.BytesReceived(buffer.Length);

            // Audio is forwarded only when the mic is On or Sleeping and Off has not been
            // requested.
            if (isMicStateValid())
            {
                // queue the reference to the buffer so the SDKThread can handle it
                sdk.QueueOpProxy(new OpProxyData()
                {
                    Operation = OpProxyData.ProxyOperation.AudioData,
                    AudioData = buffer,
                });
                return;
            }
            tracer.TraceEvent(TraceEventType.Warning, 1, "DNSAudioClient.PushAudioData: Mic not enabled. Ignoring audio data packet.");
        }

        public event SpeakerChanged_EventHandler SpeakerChanged_Event;

        public void FireSpeakerChanged(string speaker_name)
        {
            // With no subscribers nothing happens, and no MicOffReq is queued.
            if (null != SpeakerChanged_Event)
            {
                // Validity is checked again here, so a call from onSpeakerChanged_Event with an
                // invalid speaker queues a second MicOffReq.
                if (!isSpeakerValid(true))
                {
                    speaker_name = string.Empty;
                    // we NNED to mute the mic if the speaker is invalid
                    sdk.QueueOpProxy(new OpProxyData()
                    {
                        Operation = OpProxyData.ProxyOperation.MicOffReq,
                        Who = "Speaker=INVALID",
                    });
                }
                SpeakerChanged_Event(speaker_name);
            }
        }

        public void Shutdown()
        {
            Dispose();
        }

        private void onSpeakerChanged_Event(string speaker_name)
        {
            // The dictation source is logged next to the name to show why a speaker may be
            // rejected.
            tracer.TraceEvent(TraceEventType.Information, 1, "DNSAudioClient.onSpeakerChanged_Event(\"{0}\" [{1}])",
                speaker_name, sdk.CurrentDictationSource);

            if (!isSpeakerValid(true))
            {
                speaker_name = string.Empty;
                // we NNED to mute the mic if the speaker is invalid
                sdk.QueueOpProxy(new OpProxyData()
                {
                    Operation = OpProxyData.ProxyOperation.MicOffReq,
                    Who = "Speaker=INVALID",
                });
            }
            FireSpeakerChanged(speaker_name);
        }

        private void onMicStateChanged_Event(DgnMicStateConstants mic_state)
        {
            // Recorded before the speaker check, so the cached state follows every event, even for
            // an invalid speaker.
            currentMicState = mic_state; // track mic state changes
            tracer.TraceEvent(TraceEventType.Verbose, 1, "DNSAudioClient.onMicStateChanged_Event({0})", currentMicState);

            if (isSpeakerValid(true))
            {
                // this is my mic
                if (currentMicState == DgnMicStateConstants.DgnMicStateOn)
                {
                    // StartMonitoring ignores repeated calls, so further On events don't reset the
                    // statistics.
                    netStats.StartMonitoring();
                }
                else if (currentMicState == DgnMicStateConstants.DgnMicStateOff)
                {
                    // queue operation to shutdown microphone (SRReleaseMic)
                    sdk.QueueOpProxy(new OpProxyData()
                    {
                        Operation = OpProxyData.ProxyOperation.MicOffAck,
                        Who = "OnMicChanged(OFF)",
                    });
                    netStats.StopMonitoring();
                }
            }
        }

        private bool isMicStateValid()
        {
            // Sleeping counts as valid, so audio keeps flowing to the SDK while the mic sleeps.
            return ((currentMicState == DgnMicStateConstants.DgnMicStateOn ||
                currentMicState == DgnMicStateConstants.DgnMicStateSleeping) &&
                requestedMicState != DgnMicStateConstants.DgnMicStateOff);
        }

        private void throwOnSpeakerInvalid()
        {
            // Non-quiet mode throws on the first failed check, so the bool result is not needed.
            isSpeakerValid(false);
        }

        private bool isSpeakerValid(bool quiet)
        {
            bool valid = true;
            try
            {
                // Checks run in order (connection, then speaker, then source), and the first
                // failure decides the status: Gone when not connected, NotModified otherwise.
                if (!sdk.IsConnected) // speaker is invalid
                    throw new SPServiceException(System.Net.HttpStatusCode.Gone, "Error: Not connected to DNS.");
                if (sdk.CurrentSpeaker == string.Empty)
                    throw new SPServiceException(System.Net.HttpStatusCode.NotModified, "Error: No Speaker is loaded.");
                // When DNSAllowAnyAudioSource is set, any dictation source is accepted.
                if (!appSettings.DNSAllowAnyAudioSource && sdk.CurrentDictationSource != DgnDictationSourceConstants.DgnDictationSourceLoginDetailWin)
                {
                    if (!quiet)
                    {
                        tracer.TraceEvent(TraceEventType.Warning, 1, "DNSAudioClient.OnSpeakerInvalid: Dictation Source is {0}. MUST be {1}", sdk.CurrentDictationSource, DgnDictationSourceConstants.DgnDictationSourceLoginDetailWin);
                    }
                    throw new SPServiceException(System.Net.HttpStatusCode.NotModified, "Error: Not a Smart Phone Dictation Source.");
                }
            }
            catch(Exception e)
            {
                valid = false;
                if (!quiet)
                    throw e;
            }
            return valid;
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
            if (!disposed)
            {
                // If user_invoked is true, it was called by the user and you
                // can release everything.
                if (user_invoked)
                {
                    // NetStats is disposed first so its timers stop queuing operations. Removing a
                    // new delegate for the same method and target unhooks the earlier
                    // subscription.
                    netStats.Dispose();

                    sdk.SpeakerChanged_Event -= new SpeakerChanged_EventHandler(onSpeakerChanged_Event);
                    sdk.MicStateChanged_Event -= new MicStateChanged_EventHandler(onMicStateChanged_Event);
                    sdk.Stop();
                    // Waits up to 4000 ms, then logs and carries on without the thread having
                    // ended.
                    if (!sdkThread.Join(4000))
                        tracer.TraceEvent(TraceEventType.Error, 1, "DNSAudioClient: Timeout waiting for SDKThread to stop.");
                }
                tracer.TraceEvent(TraceEventType.Information, 1, "DNSAudioClient: Disposed(user_invoked={0}).", user_invoked);
            }
            disposed = true;
        }

        // Use C# destructor syntax for finalization code.
        // This finalizer will run only if the Dispose method
        // does not get called.
        // It gives your base class the opportunity to finalize.
        // Do not provide destructors in types derived from this class.
        ~DNSAudioClient()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }
        #endregion

 
    }

    /// <summary>
    /// The signature DNSSDKThread uses to report a new mic state.
    /// </summary>
    public delegate void MicStateChanged_EventHandler(DgnMicStateConstants mic_state);
}
