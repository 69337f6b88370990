// Shared by the stand-in servers (stubs/S2Server, stubs/BrivoServer): an HttpListener on 127.0.0.1
// that answers each request with the text/xml bytes Respond gives for it.
using System;
using System.Net;

namespace Dalladex.Stubs
{
    public abstract class LocalHttpServer
    {
        private readonly HttpListener _listener = new HttpListener();

        protected LocalHttpServer(int port)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            _listener.Start();
            _listener.BeginGetContext(OnRequest, null);
        }

        public void Stop()
        {
            _listener.Close();
        }

        /// <summary>The text/xml answer to one request.</summary>
        protected abstract byte[] Respond(HttpListenerRequest request);

        private void OnRequest(IAsyncResult asyncResult)
        {
            HttpListenerContext context;
            try
            {
                context = _listener.EndGetContext(asyncResult);
                _listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return; // stopped
            }

            byte[] answer = Respond(context.Request);
            context.Response.ContentType = "text/xml";
            context.Response.ContentLength64 = answer.Length;
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }
    }
}
