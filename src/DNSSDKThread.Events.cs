/*
 * The other part of DNSSDKThread: hooks the engine's and the mic button's events to the thread's
 * handlers when it connects, and unhooks them and releases the objects when it disconnects. Called
 * with lockDNSConnections held.
 */
using System.Runtime.InteropServices;

using Interop.DNSSDK;

namespace DNSSPServer
{
    public partial class DNSSDKThread
    {
        private void registerEngine()
        {
            DgnEngineControl.SpeakerChanged += onDgnEngine_SpeakerChanged;
            DgnEngineControl.AudioSourceEndOfData += onDgnEngine_AudioSourceEndOfData;
            updateDNSRegistry();
        }

        private void registerMic()
        {
            DgnMic.MicStateChanged += onDgnMic_MicStateChanged;
        }

        private void unregisterMic()
        {
            if (DgnMic != null)
            {
                DgnMic.MicStateChanged -= onDgnMic_MicStateChanged;
                release(DgnMic);
                DgnMic = null;
            }
        }

        private void unregisterEngine()
        {
            if (DgnEngineControl != null)
            {
                DgnEngineControl.SpeakerChanged -= onDgnEngine_SpeakerChanged;
                DgnEngineControl.AudioSourceEndOfData -= onDgnEngine_AudioSourceEndOfData;
                release(DgnEngineControl);
                DgnEngineControl = null;
            }
        }

        private static void release(object com_object)
        {
            if (Marshal.IsComObject(com_object))
                Marshal.ReleaseComObject(com_object);
        }
    }
}
