// Stand-in for the Unity engine (not Unity): UnityWebRequest performing the real HTTP request through HttpClient.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] Data;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            Data = data;
        }
    }

    public class DownloadHandler
    {
        internal byte[] Data;

        public string text { get { return Data == null ? "" : Encoding.UTF8.GetString(Data); } }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal volatile bool Finished;

        internal override bool IsDone { get { return Finished; } }
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbPOST = "POST";

        /// <summary>
        /// Unity also has InProgress (0) and DataProcessingError; here result reads as 0, which has
        /// no name, until the request ends.
        /// </summary>
        public enum Result
        {
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3
        }

        static readonly HttpClient Http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly string _url;
        readonly string _method;
        readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        CancellationTokenSource _cts;

        public UnityWebRequest(string url, string method)
        {
            _url = url;
            _method = method;
        }

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds; 0 waits without limit.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        public void SetRequestHeader(string name, string value)
        {
            _headers.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>
        /// Starts the request; the operation is done when the answer (any status) has been read or the
        /// request failed. The body is kept whatever the status.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            // A second call starts another request without a check, unlike Unity, which refuses to
            // send a request twice.
            _cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            var token = _cts.Token;
            var msg = new HttpRequestMessage(new HttpMethod(_method), _url);
            if (uploadHandler != null) msg.Content = new ByteArrayContent(uploadHandler.Data ?? new byte[0]);
            foreach (var h in _headers)
            {
                if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value) && msg.Content != null)
                    msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            var download = downloadHandler;
            Task.Run(async () =>
            {
                try
                {
                    using (var resp = await Http.SendAsync(msg, token))
                    {
                        var body = await resp.Content.ReadAsByteArrayAsync(token);
                        if (download != null) download.Data = body;
                        if (resp.IsSuccessStatusCode)
                        {
                            result = Result.Success;
                        }
                        else
                        {
                            result = Result.ProtocolError;
                            error = "HTTP/1.1 " + (int)resp.StatusCode + " " + resp.ReasonPhrase;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    result = Result.ConnectionError;
                    error = "Request timeout";
                }
                catch (Exception)
                {
                    result = Result.ConnectionError;
                    error = "Cannot connect to destination host";
                }
                finally
                {
                    msg.Dispose();
                    op.Finished = true;
                }
            });
            return op;
        }

        /// <summary>Aborts a request still in flight.</summary>
        public void Dispose()
        {
            if (_cts == null) return;
            _cts.Cancel();
            _cts.Dispose();
            _cts = null;
        }
    }
}
