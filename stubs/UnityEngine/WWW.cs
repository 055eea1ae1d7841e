// Stand-in for the Unity engine, which is not on these machines and is not rebuilt: only the
// members ZalvaNo calls, each doing the plain thing. WWW reads file:// and http:// URLs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>
    /// Downloads in the background; a coroutine that yields it waits until it is done.
    /// </summary>
    public class WWW : CustomYieldInstruction, IDisposable
    {
        private static readonly HttpClient client = new HttpClient();

        private readonly CancellationTokenSource cancel = new CancellationTokenSource();

        private readonly Task<byte[]> download;

        public WWW(string url) : this(url, null)
        {
        }

        public WWW(string url, WWWForm form)
        {
            download = Task.Run(() => Fetch(url, form, cancel.Token));
        }

        private static async Task<byte[]> Fetch(string url, WWWForm form, CancellationToken token)
        {
            if (url.StartsWith("file://", StringComparison.Ordinal))
            {
                return await File.ReadAllBytesAsync("/" + url.Substring("file://".Length).TrimStart('/'), token);
            }
            HttpResponseMessage response = form == null
                ? await client.GetAsync(url, token)
                : await client.PostAsync(url, new FormUrlEncodedContent(form.fields), token);
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception((int)response.StatusCode + " " + response.ReasonPhrase);
            }
            return await response.Content.ReadAsByteArrayAsync(token);
        }

        public bool isDone
        {
            get { return download.IsCompleted; }
        }

        public override bool keepWaiting
        {
            get { return !isDone; }
        }

        /// <summary>
        /// Null on success, else what went wrong.
        /// </summary>
        public string error
        {
            get { return download.IsFaulted ? download.Exception.InnerException.Message : download.IsCanceled ? "Aborted" : null; }
        }

        public byte[] bytes
        {
            get { return error == null ? download.Result : null; }
        }

        public string text
        {
            get { return Encoding.UTF8.GetString(bytes); }
        }

        public Texture2D texture
        {
            get { return new Texture2D(); }
        }

        public AssetBundle assetBundle
        {
            get { return AssetBundle.LoadFromMemory(bytes); }
        }

        public void Dispose()
        {
            cancel.Cancel();
        }
    }

    /// <summary>
    /// Fields sent as a url-encoded POST.
    /// </summary>
    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value)
        {
            fields.Add(new KeyValuePair<string, string>(fieldName, value));
        }
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
    }

    /// <summary>
    /// Nothing is decoded or drawn.
    /// </summary>
    public class Texture2D : Object
    {
        public TextureWrapMode wrapMode { get; set; }
    }
}
