/*
 * The HTTP web service (WCF WebHttp, answers in plain text) that gives each job of the audio client to a
 * caller, relative to the listener's address:
 *   GET  Speaker                     the loaded speaker, "" when none is usable
 *   GET  Speaker/{name}/IsLoaded     True when that speaker is the loaded one, else False
 *   GET  MicState                    ON, OFF, PAUSE, RESUME, DISABLED, SLEEPING or UNKNOWN
 *   PUT  MicState/{state}            state is ON, OFF, PAUSE or RESUME; answers the state after it
 *   PUT  AudioFormat?channels=&samplesPerSecond=&bitsPerSample=&endian=Little|Big
 *   POST AudioData                   the request body is the raw audio
 * A PUT or POST must state its Content-Length, even when it has no body.
 * An SPServiceException reaches the caller as its status code, with its message as the reason
 * phrase and the body. One
 * instance serves every request; Shutdown shuts down the audio client of the last one made.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace DgnSPService
{
    [ServiceContract]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class SPService
    {
        private static ISPAudioClient sAudioClient;
        private ISPAudioClient audioClient;
        private TraceSource tracer;

        public SPService(ISPAudioClient audio_client, TraceSource tracer, AppSettings appSettings)
        {
            this.audioClient = audio_client;
            this.tracer = tracer;
            audioClient.SpeakerChanged_Event += new SpeakerChanged_EventHandler(onSpeakerChanged_Event);
            audioClient.Initialize();
            sAudioClient = audio_client;
        }

        public static void Shutdown()
        {
            ISPAudioClient audio_client = sAudioClient;
            sAudioClient = null;
            if (audio_client != null)
                audio_client.Shutdown();
        }

        [OperationContract]
        [WebGet(UriTemplate = "Speaker")]
        public Stream GetSpeaker()
        {
            return call(() => audioClient.GetSpeaker());
        }

        [OperationContract]
        [WebGet(UriTemplate = "Speaker/{speaker_name}/IsLoaded")]
        public Stream IsSpeakerLoaded(string speaker_name)
        {
            return call(() => audioClient.IsSpeakerLoaded(speaker_name));
        }

        [OperationContract]
        [WebGet(UriTemplate = "MicState")]
        public Stream GetMicState()
        {
            return call(() => audioClient.GetMicState());
        }

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "MicState/{state}")]
        public Stream SetMicState(string state)
        {
            return call(() => audioClient.SetMicState(state));
        }

        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "AudioFormat?channels={channels}&samplesPerSecond={samplesPerSecond}&bitsPerSample={bitsPerSample}&endian={endian}")]
        public Stream ConfigureAudio(int channels, int samplesPerSecond, int bitsPerSample, string endian)
        {
            return call(() =>
            {
                eEndian audio_endian;
                if (!Enum.TryParse(endian, out audio_endian) || !Enum.IsDefined(typeof(eEndian), audio_endian))
                    throw new SPServiceException(HttpStatusCode.BadRequest, "Error: endian must be Little or Big");
                audioClient.ConfigureAudio(channels, samplesPerSecond, bitsPerSample, audio_endian);
                return string.Empty;
            });
        }

        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "AudioData")]
        public Stream PushAudioData(Stream audio_data)
        {
            MemoryStream buffer = new MemoryStream();
            audio_data.CopyTo(buffer);
            return call(() =>
            {
                audioClient.PushAudioData(buffer.ToArray());
                return string.Empty;
            });
        }

        private void onSpeakerChanged_Event(string speaker_name)
        {
            tracer.TraceEvent(TraceEventType.Information, 1, "SPService: Speaker changed to \"{0}\"", speaker_name);
        }

        private Stream call(Func<object> job)
        {
            OutgoingWebResponseContext response = WebOperationContext.Current.OutgoingResponse;
            string answer;
            try
            {
                answer = job().ToString();
            }
            catch (SPServiceException e)
            {
                tracer.TraceEvent(TraceEventType.Warning, 1, "SPService: {0} {1}", (int)e.StatusCode, e.Message);
                response.StatusCode = e.StatusCode;
                response.StatusDescription = e.Message;
                // A 304 answer has no body, so there the message goes in the status line alone.
                answer = e.StatusCode == HttpStatusCode.NotModified ? string.Empty : e.Message;
            }
            response.ContentType = "text/plain; charset=utf-8";
            return new MemoryStream(Encoding.UTF8.GetBytes(answer));
        }
    }
}
