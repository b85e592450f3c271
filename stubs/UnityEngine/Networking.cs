// Stand-in for UnityWebRequest (not Unity's code): file:// reads the local file; http and https go over HTTP.
// Where GAME_SERVER is set (e.g. http://127.0.0.1:5080), a request's scheme, host and port are replaced by it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public sealed class WWWForm
    {
        internal readonly List<(string name, string value)> fields = new List<(string, string)>();
        internal readonly List<(string name, byte[] data, string fileName)> files = new List<(string, byte[], string)>();
        public void AddField(string fieldName, string value) => fields.Add((fieldName, value));
        public void AddBinaryData(string fieldName, byte[] contents, string fileName) => files.Add((fieldName, contents, fileName));

        internal HttpContent Content()
        {
            if (files.Count == 0) return new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.name, f.value)));
            MultipartFormDataContent multipart = new MultipartFormDataContent();
            foreach (var f in fields) multipart.Add(new StringContent(f.value), f.name);
            foreach (var f in files) multipart.Add(new ByteArrayContent(f.data), f.name, f.fileName);
            return multipart;
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; protected set; } = new byte[0];
        public string text => System.Text.Encoding.UTF8.GetString(data);
        internal virtual void Receive(byte[] body, UnityWebRequest request) => data = body;
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        public DownloadHandlerFile(string path) { this.path = path; }
        internal override void Receive(byte[] body, UnityWebRequest request)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllBytes(path, body);
        }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        public AudioClip audioClip { get; private set; }
        /// <summary>
        /// The URL and AudioType are ignored, so every body is decoded as MP3. A WAV or Ogg
        /// download ends in DataProcessingError, where Unity would decode it by its type.
        /// </summary>
        public DownloadHandlerAudioClip(string url, AudioType audioType) { }
        internal override void Receive(byte[] body, UnityWebRequest request)
        {
            data = body;
            try { audioClip = AudioClip.FromMp3(body, Path.GetFileNameWithoutExtension(request.url)); }
            catch (Exception e) { request.Fail(UnityWebRequest.Result.DataProcessingError, "Failed to decode audio: " + e.Message); }
        }
        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).audioClip;
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        /// <summary>
        /// Every request here shares a 30-second limit. Unity's default timeout of 0 means no
        /// limit. A request that runs out of time throws inside Send and becomes ConnectionError.
        /// </summary>
        static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        public string url { get; set; }
        public string method { get; set; } = "GET";
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandlerBuffer();
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone { get; private set; }
        WWWForm form;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET");
        public static UnityWebRequest Post(string uri, WWWForm formData) => new UnityWebRequest(uri, "POST") { form = formData };

        internal void Fail(Result r, string message) { result = r; error = message; }

        /// <summary>Makes the request at once; the operation it returns is done.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            result = Result.Success;
            try
            {
                if (url.StartsWith("file://")) ReadFile();
                else SendHttp();
            }
            catch (Exception e) { Fail(Result.ConnectionError, e.Message); }
            isDone = true;
            return new UnityWebRequestAsyncOperation { webRequest = this, isDone = true };
        }

        void ReadFile()
        {
            string path = Uri.UnescapeDataString(url.Substring("file://".Length));
            while (path.StartsWith("//")) path = path.Substring(1);
            if (!File.Exists(path)) { Fail(Result.ConnectionError, "Cannot connect to destination host"); return; }
            downloadHandler.Receive(File.ReadAllBytes(path), this);
        }

        void SendHttp()
        {
            Uri target = new Uri(url);
            string server = Environment.GetEnvironmentVariable("GAME_SERVER");
            if (!string.IsNullOrEmpty(server)) target = new Uri(new Uri(server), target.PathAndQuery);
            HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), target);
            if (form != null) message.Content = form.Content();
            HttpResponseMessage response;
            try { response = http.Send(message); }
            catch (Exception) { Fail(Result.ConnectionError, "Cannot connect to destination host"); return; }
            if (!response.IsSuccessStatusCode) { Fail(Result.ProtocolError, $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}"); return; }
            downloadHandler.Receive(response.Content.ReadAsByteArrayAsync().Result, this);
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
