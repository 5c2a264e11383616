// A plain stand-in for the Unity engine: UnityWebRequest and its handlers, doing real HTTP through .NET's HttpClient.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        CancellationTokenSource cancel;
        volatile bool done;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        {
            this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
        }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer(), null);

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone => done;

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var request = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler != null)
            {
                request.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
                request.Content.Headers.TryAddWithoutValidation("Content-Type", headers.TryGetValue("Content-Type", out var type) ? type : uploadHandler.contentType);
            }
            foreach (var h in headers)
                if (!h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) request.Headers.TryAddWithoutValidation(h.Key, h.Value);
            cancel = new CancellationTokenSource();
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            var token = cancel.Token;
            Task.Run(async () =>
            {
                // Every failure other than a timeout or cancel is reported as "Cannot connect to
                // destination host"; Unity distinguishes more, such as "Cannot resolve destination
                // host" for a failed name lookup.
                long code = 0; byte[] body = null; string reason = null, failure = null;
                try
                {
                    using var response = await client.SendAsync(request, token);
                    body = await response.Content.ReadAsByteArrayAsync(token);
                    code = (long)response.StatusCode; reason = response.ReasonPhrase;
                }
                catch (Exception e) { failure = e is OperationCanceledException ? "Request timeout" : "Cannot connect to destination host"; }
                lock (headers)
                {
                    if (done) return;
                    responseCode = failure == null ? code : 0;
                    if (failure == null) downloadHandler?.Receive(body);
                    if (failure != null) { result = Result.ConnectionError; error = failure; }
                    else if (code >= 400) { result = Result.ProtocolError; error = "HTTP/1.1 " + code + " " + reason; }
                    else if ((error = downloadHandler?.Check()) != null) result = Result.DataProcessingError;
                    else result = Result.Success;
                    done = true;
                }
            });
            return new UnityWebRequestAsyncOperation(this);
        }

        // As in Unity, an abort ends the request at once: ConnectionError, "Request aborted".
        public void Abort()
        {
            lock (headers) { if (done) return; result = Result.ConnectionError; error = "Request aborted"; responseCode = 0; done = true; }
            cancel?.Cancel();
        }
        public void Dispose() { Abort(); }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public UnityWebRequest webRequest { get; }
        public override bool isDone => webRequest.isDone;
    }

    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; private set; }
        public string text => data == null ? "" : Encoding.UTF8.GetString(data);
        internal void Receive(byte[] body) => data = body;
        internal virtual string Check() => null;
        public void Dispose() { }
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class DownloadHandlerTexture : DownloadHandler
    {
        Texture2D content;
        public DownloadHandlerTexture() { }
        /// <summary>
        /// The readable flag is ignored, and texture decodes data only on its first read; in Unity
        /// a non-readable texture's pixels cannot be read back from script.
        /// </summary>
        public DownloadHandlerTexture(bool readable) { }
        public Texture2D texture
        {
            get
            {
                if (content == null && data != null) { content = new Texture2D(2, 2); if (!content.LoadImage(data)) content = null; }
                return content;
            }
        }
        internal override string Check()
        {
            var d = data;
            bool png = d != null && d.Length > 8 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G';
            bool jpeg = d != null && d.Length > 2 && d[0] == 0xFF && d[1] == 0xD8;
            return png || jpeg ? null : "Failed to decode texture";
        }
        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?.texture;
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; } = "application/octet-stream";
        public void Dispose() { }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, false);
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) => new UnityWebRequest(uri, "GET", new DownloadHandlerTexture(!nonReadable), null);
    }
}
