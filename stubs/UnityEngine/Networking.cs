// Stand-in for Unity's UnityEngine.Networking (UnityWebRequest, download handlers) and WWWForm: real HTTP on a
// pool thread, the answer handed to the main thread at the start of a frame. The setting SUKIMA_SERVER replaces
// the scheme and host of every URL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Builds form bodies and HTTP requests. Send copies the method and headers, performs the
    /// request on a pool thread and posts the result back through Engine.Post. Status, error, body
    /// and the operation's isDone are therefore set only when a later frame runs the queued action.
    /// </summary>
    public class WWWForm
    {
        private readonly List<string> fields = new List<string>();

        public byte[] data => Encoding.UTF8.GetBytes(string.Join("&", this.fields.ToArray()));

        public void AddField(string fieldName, string value) => this.fields.Add(Uri.EscapeDataString(fieldName) + "=" + Uri.EscapeDataString(value ?? ""));
        public void AddField(string fieldName, int i) => this.AddField(fieldName, i.ToString());
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => this.data == null ? null : Encoding.UTF8.GetString(this.data);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    /// <summary>Hands the downloaded bytes back as an AssetBundle named after the URL's last path segment.</summary>
    public sealed class DownloadHandlerAssetBundle : DownloadHandler
    {
        private readonly string url;
        private AssetBundle bundle;

        /// <summary>
        /// The crc is ignored, whereas Unity checks a downloaded bundle against a nonzero crc.
        /// </summary>
        public DownloadHandlerAssetBundle(string url, uint crc)
        {
            this.url = url;
        }

        public AssetBundle assetBundle => this.bundle ?? (this.data == null ? null : this.bundle = new AssetBundle
        {
            name = this.url.Split('?')[0].Substring(this.url.Split('?')[0].LastIndexOf('/') + 1),
            bytes = this.data,
        });
    }

    /// <summary>An HTTP request; Send starts it, isDone/responseCode/error/downloadHandler tell the outcome.</summary>
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        private byte[] body;
        private AsyncOperation operation;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }

        /// <summary>The HTTP status code; 0 when there was no answer.</summary>
        public long responseCode { get; private set; }

        /// <summary>Null for a 2xx answer, else what went wrong.</summary>
        public string error { get; private set; }

        public bool isDone { get; private set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };

        public static UnityWebRequest Post(string uri, WWWForm form)
        {
            UnityWebRequest request = new UnityWebRequest(uri, kHttpVerbPOST) { downloadHandler = new DownloadHandlerBuffer(), body = form.data };
            request.headers["Content-Type"] = "application/x-www-form-urlencoded";
            return request;
        }

        public static UnityWebRequest GetAssetBundle(string uri) => new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerAssetBundle(uri, 0u) };

        public void SetRequestHeader(string name, string value) => this.headers[name] = value;

        /// <summary>Starts the request on a pool thread; the operation is done once a frame has taken the answer.</summary>
        public AsyncOperation Send()
        {
            if (this.operation == null)
            {
                this.operation = new AsyncOperation();
                string server = Environment.GetEnvironmentVariable("SUKIMA_SERVER");
                string target = string.IsNullOrEmpty(server) ? this.url : server.TrimEnd('/') + new Uri(this.url).PathAndQuery;
                string verb = this.method;
                Dictionary<string, string> sent = new Dictionary<string, string>(this.headers);
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    Answer answer = Perform(target, verb, sent, this.body);
                    Engine.Post(() => this.Complete(answer));
                });
            }

            return this.operation;
        }

        /// <summary>
        /// Dispose does nothing here, whereas Unity frees the request's native resources and
        /// handlers.
        /// </summary>
        public void Dispose()
        {
        }

        private void Complete(Answer answer)
        {
            this.responseCode = answer.code;
            this.error = answer.error;
            if (this.downloadHandler != null)
            {
                this.downloadHandler.data = answer.body;
            }

            this.isDone = this.operation.isDone = true;
        }

        private static Answer Perform(string url, string method, Dictionary<string, string> headers, byte[] body)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                // Requests give up after 30 seconds here, while a UnityWebRequest has no timeout
                // unless one is set.
                request.Timeout = 30000;
                foreach (KeyValuePair<string, string> h in headers)
                {
                    if (h.Key.ToLowerInvariant() == "content-type")
                    {
                        request.ContentType = h.Value;
                    }
                    else
                    {
                        request.Headers[h.Key] = h.Value;
                    }
                }

                if (body != null && method != kHttpVerbGET)
                {
                    request.ContentLength = body.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    return Read(response);
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                using (response)
                {
                    return Read(response);
                }
            }
            catch (Exception e)
            {
                return new Answer { error = e.Message, body = new byte[0] };
            }
        }

        private static Answer Read(HttpWebResponse response)
        {
            MemoryStream buffer = new MemoryStream();
            using (Stream stream = response.GetResponseStream())
            {
                byte[] chunk = new byte[8192];
                for (int n; (n = stream.Read(chunk, 0, chunk.Length)) > 0;)
                {
                    buffer.Write(chunk, 0, n);
                }
            }

            int code = (int)response.StatusCode;
            string error = code >= 200 && code < 300 ? null : "HTTP/1.1 " + code + " " + response.StatusDescription;
            return new Answer { code = code, body = buffer.ToArray(), error = error };
        }

        private sealed class Answer
        {
            public long code;
            public string error;
            public byte[] body;
        }
    }
}
