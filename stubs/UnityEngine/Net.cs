// Part of the engine stand-in (a plain stand-in for the game engine, not the engine):
// WWW and WWWForm. A request is real: it runs on a worker thread (HTTP GET, or POST of a
// form; file:// reads the file) that touches no engine object; the result is published when
// complete.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace UnityEngine
{
    public class WWW : IDisposable
    {
        private const string Forbidden = "@&;:<>=?\"'/\\!#%+$,{}|^[]`";
        private readonly string m_Url;
        // Written by the worker before m_Done is set.
        private byte[] m_Bytes;
        private string m_Error;
        private volatile bool m_Done;
        private volatile bool m_Disposed;
        private long m_Downloaded;
        private long m_Total = -1;
        private volatile HttpWebRequest m_Request;

        public WWW(string url) : this(url, null)
        {
        }

        public WWW(string url, WWWForm form)
        {
            m_Url = url;
            byte[] post = form != null ? form.Encode() : null;
            var worker = new Thread(() => Fetch(post));
            worker.IsBackground = true;
            worker.Name = "WWW " + url;
            worker.Start();
        }

        public string url => m_Url;
        public bool isDone => m_Done;

        // null on success; the failure, or "<status> <reason>" for an HTTP status of 400 or more.
        public string error => m_Done ? m_Error : null;

        public byte[] bytes
        {
            get
            {
                if (!m_Done)
                {
                    throw new UnityException("WWW is not ready downloading yet");
                }
                return m_Bytes;
            }
        }

        public string text => new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF');
        public int bytesDownloaded => (int)Interlocked.Read(ref m_Downloaded);
        // 0..1 of the announced length while downloading.
        public float progress => m_Done ? 1f : Interlocked.Read(ref m_Total) > 0 ? Mathf.Clamp01((float)bytesDownloaded / Interlocked.Read(ref m_Total)) : 0f;

        // A new texture of the downloaded image.
        public Texture2D texture
        {
            get
            {
                var tex = new Texture2D(2, 2) { name = FileName() };
                tex.LoadImage(bytes);
                return tex;
            }
        }

        public AudioClip GetAudioClip(bool threeD, bool stream) => GetAudioClip(threeD, stream, AudioType.UNKNOWN);

        // The clip is ready to play once the download is done.
        public AudioClip GetAudioClip(bool threeD, bool stream, AudioType audioType) => new AudioClip(FileName(), this);

        public void Dispose()
        {
            m_Disposed = true;
            HttpWebRequest request = m_Request;
            if (request != null && !m_Done)
            {
                request.Abort();
            }
        }

        // UTF-8, a space as "+", reserved and other characters as "%xx".
        public static string EscapeURL(string s) => string.Concat(Encoding.UTF8.GetBytes(s).Select(b =>
            b == ' ' ? "+" : b < 32 || b > 126 || Forbidden.IndexOf((char)b) >= 0 ? "%" + b.ToString("x2") : ((char)b).ToString()));

        public static string UnEscapeURL(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

        // The file name of the URL's path.
        private string FileName() => Path.GetFileName(Uri.TryCreate(m_Url, UriKind.Absolute, out Uri uri) ? uri.LocalPath : m_Url);

        // On the worker thread.
        private void Fetch(byte[] post)
        {
            byte[] result = null;
            string error = null;
            try
            {
                Uri uri = new Uri(m_Url);
                if (uri.IsFile)
                {
                    try
                    {
                        result = File.ReadAllBytes(uri.LocalPath);
                        Interlocked.Exchange(ref m_Downloaded, result.Length);
                    }
                    catch (IOException)
                    {
                        error = "Couldn't open file " + uri.LocalPath;
                    }
                }
                else
                {
                    var request = (HttpWebRequest)WebRequest.Create(uri);
                    request.Proxy = null;
                    m_Request = request;
                    if (post != null)
                    {
                        request.Method = "POST";
                        request.ContentType = "application/x-www-form-urlencoded";
                        request.ContentLength = post.Length;
                        using (Stream body = request.GetRequestStream())
                        {
                            body.Write(post, 0, post.Length);
                        }
                    }
                    HttpWebResponse response;
                    try
                    {
                        response = (HttpWebResponse)request.GetResponse();
                    }
                    catch (WebException e) when (e.Response is HttpWebResponse)
                    {
                        // An HTTP error status: its body is still read.
                        response = (HttpWebResponse)e.Response;
                    }
                    using (response)
                    {
                        Interlocked.Exchange(ref m_Total, response.ContentLength);
                        result = Read(response.GetResponseStream());
                        int status = (int)response.StatusCode;
                        if (status >= 400)
                        {
                            error = status + " " + response.StatusDescription;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                error = m_Disposed ? "Aborted" : e.Message;
            }
            m_Bytes = result ?? new byte[0];
            m_Error = error;
            m_Done = true;
        }

        private byte[] Read(Stream stream)
        {
            var buffer = new byte[16384];
            var all = new MemoryStream();
            int n;
            while (!m_Disposed && (n = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                all.Write(buffer, 0, n);
                Interlocked.Add(ref m_Downloaded, n);
            }
            return all.ToArray();
        }
    }

    public class WWWForm
    {
        private readonly List<KeyValuePair<string, string>> m_Fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value) => m_Fields.Add(new KeyValuePair<string, string>(fieldName, value ?? ""));

        // application/x-www-form-urlencoded
        internal byte[] Encode() =>
            Encoding.UTF8.GetBytes(string.Join("&", m_Fields.Select(f => WWW.EscapeURL(f.Key) + "=" + WWW.EscapeURL(f.Value))));
    }
}

namespace UnityEngine.Networking
{
    // The scripts import this namespace but use none of its types; this makes it exist.
    internal static class NamespaceAnchor
    {
    }
}
