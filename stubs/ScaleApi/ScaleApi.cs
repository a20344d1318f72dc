// Stand-in for the Horizon shipping API server, which can't be had here. A PUT with the right Basic
// credentials keeps its body under its path and prints both; a GET answers what was last kept there.
// Usage: mono ScaleApi.exe [prefix] [user name] [password]; the defaults match src/App.config.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace ScaleApi
{
    public class ScaleApiServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> kept = new Dictionary<string, string>();
        private readonly string authorization;

        public event Action<string, string> Kept;

        public ScaleApiServer(string prefix, string userName, string password)
        {
            authorization = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(userName + ":" + password));
            listener.Prefixes.Add(prefix);
            listener.Start();
        }

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://localhost:8090/";
            var server = new ScaleApiServer(prefix, args.Length > 1 ? args[1] : "horizon", args.Length > 2 ? args[2] : "scale");
            server.Kept += (path, body) => Console.WriteLine("PUT {0} {1}", path, body);
            Console.WriteLine("Scale API stand-in listening at " + prefix);
            server.Serve();
        }

        public void Serve()
        {
            try
            {
                while (listener.IsListening)
                    Answer(listener.GetContext());
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException) { }
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Answer(HttpListenerContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            string body;
            lock (kept)
            {
                if (context.Request.HttpMethod != "PUT")
                {
                    if (!kept.TryGetValue(path, out body))
                        context.Response.StatusCode = 404;
                }
                else if (context.Request.Headers["Authorization"] != authorization)
                {
                    context.Response.StatusCode = 401;
                    context.Response.AddHeader("WWW-Authenticate", "Basic");
                    body = null;
                }
                else
                {
                    body = kept[path] = new StreamReader(context.Request.InputStream).ReadToEnd();
                    if (Kept != null)
                        Kept(path, body);
                }
            }
            var buffer = Encoding.UTF8.GetBytes(body ?? "");
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            context.Response.Close();
        }
    }
}
