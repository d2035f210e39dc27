// Stand-in for UnityEngine.Networking's audio download: UnityWebRequestMultimedia.GetAudioClip reads a local WAV file (file:// URI or path) into an AudioClip.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, audioType);
        }
    }

    /// <summary>What SendWebRequest gives: yielded, the coroutine goes on next frame, when the request is done.</summary>
    public class UnityWebRequestAsyncOperation : YieldInstruction
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; }
        public bool isDone => webRequest.isDone;
    }

    /// <summary>A request for an audio file on this machine. Sending reads it at once.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        private readonly AudioType _type;
        internal AudioClip Clip;

        internal UnityWebRequest(string url, AudioType type)
        {
            this.url = url;
            _type = type;
        }

        public string url { get; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => result != Result.InProgress;

        /// <summary>
        /// Reads the file before returning, so the request is already done when the operation is
        /// yielded; Unity sends it asynchronously and finishes it frames later.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = url;
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.IsFile)
            {
                path = uri.LocalPath;
            }
            if (!File.Exists(path))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            else if (_type != AudioType.WAV)
            {
                result = Result.DataProcessingError;
                error = "Only WAV files can be read here";
            }
            else
            {
                try
                {
                    Clip = Wav.Read(path);
                    result = Result.Success;
                }
                catch (Exception e) when (e is InvalidDataException || e is EndOfStreamException)
                {
                    result = Result.DataProcessingError;
                    error = e.Message;
                }
            }
            return new UnityWebRequestAsyncOperation(this);
        }

        /// <summary>
        /// Does nothing in this stub; Unity's Dispose releases the request and its handlers.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www == null || www.result != UnityWebRequest.Result.Success)
            {
                throw new InvalidOperationException("The request has no audio clip: " + (www?.error ?? "no request"));
            }
            return www.Clip;
        }
    }

    /// <summary>The RIFF WAVE header: the format chunk's channels, rate and block size, and the data chunk's length.</summary>
    internal static class Wav
    {
        /// <summary>
        /// Only the header is read, so the clip gets a length and a format but no sample data,
        /// unlike Unity's audio download handler, which decodes the audio.
        /// </summary>
        internal static AudioClip Read(string path)
        {
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                if (Tag(r) != "RIFF") throw new InvalidDataException("Not a RIFF file");
                r.ReadUInt32();
                if (Tag(r) != "WAVE") throw new InvalidDataException("Not a WAVE file");
                int channels = 0, rate = 0, block = 0;
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                {
                    string id = Tag(r);
                    uint size = r.ReadUInt32();
                    long next = r.BaseStream.Position + size + (size & 1);
                    if (id == "fmt ")
                    {
                        r.ReadUInt16();                 // the sample format
                        channels = r.ReadUInt16();
                        rate = (int)r.ReadUInt32();
                        r.ReadUInt32();                 // bytes a second
                        block = r.ReadUInt16();
                    }
                    else if (id == "data")
                    {
                        if (channels <= 0 || rate <= 0 || block <= 0) throw new InvalidDataException("No format before the data");
                        return new AudioClip(Path.GetFileNameWithoutExtension(path), (int)(size / (uint)block), channels, rate);
                    }
                    r.BaseStream.Position = next;
                }
                throw new InvalidDataException("No data chunk");
            }
        }

        private static string Tag(BinaryReader r) => Encoding.ASCII.GetString(r.ReadBytes(4));
    }
}
