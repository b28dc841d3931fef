/*
 * What the web service asks of the audio client that stands between it and the dictation engine,
 * and the error a job reports to the HTTP caller as a status code and message.
 */
using System;
using System.Net;

namespace DgnSPService
{
    public enum eEndian
    {
        Little,
        Big,
    }

    public delegate void SpeakerChanged_EventHandler(string speaker_name);

    public interface ISPAudioClient
    {
        void Initialize();
        string GetSpeaker();
        bool IsSpeakerLoaded(string speaker_name);
        string GetMicState();
        string SetMicState(string newState);
        void ConfigureAudio(int Channels, int SamplesPerSecond, int BitsPerSample, eEndian Endian);
        void PushAudioData(byte[] buffer);
        event SpeakerChanged_EventHandler SpeakerChanged_Event;
        void Shutdown();
    }

    public class SPServiceException : Exception
    {
        private HttpStatusCode statusCode;

        public SPServiceException(HttpStatusCode status_code, string message)
            : base(message)
        {
            statusCode = status_code;
        }

        public HttpStatusCode StatusCode
        {
            get { return statusCode; }
        }
    }
}
