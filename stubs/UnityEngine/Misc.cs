// Stand-in for the rest of the engine surface the plugin touches: audio clips and sources, WAV loading
// through UnityWebRequestMultimedia, legacy Input and the Input System keyboard, PNG/JPG conversion
// (StbImageSharp / StbImageWriteSharp), AssetBundle, Animator, ProfilerRecorder and Unity.Collections.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Networking;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    public sealed class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        /// <summary>
        /// The stream argument is ignored here, and every clip is created holding its whole sample
        /// buffer, whereas Unity uses it to create a streamed clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    /// <summary>Makes no sound; it keeps the playing state the plugin reads.</summary>
    public sealed class AudioSource : Behaviour
    {
        private float _playingUntil = -1f;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying => loop ? _playingUntil >= 0f : Time.time < _playingUntil;
        public void Play() { _playingUntil = Time.time + (clip != null ? clip.length : 0f); }
        public void Stop() { _playingUntil = -1f; }
        public void PlayOneShot(AudioClip oneShot) => PlayOneShot(oneShot, 1f);
        public void PlayOneShot(AudioClip oneShot, float volumeScale) { if (oneShot != null) _playingUntil = Math.Max(_playingUntil, Time.time + oneShot.length); }
    }

    public sealed class Animator : Behaviour { }

    /// <summary>No recording device exists here: Start gives a silent looping clip.</summary>
    public static class Microphone
    {
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency) => AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
        public static void End(string deviceName) { }
    }

    public sealed class AssetBundle : Object
    {
        /// <summary>No Unity bundle can be read here: like a bad file, it returns null.</summary>
        public static AssetBundle LoadFromFile(string path) => null;
        /// <summary>
        /// Always gives null, whereas Unity returns the named asset when the bundle contains one of
        /// that type.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object => null;
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPG into the texture, resizing it; rows are flipped to Unity's bottom-left origin.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // The markNonReadable argument is ignored, so pixels stay readable afterwards, whereas
            // Unity drops the CPU copy of the texture when it is true.
            if (tex == null || data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null || image.Width <= 0 || image.Height <= 0) return false;
            tex.Reinitialize(image.Width, image.Height);
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int s = ((image.Height - 1 - y) * image.Width + x) * 4;
                    tex.Pixels[y * image.Width + x] = new Color32(image.Data[s], image.Data[s + 1], image.Data[s + 2], image.Data[s + 3]);
                }
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            bool rgb = tex.format == TextureFormat.RGB24;
            int comp = rgb ? 3 : 4;
            byte[] raw = new byte[w * h * comp];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = tex.Pixels[(h - 1 - y) * w + x];
                    int d = (y * w + x) * comp;
                    raw[d] = c.r; raw[d + 1] = c.g; raw[d + 2] = c.b;
                    if (!rgb) raw[d + 3] = c.a;
                }
            using (MemoryStream stream = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(raw, w, h, rgb ? StbImageWriteSharp.ColorComponents.RedGreenBlue : StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        Delete = 127, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293
    }

    /// <summary>Legacy input: reports the keys the host pressed for this frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Queued = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static int _downFrame = -1;
        public static bool GetKeyDown(KeyCode key) { Roll(); return Down.Contains(key); }
        /// <summary>Stand-in only: the host presses a key; it is down during the next frame.</summary>
        public static void PressKey(KeyCode key) { lock (Queued) Queued.Add(key); }
        private static void Roll()
        {
            if (_downFrame == Time.frameCount) return;
            _downFrame = Time.frameCount;
            lock (Queued) { Down.Clear(); Down.UnionWith(Queued); Queued.Clear(); }
        }
        internal static bool WasPressed(KeyCode key) => GetKeyDown(key);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        private readonly KeyCode _key;
        internal KeyControl(KeyCode key) { _key = key; }
        public bool wasPressedThisFrame => Input.WasPressed(_key);
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    /// <summary>The Input System keyboard reads the same host key presses as legacy Input.</summary>
    public sealed class Keyboard
    {
        /// <summary>
        /// This keyboard always exists and is never null, whereas Unity's Keyboard.current is null
        /// when no keyboard device is present. Only the F6, F7, O and P keys are exposed.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl f6Key { get; } = new KeyControl(KeyCode.F6);
        public KeyControl f7Key { get; } = new KeyControl(KeyCode.F7);
        public KeyControl oKey { get; } = new KeyControl(KeyCode.O);
        public KeyControl pKey { get; } = new KeyControl(KeyCode.P);
    }
}

