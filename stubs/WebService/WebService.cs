// Stand-in for the management web service, a server that commands the machines it manages: a
// loopback HTTP server that answers each route (the last segment of the request path: Register,
// Heartbeat, Status, AutoUpdate, FaultCollection, or the name of an update zip) with the body it
// was given for that route, and records every request body it receives. It decides nothing.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace WebServiceStandIn
{
    public class WebService : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentDictionary<string, byte[]> responses = new ConcurrentDictionary<string, byte[]>();
        private readonly ConcurrentQueue<KeyValuePair<string, string>> received = new ConcurrentQueue<KeyValuePair<string, string>>();

        /// <summary>
        /// Listens on a loopback prefix such as http://127.0.0.1:8085/api/.
        /// </summary>
        public WebService(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Raised with the route and body of each request.
        /// </summary>
        public event Action<string, string> Received;

        public void Answer(string route, string body) => Answer(route, Encoding.UTF8.GetBytes(body));

        public void Answer(string route, byte[] body) => responses[route] = body;

        /// <summary>
        /// The bodies received on a route, oldest first.
        /// </summary>
        public List<string> Bodies(string route) => received.Where(r => r.Key == route).Select(r => r.Value).ToList();

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                var route = context.Request.Url.Segments.Last();
                string body;
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    body = reader.ReadToEnd();
                }
                received.Enqueue(new KeyValuePair<string, string>(route, body));
                Received?.Invoke(route, body);

                context.Response.StatusCode = responses.TryGetValue(route, out var answer) ? 200 : 404;
                context.Response.OutputStream.Write(answer ?? new byte[0], 0, answer?.Length ?? 0);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>
        /// WebService.exe PREFIX FOLDER: answers each route with the file of that name in FOLDER and
        /// prints each request it receives until stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            var service = new WebService(args[0]);
            foreach (var file in Directory.GetFiles(args[1]))
            {
                service.Answer(Path.GetFileName(file), File.ReadAllBytes(file));
            }
            service.Received += (route, body) => Console.WriteLine(route + " " + body);
            Console.WriteLine("Listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
