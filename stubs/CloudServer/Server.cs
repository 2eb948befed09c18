// Stand-in of the product's cloud API: listens on 127.0.0.1, reads the form (url-encoded or
// multipart) of {domain}api/{version}/{method}, finds the user by the "ticket" field and answers
// with the envelope {"code", "message", "data"} (code 0 = success; 4xx/5xx like HTTP).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    /// <summary>
    /// An answer other than success: code and message go into the envelope.
    /// </summary>
    public class ApiException : Exception
    {
        public readonly int Code;

        public ApiException(int code, string message) : base(message)
        {
            Code = code;
        }
    }

    public class Request
    {
        public string Method;
        public readonly Dictionary<string, List<string>> Form = new Dictionary<string, List<string>>();
        public User User;

        public string this[string key] => Form.TryGetValue(key, out var values) ? values[0] : null;

        public List<string> All(string key) => Form.TryGetValue(key, out var values) ? values : new List<string>();

        public string Need(string key)
        {
            var value = this[key];
            if (string.IsNullOrEmpty(value))
                throw new ApiException(400, key + " is missing");
            return value;
        }

        public int Int(string key, int otherwise)
        {
            return int.TryParse(this[key], out var value) ? value : otherwise;
        }

        public void Add(string key, string value)
        {
            if (!Form.TryGetValue(key, out var values))
                Form[key] = values = new List<string>();
            values.Add(value);
        }
    }

    public class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, Func<Request, JToken>> methods = new Dictionary<string, Func<Request, JToken>>();
        public readonly Store Store;
        public readonly string Url;

        public Server(int port, string dataDir)
        {
            Url = "http://127.0.0.1:" + port + "/";
            Store = new Store(dataDir, Url);
            listener.Prefixes.Add(Url);
            Account.Register(this);
            Projects.Register(this);
            Markers.Register(this);
            Integrations.Register(this);
        }

        public void On(string method, Func<Request, JToken> handler)
        {
            methods[method] = handler;
        }

        public void Start()
        {
            listener.Start();
            new Thread(loop) { IsBackground = true, Name = "CloudServer" }.Start();
        }

        void loop()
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
                ThreadPool.QueueUserWorkItem(_ => handle(context));
            }
        }

        void handle(HttpListenerContext context)
        {
            var reply = new JObject();
            try
            {
                if (Integrations.Serve(Store, context))
                    return;
                var request = read(context.Request);
                Func<Request, JToken> handler;
                if (!methods.TryGetValue(request.Method, out handler))
                    throw new ApiException(400, "unknown method " + request.Method);
                JToken data;
                lock (Store)
                {
                    request.User = Store.UserOfTicket(request["ticket"]);
                    if (request.User == null && request.Method != "userLogin" && request.Method != "forgeLoggedIn")
                        throw new ApiException(401, "ticket is missing or invalid");
                    data = handler(request);
                }
                reply["code"] = 0;
                reply["message"] = "";
                reply["data"] = data ?? new JObject();
            }
            catch (ApiException e)
            {
                reply["code"] = e.Code;
                reply["message"] = e.Message;
            }
            catch (Exception e)
            {
                reply["code"] = 500;
                reply["message"] = e.Message;
                Console.Error.WriteLine(e);
            }
            try
            {
                var bytes = Encoding.UTF8.GetBytes(reply.ToString(Newtonsoft.Json.Formatting.None));
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
            }
        }

        static Request read(HttpListenerRequest http)
        {
            var request = new Request();
            var segments = http.Url.AbsolutePath.Trim('/').Split('/');
            request.Method = segments[segments.Length - 1];
            parseUrlEncoded(request, http.Url.Query.TrimStart('?'));
            if (!http.HasEntityBody)
                return request;
            byte[] body;
            using (var memory = new MemoryStream())
            {
                http.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }
            var type = http.ContentType ?? "";
            int b = type.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (type.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) && b > 0)
                parseMultipart(request, body, type.Substring(b + 9).Trim('"'));
            else
                parseUrlEncoded(request, Encoding.UTF8.GetString(body));
            return request;
        }

        static void parseUrlEncoded(Request request, string s)
        {
            foreach (var pair in s.Split('&'))
            {
                if (pair.Length == 0)
                    continue;
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                request.Add(Uri.UnescapeDataString(key.Replace('+', ' ')), Uri.UnescapeDataString(value.Replace('+', ' ')));
            }
        }

        static void parseMultipart(Request request, byte[] body, string boundary)
        {
            var latin = Encoding.GetEncoding(28591);
            var text = latin.GetString(body);
            var delimiter = "--" + boundary;
            int pos = text.IndexOf(delimiter, StringComparison.Ordinal);
            while (pos >= 0)
            {
                int start = pos + delimiter.Length;
                if (text.Length >= start + 2 && text.Substring(start, 2) == "--")
                    break;
                int next = text.IndexOf(delimiter, start, StringComparison.Ordinal);
                if (next < 0)
                    break;
                int headerEnd = text.IndexOf("\r\n\r\n", start, StringComparison.Ordinal);
                var headers = text.Substring(start, headerEnd - start);
                int contentStart = headerEnd + 4;
                int contentLength = next - 2 - contentStart;
                string name = headerValue(headers, "name"), filename = headerValue(headers, "filename");
                if (filename == null)
                    request.Add(name, Encoding.UTF8.GetString(body, contentStart, contentLength));
                pos = next;
            }
        }

        static string headerValue(string headers, string key)
        {
            var token = " " + key + "=\"";
            int i = headers.IndexOf(token, StringComparison.Ordinal);
            if (i < 0)
                return null;
            i += token.Length;
            return headers.Substring(i, headers.IndexOf('"', i) - i);
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