namespace UnityEngine.Networking
{
    /// <summary>Reads file:// URLs at once; a missing or unreadable file fails as a request does.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }
        public string url { get; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => result != Result.InProgress;
        internal readonly AudioType AudioType;
        internal AudioClip Clip;
        internal UnityWebRequest(string url, AudioType type) { this.url = url; AudioType = type; }
        /// <summary>
        /// Finishes before returning, so result is already set when the caller first looks at it,
        /// whereas Unity's request runs asynchronously over frames. Any URL is treated as a local
        /// path, and a path with no file behind it fails as a connection error.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                string path = new Uri(url).LocalPath;
                if (!File.Exists(path)) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
                else
                {
                    Clip = Wav.Decode(Path.GetFileNameWithoutExtension(path), File.ReadAllBytes(path), AudioType);
                    result = Clip != null ? Result.Success : Result.DataProcessingError;
                    if (Clip == null) error = "Unable to decode audio";
                }
            }
            catch (Exception e) { result = Result.ConnectionError; error = e.Message; }
            return new UnityWebRequestAsyncOperation();
        }
        public void Dispose() { }
    }

    /// <summary>
    /// Holds nothing. Unity's operation is a yieldable AsyncOperation with isDone, progress and a
    /// completed event; here the request is already done when this is returned.
    /// </summary>
    public sealed class UnityWebRequestAsyncOperation { }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.Clip;
    }

    /// <summary>PCM WAV (8/16/32-bit) reader; other formats are not decodable here.</summary>
    internal static class Wav
    {
        internal static AudioClip Decode(string name, byte[] b, AudioType type)
        {
            if (type != AudioType.WAV || b.Length < 12 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F' || b[8] != 'W' || b[9] != 'A' || b[10] != 'V' || b[11] != 'E') return null;
            int channels = 0, rate = 0, bits = 0, pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                int body = pos + 8;
                if (size < 0 || body + size > b.Length) return null;
                if (id == "fmt " && size >= 16)
                {
                    if (BitConverter.ToInt16(b, body) != 1) return null;
                    channels = BitConverter.ToInt16(b, body + 2); rate = BitConverter.ToInt32(b, body + 4); bits = BitConverter.ToInt16(b, body + 14);
                }
                else if (id == "data" && channels > 0 && (bits == 8 || bits == 16 || bits == 32))
                {
                    int bytesPer = bits / 8, frames = size / (bytesPer * channels);
                    float[] data = new float[frames * channels];
                    for (int i = 0; i < data.Length; i++)
                    {
                        int o = body + i * bytesPer;
                        data[i] = bits == 8 ? (b[o] - 128) / 128f : bits == 16 ? BitConverter.ToInt16(b, o) / 32768f : BitConverter.ToInt32(b, o) / 2147483648f;
                    }
                    AudioClip clip = AudioClip.Create(name, frames, channels, rate, false);
                    clip.SetData(data, 0);
                    return clip;
                }
                pos = body + size + (size & 1);
            }
            return null;
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.SceneManagement { internal static class NamespaceMarker { } }
namespace UnityEngine.Experimental.Rendering { internal static class NamespaceMarker { } }

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
}

namespace Unity.Profiling
{
    public enum ProfilerCategory { Render = 0, Scripts = 1, Memory = 12, Internal = 5 }
    public enum ProfilerMarkerDataUnit { Undefined = 0, TimeNanoseconds = 1, Bytes = 2, Count = 3 }
    [Flags] public enum ProfilerRecorderOptions { None = 0, StartImmediately = 1, KeepAliveDuringDomainReload = 2, CollectOnlyOnCurrentThread = 4, WrapAroundWhenCapacityReached = 8, SumAllSamplesInFrame = 16, Default = 24 }

    public struct ProfilerRecorderDescription
    {
        public ProfilerCategory Category { get; internal set; }
        public string Name { get; internal set; }
    }

    /// <summary>There is no profiler here: every recorder is invalid.</summary>
    public struct ProfilerRecorder : IDisposable
    {
        public bool Valid => false;
        public long LastValue => 0;
        public ProfilerMarkerDataUnit UnitType => ProfilerMarkerDataUnit.Undefined;
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity, ProfilerRecorderOptions options) => new ProfilerRecorder();
        public void Dispose() { }
    }
}

namespace Unity.Profiling.LowLevel.Unsafe
{
    public struct ProfilerRecorderHandle
    {
        /// <summary>No profiler markers are available in this stand-in.</summary>
        public static void GetAvailable(List<ProfilerRecorderHandle> outRecorderHandleList) { outRecorderHandleList.Clear(); }
        /// <summary>
        /// Always gives a description with no name and a default category, whereas Unity fills in
        /// the marker's name and category for the handle.
        /// </summary>
        public static ProfilerRecorderDescription GetDescription(ProfilerRecorderHandle handle) => new ProfilerRecorderDescription();
    }
}
