/*
 * Serves HTTP requests on the given listener prefixes by passing each request to a responder
 * function and writing the returned string back as UTF-8 with permissive CORS headers. The
 * listener starts in the constructor, Run moves the accept loop to a thread-pool thread, and Stop
 * closes the listener, which ends that loop.
 */
using log4net;
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace HorizonShippingApp
{
    /// <summary>
    /// WebSever Embedded in the application that provides an interface
    /// to the HorizonSippingWeb or any browser extension
    /// </summary>
    public class WebServer
    {
        private readonly Func<HttpListenerRequest, string> _responderMethod;
        private readonly HttpListener _listener = new HttpListener();
        private ILog logger = LogManager.GetLogger(typeof(WebServer));

        public WebServer(string[] prefixes, Func<HttpListenerRequest, string> method)
        {
            if (!HttpListener.IsSupported)
                throw new NotSupportedException(
                    "Needs Windows XP SP2, Server 2003 or later.");

            // At least one prefix and a responder are required; Start is called last, so a prefix
            // that cannot be bound makes the constructor throw.
            if (prefixes == null || prefixes.Length == 0)
                throw new ArgumentException("prefixes");

            if (method == null)
                throw new ArgumentException("method");

            foreach (string s in prefixes)
                _listener.Prefixes.Add(s);

            _responderMethod = method;
            _listener.Start();
        }

        public WebServer(Func<HttpListenerRequest, string> method, params string[] prefixes)
           : this(prefixes, method) { }

        public void Run()
        {
            ThreadPool.QueueUserWorkItem((o) =>
            {
                logger.Info("Webserver running...");
                try
                {
                    // GetContext blocks until a request arrives; each request is then handled on
                    // its own pool thread so a slow responder does not hold up accepting the next
                    // one.
                    while (_listener.IsListening)
                    {
                        ThreadPool.QueueUserWorkItem((c) =>
                        {
                            var ctx = c as HttpListenerContext;
                            try
                            {
                                HttpListenerResponse response = ctx.Response;
                                // Any origin and header are allowed so browser pages and
                                // extensions on other origins can call the server.
                                response.AppendHeader("Access-Control-Allow-Origin", "*");
                                response.AddHeader("Access-Control-Allow-Headers", "*");
                                string responseString = _responderMethod(ctx.Request);
                                // A null responder result makes GetBytes throw; the error is
                                // logged and the stream is still closed below.
                                var buf =  Encoding.UTF8.GetBytes(responseString);
                                ctx.Response.ContentLength64 = buf.Length;
                                ctx.Response.OutputStream.Write(buf, 0, buf.Length);
                            }
                            catch (Exception e)
                            {
                                logger.Error("Error while sending response", e);
                            }
                            finally
                            {
                                // always close the stream
                                ctx.Response.OutputStream.Close();
                            }
                        }, _listener.GetContext());
                    }
                }
                catch (Exception e) {
                    // Stopping the listener makes the pending GetContext throw, so a normal
                    // shutdown is also logged here.
                    logger.Error("Error communicating with webserver", e);
                }
            });
        }
        
        public void Stop()
        {
            // Stop halts listening and Close then releases the listener's resources.
            _listener.Stop();
            _listener.Close();
        }
    }
}
