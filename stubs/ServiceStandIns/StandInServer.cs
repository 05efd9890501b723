// Stand-in host for the tests: one HttpListener on 127.0.0.1 that hands each request to the
// service stand-ins (Microsoft sign-in and Graph, Google sign-in, Calendar and Tasks). The
// program reaches it through MINENIX_SERVICE_ORIGIN; it is never part of the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace ServiceStandIns
{
    /// <summary>One stand-in service; answers the requests whose path it knows.</summary>
    public interface IStandInService
    {
        bool TryHandle(StandInRequest request);
    }

    public sealed class StandInRequest
    {
        public HttpListenerContext Context;
        public string Method;
        public string Path;
        public string Body;

        public string Query(string name)
        {
            return Context.Request.QueryString[name];
        }

        /// <summary>Form fields of an application/x-www-form-urlencoded body.</summary>
        public Dictionary<string, string> Form()
        {
            Dictionary<string, string> form = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string pair in (Body ?? "").Split('&'))
            {
                if (pair.Length == 0) continue;
                int equals = pair.IndexOf('=');
                string key = Uri.UnescapeDataString((equals < 0 ? pair : pair.Substring(0, equals)).Replace('+', ' '));
                form[key] = equals < 0 ? "" : Uri.UnescapeDataString(pair.Substring(equals + 1).Replace('+', ' '));
            }
            return form;
        }

        public string Header(string name)
        {
            return Context.Request.Headers[name];
        }

        public void Reply(int status, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
            Context.Response.StatusCode = status;
            if (contentType != null) Context.Response.ContentType = contentType;
            Context.Response.ContentLength64 = bytes.Length;
            Context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            Context.Response.Close();
        }

        public void Json(int status, string json)
        {
            Reply(status, "application/json; charset=utf-8", json);
        }

        public void Redirect(string location)
        {
            Context.Response.StatusCode = 302;
            Context.Response.RedirectLocation = location;
            Context.Response.Close();
        }
    }

    public sealed class StandInServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly List<IStandInService> services;

        /// <summary>Listens on origin, e.g. http://127.0.0.1:5000.</summary>
        public StandInServer(string origin, params IStandInService[] services)
        {
            this.services = new List<IStandInService>(services);
            Origin = origin.TrimEnd('/');
            listener.Prefixes.Add(Origin + "/");
            listener.Start();
            Task.Run(Loop);
        }

        public string Origin { get; private set; }

        public void Add(IStandInService service)
        {
            lock (services) services.Add(service);
        }

        private async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; }
                Handle(context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            StandInRequest request = new StandInRequest { Context = context, Method = context.Request.HttpMethod, Path = context.Request.Url.AbsolutePath };
            try
            {
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    request.Body = reader.ReadToEnd();
                IStandInService[] current;
                lock (services) current = services.ToArray();
                foreach (IStandInService service in current)
                    lock (service)
                        if (service.TryHandle(request)) return;
                request.Json(404, "{\"error\":{\"code\":\"NotFound\",\"message\":\"no such path: " + request.Path + "\"}}");
            }
            catch (Exception ex)
            {
                try { request.Json(500, "{\"error\":{\"code\":\"StandInFailure\",\"message\":\"" + ex.GetType().Name + "\"}}"); }
                catch (Exception) { }
            }
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); }
            catch (Exception) { }
        }
    }
}
