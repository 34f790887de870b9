// Stand-in for Unity's audio and its file loading (UnityEngine, UnityEngine.Networking): clips hold
// real samples; a source "plays" by printing one line; GetAudioClip decodes a local file, MPEG through
// NLayer and Ogg Vorbis through NVorbis.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Networking;

namespace UnityEngine
{
    public enum AudioType { MPEG, OGGVORBIS }

    public sealed class AudioClip : Object
    {
        float[] _data = [];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0f : (float)samples / frequency;

        /// <summary>lengthSamples counts the samples of one channel.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            var start = offsetSamples * channels;
            Array.Copy(data, 0, _data, start, Math.Min(data.Length, _data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool isPlaying { get; private set; }

        /// <summary>
        /// Nothing is heard here, and isPlaying stays true until Stop; in Unity the source plays
        /// the clip, and isPlaying turns false when a non-looping clip ends.
        /// </summary>
        public void Play()
        {
            isPlaying = true;
            Console.WriteLine(FormattableString.Invariant($"sound {(clip ? clip.name : "(no clip)")} at {transform.position} volume {volume:0.##} pitch {pitch:0.##}"));
        }

        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    /// <summary>Only local file URIs: the request is read and decoded when it is sent.</summary>
    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal string uri;
        internal AudioType audioType;
        internal AudioClip clip;

        public Result result { get; private set; }
        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var path = new Uri(uri).LocalPath;
            try
            {
                List<float> data = [];
                int channels, rate;
                var buffer = new float[4096];
                if (audioType == AudioType.MPEG)
                {
                    using var mpeg = new NLayer.MpegFile(path);
                    (channels, rate) = (mpeg.Channels, mpeg.SampleRate);
                    for (int read; (read = mpeg.ReadSamples(buffer, 0, buffer.Length)) > 0;) data.AddRange(buffer.AsSpan(0, read));
                }
                else
                {
                    using var vorbis = new NVorbis.VorbisReader(path);
                    (channels, rate) = (vorbis.Channels, vorbis.SampleRate);
                    for (int read; (read = vorbis.ReadSamples(buffer, 0, buffer.Length)) > 0;) data.AddRange(buffer.AsSpan(0, read));
                }
                if (data.Count == 0) throw new InvalidDataException("no audio in " + Path.GetFileName(path));
                clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), data.Count / channels, channels, rate, false);
                clip.SetData(data.ToArray(), 0);
                result = Result.Success;
            }
            catch (Exception exception)
            {
                result = exception is IOException ? Result.ConnectionError : Result.DataProcessingError;
                error = exception.Message;
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        /// <summary>
        /// This does nothing here, whereas Unity's Dispose frees the request's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new() { uri = uri, audioType = audioType };
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
