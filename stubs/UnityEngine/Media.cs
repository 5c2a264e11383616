// A plain stand-in for the Unity engine: audio and video as devices — clips keep their samples, sources record what they played, a video player fetches its url.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace UnityEngine.Audio
{
    public class AudioResource : Object { }
}

namespace UnityEngine
{
    public sealed class AudioClip : Audio.AudioResource
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0;

        /// <summary>
        /// The stream flag is ignored: every clip keeps all its samples in one array, which SetData
        /// and GetData copy into and out of, whereas a streamed clip in Unity takes its samples
        /// from a reader callback.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[Math.Max(0, lengthSamples * channels)] };

        // Interleaved samples from offsetSamples on; what does not fit is dropped.
        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels;
            if (data == null || at < 0 || at > this.data.Length) return false;
            Array.Copy(data, 0, this.data, at, Math.Min(data.Length, this.data.Length - at));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels;
            if (data == null || at < 0 || at > this.data.Length) return false;
            Array.Copy(this.data, at, data, 0, Math.Min(data.Length, this.data.Length - at));
            return true;
        }
    }

    public class AudioBehaviour : Behaviour { }

    public sealed class AudioListener : AudioBehaviour { }

    public sealed class AudioSource : AudioBehaviour
    {
        // What Play and PlayOneShot played, with the volume heard (volumeScale x volume, 0 when muted); cleared on Engine.Reset.
        public static List<(AudioClip clip, float volume)> Played { get; } = new List<(AudioClip clip, float volume)>();
        static AudioSource() { Engine.OnReset += Played.Clear; }

        bool playing; float startedAt;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public float spatialBlend { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        // True from Play until the clip's length has passed in real time (or Stop), for ever when looping.
        public bool isPlaying => playing && clip && (loop || Time.realtimeSinceStartup - startedAt < clip.length / Mathf.Max(.01f, Mathf.Abs(pitch)));

        /// <summary>
        /// Nothing is heard: playing only marks the source and appends to Played, and isPlaying
        /// then runs on real time alone, where Unity's follows actual playback.
        /// </summary>
        public void Play()
        {
            if (!CanPlay(clip)) return;
            playing = true; startedAt = Time.realtimeSinceStartup;
            Played.Add((clip, mute ? 0 : volume));
        }

        public void Stop() => playing = false;
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1);
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (CanPlay(clip)) Played.Add((clip, mute ? 0 : volumeScale * volume)); }

        bool CanPlay(AudioClip c)
        {
            if (!c) return false;
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return false; }
            return true;
        }
    }
}

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip = 0, Url = 1 }
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }
    public enum VideoRenderMode { CameraFarPlane = 0, CameraNearPlane = 1, RenderTexture = 2, MaterialOverride = 3, APIOnly = 4 }

    // Prepare fetches url over HTTP in the background; at the end of a later frame the player raises prepareCompleted
    // (with width, height and audio tracks read from an MP4's track headers, 0 when unknown) or errorReceived.
    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public event EventHandler prepareCompleted;
        public event ErrorEventHandler errorReceived;

        static readonly HttpClient http = new HttpClient();
        static readonly List<VideoPlayer> pending = new List<VideoPlayer>();
        static VideoPlayer() { Engine.FrameEnd += Deliver; Engine.OnReset += pending.Clear; }

        Task<(byte[] data, string error)> fetch;
        bool playWhenPrepared;
        readonly Dictionary<ushort, float> directVolumes = new Dictionary<ushort, float>();

        public bool playOnAwake { get; set; } = true;
        public VideoSource source { get; set; }
        public string url { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.AudioSource;
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.MaterialOverride;
        public RenderTexture targetTexture { get; set; }
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public uint width { get; private set; }
        public uint height { get; private set; }
        public ushort audioTrackCount { get; private set; }

        /// <summary>
        /// Unlike Unity, which plays from clip when source is VideoClip, the player here always
        /// fetches url, and nothing is decoded or drawn to targetTexture in any render mode.
        /// </summary>
        public void Prepare()
        {
            if (isPrepared || fetch != null) return;
            fetch = Fetch(url);
            pending.Add(this);
        }

        public void Play() { if (isPrepared) isPlaying = true; else { playWhenPrepared = true; Prepare(); } }
        public void Pause() { isPlaying = playWhenPrepared = false; }
        public void Stop()
        {
            isPlaying = playWhenPrepared = isPrepared = false; fetch = null;
            pending.RemoveAll(p => ReferenceEquals(p, this));
        }

        /// <summary>
        /// Direct volumes are only stored and read back; no sound comes out.
        /// </summary>
        public void SetDirectAudioVolume(ushort trackIndex, float volume) => directVolumes[trackIndex] = volume;
        public float GetDirectAudioVolume(ushort trackIndex) => directVolumes.TryGetValue(trackIndex, out var v) ? v : 1;

        static async Task<(byte[] data, string error)> Fetch(string url)
        {
            try
            {
                using var response = await http.GetAsync(url);
                if (!response.IsSuccessStatusCode) return (null, "Can't play movie [" + url + "]: HTTP " + (int)response.StatusCode);
                return (await response.Content.ReadAsByteArrayAsync(), null);
            }
            catch (Exception e) { return (null, "Can't play movie [" + url + "]: " + e.Message); }
        }

        static void Deliver()
        {
            foreach (var p in pending.ToArray())
            {
                if (p && !p.fetch.IsCompleted) continue;
                pending.RemoveAll(x => ReferenceEquals(x, p));
                if (!p) continue;
                var (data, error) = p.fetch.Result; p.fetch = null;
                try
                {
                    if (error != null) { p.errorReceived?.Invoke(p, error); continue; }
                    p.ReadTracks(data); p.isPrepared = true;
                    p.prepareCompleted?.Invoke(p);
                    if (p.playWhenPrepared && p.isPrepared) p.isPlaying = true;
                }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // The first track header ('tkhd') with a size gives width and height (16.16 fixed point after the matrix);
        // each sound media header ('smhd') is an audio track.
        void ReadTracks(byte[] d)
        {
            // Only MP4 tags are read, so another container prepares with size and audio tracks 0;
            // Unity reads the real values.
            width = height = 0; audioTrackCount = 0;
            for (int i = 4; i + 4 <= d.Length; i++)
            {
                if (Is(d, i, "smhd")) audioTrackCount++;
                if (!Is(d, i, "tkhd") || width > 0) continue;
                int at = i + (d.Length > i + 4 && d[i + 4] == 1 ? 92 : 80);
                if (at + 8 > d.Length) continue;
                width = Word(d, at) >> 16; height = Word(d, at + 4) >> 16;
            }
        }

        static bool Is(byte[] d, int i, string tag) => d[i] == tag[0] && d[i + 1] == tag[1] && d[i + 2] == tag[2] && d[i + 3] == tag[3];
        static uint Word(byte[] d, int i) => (uint)(d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3]);
    }
}
