/*
 * Tests the server program's parts in this process: how AppConfigInitializer fills the settings,
 * the command line Register gives the dnsspregister helper, SyncMgr's single-instance lock, how
 * IsDNSAlive follows the named connect event, how long the program runs with no live engine, and
 * the sizes a WAV file records in its headers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DgnSPService;
using Xunit;

namespace DNSSPServer.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Calls initialize so the test sees the loaded values, and exposes three protected fields
        /// that AppSettings gives no property for.
        /// </summary>
        class LoadedSettings : AppConfigInitializer
        {
            public LoadedSettings() { initialize(); }
            public int SampleRate { get { return mSampleRate; } }
            public int SessionTimeout { get { return mSessionTimeout; } }
            public string BonjourDomainName { get { return mBonjourDomainName; } }
        }

        [Fact]
        public void Settings_KeepDefaultsForMissingOrOutOfRangeValues()
        {
            LoadedSettings settings = new LoadedSettings();

            Assert.False(settings.DNSAllowAnyAudioSource); // "True" is not "true"
            Assert.Equal(22050, settings.SampleRate);
            Assert.Equal(30, settings.SessionTimeout);
            // This differs from AppSettings' default port 8080, so the URI must come from the
            // loaded configuration; the next line checks that Port is read from it.
            Assert.Equal(new Uri("http://localhost:18080/DgnSPService/"), settings.WebListenerUri);
            Assert.Equal(18080, settings.Port);
            Assert.Equal(1048576, settings.WebListenerMaxClientBytes);
            Assert.True(settings.IsNetMonitoringEnabled);
            Assert.Equal(200, settings.NetMonitorMaxPacketGap_ms);
            Assert.Equal(2, settings.NetMonitorAtGapGaps);
            Assert.False(settings.DebugSaveWAV);
            // AppSettings starts this field at string.Empty, so null here means initialization
            // assigned it.
            Assert.Null(settings.BonjourDomainName);
        }

        [Fact]
        public void Register_LaunchesTheHelperWithThePort()
        {
            StringWriter log = new StringWriter();
            TraceSource tracer = new TraceSource("test", SourceLevels.All);
            tracer.Listeners.Add(new TextWriterTraceListener(log));

            // RegType.All is expected to produce both /r with the current domain account and /a,
            // with /p taking the port from the loaded URI.
            Assert.True(Register.ConfigureAccess(new LoadedSettings(), tracer, Register.RegType.All));

            // The listener may buffer, so it is flushed before the log text is searched.
            tracer.Flush();
            Assert.Contains(@"dnsspregister.exe /r """ + Environment.UserDomainName + @"\" + Environment.UserName + @""" /a /p 18080", log.ToString());
            Assert.Contains("Elevated registration returned: RegError_NoError", log.ToString());
        }

        [Fact]
        public void SyncObjects_AllowOneInstanceAtATime()
        {
            using (SyncMgr first = new SyncMgr())
            {
                first.GetSyncObjects();
                // While first holds its objects, a second SyncMgr fails. Once first is disposed, a
                // new one succeeds, so Dispose gives the objects back.
                Exception e = Assert.Throws<Exception>(() => new SyncMgr().GetSyncObjects());
                Assert.Equal("DNSSPServer: An instance is already running", e.Message);
            }
            using (SyncMgr next = new SyncMgr())
            {
                next.GetSyncObjects();
            }
        }

        [Fact]
        public void DNSAlive_FollowsTheConnectEvent()
        {
            TraceSource tracer = new TraceSource("test");
            // Alive needs the event to be signaled, not merely to exist: false with no event,
            // still false once it is created unsignaled, true only after Set.
            Assert.False(SyncMgr.IsDNSAlive(tracer));
            using (EventWaitHandle connect = new EventWaitHandle(false, EventResetMode.ManualReset, ServerFixture.ConnectEventName))
            {
                Assert.False(SyncMgr.IsDNSAlive(tracer));
                connect.Set();
                Assert.True(SyncMgr.IsDNSAlive(tracer));
            }
        }

        [Fact]
        public void ServiceMode_EndsWhenTheEngineIsGone()
        {
            Environment.SetEnvironmentVariable("TEMP", ServerFixture.NewTempFolder());
            Stopwatch watch = Stopwatch.StartNew();

            // Runs the program's entry point with no arguments. No connect event is signaled here,
            // so it is expected to return after one to three DNS-alive poll periods.
            AppDomain.CurrentDomain.ExecuteAssembly(typeof(SyncMgr).Assembly.Location, new string[0]);

            Assert.InRange(watch.ElapsedMilliseconds, SyncMgr.DNSAlivePollFreq_ms, 3 * SyncMgr.DNSAlivePollFreq_ms);
        }

        [Fact]
        public void WAVFile_HeadersGiveTheSizesWritten()
        {
            uint counter = 0;
            WAVwriter.WAV_file wav = WAVwriter.WAV_file_creation.CreateTEMP_WAV_file(ref counter);
            // The sizes are only complete after CompleteMetadataAndClose, so the file is read
            // after that call.
            wav.WriteMetaData();
            wav.AddDataChunk(new byte[1000]);
            wav.CompleteMetadataAndClose();

            using (BinaryReader reader = new BinaryReader(File.OpenRead(wav.FilePath)))
            {
                Assert.Equal("RIFF", new string(reader.ReadChars(4)));
                // 1000 data bytes plus 36: "WAVE" (4), the fmt chunk header (8) and body (16), and
                // the data chunk header (8).
                Assert.Equal(1036u, reader.ReadUInt32());
                Assert.Equal("WAVEfmt ", new string(reader.ReadChars(8)));
                // Skips the fmt chunk size and the 2-byte format and channel fields to reach the
                // sample rate.
                reader.ReadBytes(8);
                Assert.Equal(22050u, reader.ReadUInt32());
                // 22050 samples per second times 2 bytes per sample gives 44100; block align and
                // bits per sample are skipped next.
                Assert.Equal(44100u, reader.ReadUInt32());
                reader.ReadBytes(4);
                Assert.Equal("data", new string(reader.ReadChars(4)));
                Assert.Equal(1000u, reader.ReadUInt32());
            }
            // 1000 bytes at 2 bytes per sample is 500 samples.
            Assert.Equal(500u, wav.TotalSamplesAdded);
            File.Delete(wav.FilePath);
        }
    }
}
