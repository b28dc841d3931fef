/*
 * Hosts the one SPService instance at the settings' WebListenerUri over WebHttp, accepting request
 * bodies up to the configured maximum received message size.
 */
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace DgnSPService
{
    /// <summary>
    /// Hosts the one SPService object for every request. start must run before requests are served,
    /// and stop can be called whether or not start ran.
    /// </summary>
    public class SPWebServer
    {
        private SPService service;
        private TraceSource tracer;
        private AppSettings appSettings;
        private WebServiceHost host;

        public SPWebServer(SPService service, TraceSource tracer, AppSettings appSettings)
        {
            this.service = service;
            this.tracer = tracer;
            this.appSettings = appSettings;
        }

        public void start()
        {
            // Both limits take the same setting, 1048576 bytes by default, so an AudioData POST
            // with a larger body is rejected by WCF before PushAudioData runs.
            WebHttpBinding binding = new WebHttpBinding();
            binding.MaxReceivedMessageSize = appSettings.WebListenerMaxClientBytes;
            binding.MaxBufferSize = appSettings.WebListenerMaxClientBytes;

            // The host is given the object, not the type, so every request reaches this instance;
            // SPService's InstanceContextMode.Single is what allows that.
            host = new WebServiceHost(service, appSettings.WebListenerUri);
            // The empty relative address puts the endpoint at WebListenerUri itself, so Speaker,
            // MicState and the other templates resolve against it.
            host.AddServiceEndpoint(typeof(SPService), binding, "");
            host.Open();
            tracer.TraceEvent(TraceEventType.Information, 1, "SPWebServer: Listening at {0}", appSettings.WebListenerUri);
        }

        public void stop()
        {
            // host is null before start or after an earlier stop, so a second stop only writes the
            // trace line again.
            if (host != null)
            {
                host.Close();
                host = null;
            }
            tracer.TraceEvent(TraceEventType.Information, 1, "SPWebServer: Stopped");
        }
    }
}
