/*
 * xUnit tests that drive the web service over HTTP through ServerFixture.Send and check the
 * results through the static state of StandInEngine. Send returns the status code and body as a
 * tuple. Effects that arrive later are awaited with ServerFixture.WaitFor until a condition holds.
 * One ServerFixture and the engine's static state are shared by every test in the class. So any
 * test that changes the speaker, dictation source, audio format or connection puts it back, and
 * Dispose turns the mic off after each test.
 */
using System;
using System.Net;
using System.Threading;
using Interop.DNSSDK;
using Xunit;

namespace DNSSPServer.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose after it, but it passes every
    /// instance the same ServerFixture.
    /// </summary>
    public class WebServiceTests : IClassFixture<ServerFixture>, IDisposable
    {
        readonly ServerFixture server;

        public WebServiceTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Resets the mic to off whatever the test left behind. It asks the service for OFF, waits
        /// for the engine's audio source to close, and then sets the engine's own mic state to Off
        /// directly.
        /// </summary>
        public void Dispose()
        {
            server.Send("PUT", "MicState/OFF");
            ServerFixture.WaitFor(() => !StandInEngine.IsAudioSourceEnabled);
            StandInEngine.MicState = DgnMicStateConstants.DgnMicStateOff;
            // The service clears its own audio flag just after the engine's, so wait for it too.
            ServerFixture.WaitFor(() => server.Send("GET", "MicState").Item2 == "OFF");
        }

        /// <summary>
        /// Tuple equality compares status and body by value, so Assert.Equal can check a whole
        /// response against this.
        /// </summary>
        Tuple<HttpStatusCode, string> ok(string body)
        {
            return Tuple.Create(HttpStatusCode.OK, body);
        }

        /// <summary>
        /// Turning the mic on answers PAUSE at once. It then waits until the service reports ON, so
        /// callers can rely on the audio source being open.
        /// </summary>
        void micOn()
        {
            Assert.Equal(ok("PAUSE"), server.Send("PUT", "MicState/ON"));
            ServerFixture.WaitFor(() => server.Send("GET", "MicState").Item2 == "ON");
        }

        [Fact]
        public void GetSpeaker_AnswersTheEnginesSpeaker()
        {
            Assert.Equal(ok("Alice"), server.Send("GET", "Speaker"));
        }

        [Fact]
        public void Connect_GivesTheEngineTheClientPort()
        {
            // The cast makes Assert.Equal compare the boxed int with the object held in Options.
            Assert.Equal((object)18080, StandInEngine.Options[DgnEngineOptionConstants.DgnEngineOption_ClientPort]);
        }

        [Fact]
        public void IsSpeakerLoaded_IgnoresCase()
        {
            // The name matches the loaded speaker Alice despite the different case, while Bob is
            // not loaded.
            Assert.Equal(ok("True"), server.Send("GET", "Speaker/ALICE/IsLoaded"));
            Assert.Equal(ok("False"), server.Send("GET", "Speaker/Bob/IsLoaded"));
        }

        [Fact]
        public void SpeakerChangeInTheEngine_ReachesTheService()
        {
            StandInEngine.Speaker = "Bob";
            Assert.Equal(ok("Bob"), server.Send("GET", "Speaker"));
            // Alice is set back because the other tests and Dispose expect her as the speaker.
            StandInEngine.Speaker = "Alice";
            Assert.Equal(ok("Alice"), server.Send("GET", "Speaker"));
        }

        [Fact]
        public void MicOn_StreamsAudio_AndMicOff_EndsTheAudioSource()
        {
            micOn();
            Assert.True(StandInEngine.IsAudioSourceEnabled);
            // BytesPushed keeps counting across tests, so only the growth from this baseline is
            // checked.
            long pushed = StandInEngine.BytesPushed;

            Assert.Equal(ok(""), server.Send("POST", "AudioData", new byte[8000]));
            // The push happens after the response returns, so the test waits for at least 8000 new
            // bytes instead of checking at once.
            ServerFixture.WaitFor(() => StandInEngine.BytesPushed - pushed >= 8000);

            Assert.Equal(HttpStatusCode.OK, server.Send("PUT", "MicState/OFF").Item1);
            ServerFixture.WaitFor(() => !StandInEngine.IsAudioSourceEnabled);
            Assert.Equal(ok("OFF"), server.Send("GET", "MicState"));
        }

        [Fact]
        public void AudioData_IsDroppedWhileTheMicIsOff()
        {
            long pushed = StandInEngine.BytesPushed;
            Assert.Equal(ok(""), server.Send("POST", "AudioData", new byte[4000]));
            // This gives any late push time to happen, so the equal count shows the data really
            // was dropped.
            Thread.Sleep(300);
            Assert.Equal(pushed, StandInEngine.BytesPushed);
        }

        [Fact]
        public void AudioGap_PushesOneSilenceBufferPerSilentRun()
        {
            micOn();
            long pushed = StandInEngine.BytesPushed;
            // Two 200 ms gaps in a row (tests/App.config) queue 884 bytes of silence at 22050 Hz, once.
            ServerFixture.WaitFor(() => StandInEngine.BytesPushed > pushed);
            // After the first silence push, a second of further silence must add nothing for the
            // exact count below to hold.
            Thread.Sleep(1000);
            Assert.Equal(884, StandInEngine.BytesPushed - pushed);
        }

        [Fact]
        public void PauseAndResume_SetTheEnginesMicState()
        {
            Assert.Equal(ok("PAUSE"), server.Send("PUT", "MicState/PAUSE"));
            // PAUSE maps to ResumePending in the engine, and RESUME maps to ResumeRequested.
            Assert.Equal(DgnMicStateConstants.DgnMicStateResumePending, StandInEngine.MicState);
            Assert.Equal(ok("RESUME"), server.Send("PUT", "MicState/RESUME"));
            Assert.Equal(DgnMicStateConstants.DgnMicStateResumeRequested, StandInEngine.MicState);
        }

        [Fact]
        public void SetMicState_RejectsUnknownStates()
        {
            // State names are matched case-sensitively, so lowercase "on" gets 501 and the message
            // quotes the value as sent.
            Assert.Equal(Tuple.Create(HttpStatusCode.NotImplemented, "Invalid Mic state: \"on\""), server.Send("PUT", "MicState/on"));
        }

        [Fact]
        public void ConfigureAudio_SetsTheRateOfTheNextAudioSource()
        {
            Assert.Equal(ok(""), server.Send("PUT", "AudioFormat?channels=1&samplesPerSecond=11025&bitsPerSample=16&endian=Little"));
            micOn();
            Assert.Equal(11025, StandInEngine.SamplesPerSecond);
            // This restores 22050 Hz, which the silence size in
            // AudioGap_PushesOneSilenceBufferPerSilentRun depends on.
            server.Send("PUT", "AudioFormat?channels=1&samplesPerSecond=22050&bitsPerSample=16&endian=Little");
        }

        [Fact]
        public void ConfigureAudio_AcceptsOnlyMono16BitLittleEndian()
        {
            // A format that parses but is unsupported answers NotModified, while an endian value
            // that cannot be parsed answers BadRequest.
            Assert.Equal(HttpStatusCode.NotModified, server.Send("PUT", "AudioFormat?channels=2&samplesPerSecond=22050&bitsPerSample=16&endian=Little").Item1);
            Assert.Equal(HttpStatusCode.NotModified, server.Send("PUT", "AudioFormat?channels=1&samplesPerSecond=22050&bitsPerSample=8&endian=Little").Item1);
            Assert.Equal(HttpStatusCode.NotModified, server.Send("PUT", "AudioFormat?channels=1&samplesPerSecond=22050&bitsPerSample=16&endian=Big").Item1);
            Assert.Equal(HttpStatusCode.BadRequest, server.Send("PUT", "AudioFormat?channels=1&samplesPerSecond=22050&bitsPerSample=16&endian=Middle").Item1);
        }

        [Fact]
        public void OtherDictationSource_MakesTheSpeakerUnusable()
        {
            // With dictation source None, the service reports an empty speaker and refuses to turn
            // the mic on.
            StandInEngine.DictationSource = DgnDictationSourceConstants.DgnDictationSource_None;
            StandInEngine.Speaker = "Alice";
            try
            {
                Assert.Equal(ok(""), server.Send("GET", "Speaker"));
                Assert.Equal(HttpStatusCode.NotModified, server.Send("PUT", "MicState/ON").Item1);
                Assert.False(StandInEngine.IsAudioSourceEnabled);
            }
            finally
            {
                // The speaker is assigned again after the source is restored, so the service
                // reports Alice again for later tests.
                StandInEngine.DictationSource = DgnDictationSourceConstants.DgnDictationSourceLoginDetailWin;
                StandInEngine.Speaker = "Alice";
            }
        }

        [Fact]
        public void EngineGone_AnswersGone_UntilItIsBack()
        {
            micOn();
            // While ConnectEvent is reset, the service reports no speaker and answers Gone. The
            // finally block sets it again even when an assertion fails.
            server.ConnectEvent.Reset();
            try
            {
                ServerFixture.WaitFor(() => server.Send("GET", "Speaker").Item2 == "");
                Assert.Equal(HttpStatusCode.Gone, server.Send("PUT", "MicState/ON").Item1);
                // The engine that comes back is a new one, with no audio source open.
                StandInEngine.IsAudioSourceEnabled = false;
                StandInEngine.MicState = DgnMicStateConstants.DgnMicStateOff;
            }
            finally
            {
                server.ConnectEvent.Set();
            }
            ServerFixture.WaitFor(() => server.Send("GET", "Speaker").Item2 == "Alice");
            // This leaves the mic on with an open audio source, as after micOn, for Dispose to
            // switch off.
            server.Send("PUT", "MicState/ON");
            ServerFixture.WaitFor(() => StandInEngine.IsAudioSourceEnabled);
        }
    }
}
