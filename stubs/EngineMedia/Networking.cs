// Stand-in for UnityEngine.Networking: UnityWebRequest (+ Result), UnityWebRequestAsyncOperation,
// UnityWebRequestMultimedia and the audio-clip download handler. file:// addresses are read for real when the
// request is sent (a clip with an empty name, as the engine gives it, its length read from the WAV/OGG header, else
// 1 s, no decoding); there is no network, so other addresses fail to connect.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4,
        }

        public UnityWebRequest(string url)
        {
            this.url = url;
        }

        public string url { get; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone { get; private set; }

        /// <summary>Runs the request (a local file is read at once) and returns an operation already done.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            if (isDone) return Done(op);
            string path = LocalPath(url);
            if (path == null)
                Fail(Result.ConnectionError, "Cannot connect to destination host");
            else if (!File.Exists(path))
                Fail(Result.ConnectionError, "Cannot connect to destination host");
            else
            {
                byte[] bytes;
                try { bytes = File.ReadAllBytes(path); }
                catch (Exception e) { Fail(Result.ConnectionError, e.Message); return Done(op); }
                downloadHandler?.Receive(bytes, path);
                result = Result.Success;
            }
            return Done(op);
        }

        UnityWebRequestAsyncOperation Done(UnityWebRequestAsyncOperation op)
        {
            isDone = true;
            op.Finish();
            return op;
        }

        void Fail(Result r, string message)
        {
            result = r;
            error = message;
        }

        /// <summary>The file a file:// address names, or null for any other address.</summary>
        static string LocalPath(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            if (!url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                return url.Contains("://") ? null : url;
            string p = url.Substring(5);
            if (p.StartsWith("///")) p = p.Substring(2);
            else if (p.StartsWith("//")) p = p.Substring(2);
            p = Uri.UnescapeDataString(p);
            // file:///C:/x on Windows names C:/x.
            if (p.Length > 2 && p[0] == '/' && p[2] == ':') p = p.Substring(1);
            return p;
        }

        public void Dispose() { }
    }

    public class DownloadHandler
    {
        /// <summary>Takes the bytes a request read from the file at path.</summary>
        internal virtual void Receive(byte[] bytes, string path) { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        public DownloadHandlerAudioClip(string url, AudioType audioType) { }

        public bool compressed { get; set; }
        public bool streamAudio { get; set; }
        AudioClip audioClip;

        internal override void Receive(byte[] bytes, string path)
        {
            int channels, frequency;
            float seconds;
            // Without a header that gives the length, the clip is taken as one second long.
            if (!AudioHeader.Read(bytes, out seconds, out channels, out frequency))
            {
                seconds = 1f; channels = 2; frequency = 44100;
            }
            // As the engine's, a clip loaded from a file has an empty name.
            audioClip = AudioClip.Silent("", seconds, channels, frequency);
        }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            var h = www.downloadHandler as DownloadHandlerAudioClip;
            if (h == null) throw new InvalidOperationException("The request has no DownloadHandlerAudioClip");
            return h.audioClip;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
        }
    }

    /// <summary>Reads a sound file's length, channels and rate from its header (WAV) or its pages (Ogg Vorbis).</summary>
    internal static class AudioHeader
    {
        public static bool Read(byte[] b, out float seconds, out int channels, out int frequency)
        {
            seconds = 0; channels = 0; frequency = 0;
            if (b.Length >= 12 && Tag(b, 0, "RIFF") && Tag(b, 8, "WAVE")) return Wav(b, out seconds, out channels, out frequency);
            if (b.Length >= 4 && Tag(b, 0, "OggS")) return Ogg(b, out seconds, out channels, out frequency);
            return false;
        }

        static bool Tag(byte[] b, int at, string tag)
        {
            if (at + tag.Length > b.Length) return false;
            for (int i = 0; i < tag.Length; i++) if (b[at + i] != tag[i]) return false;
            return true;
        }

        static bool Wav(byte[] b, out float seconds, out int channels, out int frequency)
        {
            seconds = 0; channels = 0; frequency = 0;
            int bits = 0, at = 12;
            while (at + 8 <= b.Length)
            {
                int size = BitConverter.ToInt32(b, at + 4);
                if (Tag(b, at, "fmt ") && at + 24 <= b.Length)
                {
                    channels = BitConverter.ToUInt16(b, at + 10);
                    frequency = BitConverter.ToInt32(b, at + 12);
                    bits = BitConverter.ToUInt16(b, at + 22);
                }
                else if (Tag(b, at, "data"))
                {
                    if (channels <= 0 || frequency <= 0 || bits <= 0) return false;
                    int bytes = Math.Min(size, b.Length - at - 8);
                    seconds = (float)bytes / (channels * (bits / 8)) / frequency;
                    return true;
                }
                if (size < 0) return false;
                at += 8 + size + (size & 1);
            }
            return false;
        }

        static bool Ogg(byte[] b, out float seconds, out int channels, out int frequency)
        {
            seconds = 0; channels = 0; frequency = 0;
            // The first page's packet is Vorbis' identification header: "\x01vorbis", version, channels, rate.
            int segs = b.Length > 26 ? b[26] : 0, id = 27 + segs;
            if (id + 16 > b.Length || b[id] != 1 || !Tag(b, id + 1, "vorbis")) return false;
            channels = b[id + 11];
            frequency = BitConverter.ToInt32(b, id + 12);
            if (channels <= 0 || frequency <= 0) return false;
            // The last page's granule position is the count of samples per channel.
            for (int at = b.Length - 27; at >= 0; at--)
            {
                if (!Tag(b, at, "OggS")) continue;
                long granule = BitConverter.ToInt64(b, at + 6);
                if (granule <= 0) return false;
                seconds = (float)granule / frequency;
                return true;
            }
            return false;
        }
    }
}
