using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Interop.DNSSDK;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DNSSPServer.Tests
{
    /// <summary>
    /// The program as it runs in console mode: sync objects, then the web server thread, with the
    /// stand-in engine alive (its connect event signaled) and speaker Alice loaded.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string ConnectEventName = "Dragon NaturallySpeaking 1.0 -> SP Server Connect";
        /// <summary>
        /// Created signaled, so the server sees a live engine until Dispose closes it.
        /// </summary>
        public readonly EventWaitHandle ConnectEvent = new EventWaitHandle(true, EventResetMode.ManualReset, ConnectEventName);
        readonly HttpClient http = new HttpClient { BaseAddress = new Uri("http://localhost:18080/DgnSPService/") };
        readonly SyncMgr syncMgr = new SyncMgr();
        readonly WebServerThread server;
        readonly Thread thread;

        public ServerFixture()
        {
            Environment.SetEnvironmentVariable("TEMP", NewTempFolder());
            // Both are set before the server thread starts, so its first answers see this speaker
            // and dictation source.
            StandInEngine.Speaker = "Alice";
            StandInEngine.DictationSource = DgnDictationSourceConstants.DgnDictationSourceLoginDetailWin;
            syncMgr.GetSyncObjects();
            server = new WebServerThread(true);
            thread = new Thread(server.Run);
            thread.Start();
            // Until the listener opens, the request fails with an AggregateException, which holds
            // counts as not yet.
            WaitFor(() => Send("GET", "Speaker").Item2 == "Alice");
        }

        public Tuple<HttpStatusCode, string> Send(string method, string path, byte[] body = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), path);
            // Every PUT or POST carries content, even an empty one, so Content-Length is always
            // sent, as SPService requires.
            if (method != "GET")
            {
                request.Content = new ByteArrayContent(body ?? new byte[0]);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            }
            using (HttpResponseMessage response = http.SendAsync(request).Result)
            {
                return Tuple.Create(response.StatusCode, response.Content.ReadAsStringAsync().Result);
            }
        }

        public static string NewTempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static void WaitFor(Func<bool> condition, int timeout_ms = 6000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!holds(condition))
            {
                // Polls every 50 ms and fails the test once 6000 ms pass by default.
                Assert.True(watch.ElapsedMilliseconds < timeout_ms, "timed out");
                Thread.Sleep(50);
            }
        }

        static bool holds(Func<bool> condition)
        {
            try
            {
                return condition();
            }
            catch (AggregateException) // the server is not listening yet
            {
                return false;
            }
        }

        public void Dispose()
        {
            // The server is stopped and its thread joined before the sync objects and the connect
            // event are released.
            server.Stop();
            thread.Join();
            syncMgr.Dispose();
            ConnectEvent.Close();
            http.Dispose();
        }
    }
}
