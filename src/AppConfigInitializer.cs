/*
 * Loads service settings from the configuration's appSettings section into the inherited
 * AppSettings fields. Each key is read in its own try block, so a missing or malformed value is
 * skipped and the remaining keys are still read.
 */
using System;
using System.Configuration;

using DgnSPService;

namespace DNSSPServer
{
    class AppConfigInitializer : AppSettings
    {
        public void initialize()
        {
            System.Collections.Specialized.NameValueCollection appSettings = ConfigurationManager.AppSettings;

            try
            {
                // Exact, case-sensitive match: a missing key gives null and sets false, and so
                // does "True".
                mDNSAllowAnyAudioSource = appSettings["DNSAllowAnyAudioSource"] == "true";
            }
            catch (Exception)
            { // eat any error
            }

            try
            {
                // Int32.Parse throws on a missing key or non-numeric text, leaving the inherited
                // rate; any number other than 11025 or 22050 is also ignored.
                int sampleRate = Int32.Parse(appSettings["SampleRate"]);

                if (sampleRate == 11025 || sampleRate == 22050)
                {
                    mSampleRate = sampleRate;
                }
            }
            catch (Exception)
            { // eat any error
            }

            try
            {
                // A missing key stores null here, replacing any inherited value; the same holds
                // for BonjourDomainName.
                mAudioDataEncryption = appSettings["AudioDataEncryption"];
            }
            catch (Exception)
            { // eat any error
            }

            try
            {
                mBonjourDomainName = appSettings["BonjourDomainName"];
            }
            catch (Exception)
            { // eat any error
            }

            try
            {
                int sessionTimeout = Int32.Parse(appSettings["SPServiceSessionTimeout"]);

                // Timeouts of 5 or less are ignored.
                if (sessionTimeout > 5)
                {
                    mSessionTimeout = sessionTimeout;
                }
            }
            catch (Exception)
            { // eat any error
            }

            try
            {
                int webListenerPort = Int32.Parse(appSettings["SPServiceWebListenerPort"]);

               // Only ports 1024–65535 are accepted; UriBuilder keeps the scheme, host and path of
               // the current WebListenerUri and changes only the port.
               if (webListenerPort > 1023 && webListenerPort <= 65535)
               {
                  UriBuilder uriBuilder = new UriBuilder(WebListenerUri);
                  uriBuilder.Port = webListenerPort;

                  mWebListenerUri = uriBuilder.Uri;
               }
            }
            catch (Exception)
            { // eat any error
            }

            try
            {
                int webListenerMaxClientBytes = Int32.Parse(appSettings["SPServiceMaxReceivedMessageSize"]);

                // Accepts 64 KiB up to 250 MiB (262144000 = 250 × 1048576).
                if (webListenerMaxClientBytes >= 65536 && webListenerMaxClientBytes <= 262144000)
                {
                    mWebListenerMaxClientBytes = webListenerMaxClientBytes;
                }
            }
            catch (Exception)
            { // eat any error
            }

            try
            {
                mIsNetMonitoringEnabled = appSettings["DNSNetMonitoring"] == "true";
            }
            catch (Exception)
            { // eat any error
            }

            try
            {
                // The three monitoring numbers are stored as parsed, with no range check.
                mNetMonitorStatisticsWindow_ms = Int32.Parse(appSettings["DNSNetMonitorStatisticsWindow"]);
            }
            catch (Exception)
            {// eat any error
            }

            try
            {
                mNetMonitorMaxPacketGap_ms = Int32.Parse(appSettings["DNSNetMonitorMaxPacketGap"]);
            }
            catch (Exception)
            { // eat any error
            }

            try
            {
                mNetMonitorAtGapGaps = Int32.Parse(appSettings["DNSNetMonitorAtGapGaps"]);
            }
            catch (Exception)
            { // eat any error
            }

            try
            {
                mDebugSaveWAV = appSettings["DNSDebugSaveWAV"] == "true";
            }
            catch (Exception)
            { // eat any error
            }
        }
    }
}
