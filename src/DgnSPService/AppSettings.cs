/*
 * The service's settings with the defaults it runs on when a key is missing from the configuration;
 * AppConfigInitializer fills the protected fields from appSettings. The web listener binds to this
 * machine, and its port is the port of WebListenerUri.
 */
using System;

namespace DgnSPService
{
    public class AppSettings
    {
        protected bool mDNSAllowAnyAudioSource = false;
        protected int mSampleRate = 22050;
        protected string mAudioDataEncryption = string.Empty;
        protected string mBonjourDomainName = string.Empty;
        protected int mSessionTimeout = 30;
        protected Uri mWebListenerUri = new Uri("http://localhost:8080/DgnSPService/");
        protected int mWebListenerMaxClientBytes = 1048576;
        protected bool mIsNetMonitoringEnabled = false;
        protected int mNetMonitorStatisticsWindow_ms = 60000;
        protected int mNetMonitorMaxPacketGap_ms = 5000;
        protected int mNetMonitorAtGapGaps = 3;
        protected bool mDebugSaveWAV = false;

        public bool DNSAllowAnyAudioSource
        {
            get { return mDNSAllowAnyAudioSource; }
        }

        public Uri WebListenerUri
        {
            get { return mWebListenerUri; }
        }

        public int Port
        {
            get { return mWebListenerUri.Port; }
        }

        public int WebListenerMaxClientBytes
        {
            get { return mWebListenerMaxClientBytes; }
        }

        public bool IsNetMonitoringEnabled
        {
            get { return mIsNetMonitoringEnabled; }
        }

        public int NetMonitorStatisticsWindow_ms
        {
            get { return mNetMonitorStatisticsWindow_ms; }
        }

        public int NetMonitorMaxPacketGap_ms
        {
            get { return mNetMonitorMaxPacketGap_ms; }
        }

        public int NetMonitorAtGapGaps
        {
            get { return mNetMonitorAtGapGaps; }
        }

        public bool DebugSaveWAV
        {
            get { return mDebugSaveWAV; }
        }
    }
}
