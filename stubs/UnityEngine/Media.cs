// Stand-in for Unity's audio, rendering and video (nothing is heard or drawn), and for the
// Windows-only System.Media.SoundPlayer. Clip lengths come from decoding MP3 (NLayer), images from PNG (StbImageSharp).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN, MPEG, WAV, OGGVORBIS }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };

        internal static AudioClip FromMp3(byte[] bytes, string name)
        {
            using (NLayer.MpegFile mp3 = new NLayer.MpegFile(new MemoryStream(bytes)))
            {
                if (mp3.SampleRate <= 0) throw new InvalidDataException("not an MP3 stream");
                return new AudioClip { name = name, length = (float)mp3.Duration.TotalSeconds };
            }
        }
    }

    public static class AudioSettings
    {
        public static double dspTime => Engine.clock;
    }

    // 再生位置は仮想時計から求める。PlayScheduled から曲の終わりまで isPlaying
    public class AudioSource : Behaviour
    {
        AudioClip _clip;
        bool playing;
        double startedAt;
        float position;
        public float volume { get; set; } = 1f;

        public AudioClip clip { get => _clip; set { _clip = value; playing = false; position = 0; } }
        public float time
        {
            get => playing ? position + (float)Math.Max(0, AudioSettings.dspTime - startedAt) : position;
            set { if (playing) startedAt = AudioSettings.dspTime; position = value; }
        }
        public bool isPlaying => playing && !(_clip is null) && time < _clip.length;

        public void Play() => PlayScheduled(AudioSettings.dspTime);
        public void PlayScheduled(double dspTime)
        {
            if (playing) position = 0;
            startedAt = dspTime;
            playing = true;
        }
        public void Pause() { position = time; playing = false; }
        public void Stop() { position = 0; playing = false; }
    }

    public class Material
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public Color color { get; set; } = Color.white;
        public Material() { }
        public Material(Material source) { color = source.color; floats = new Dictionary<string, float>(source.floats); }
        public void SetFloat(string name, float value) => floats[name] = value;
    }

    public class Renderer : Component
    {
        Material _material;
        public Material material { get => _material ??= new Material(); set => _material = value; }
    }

    public class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;
        public Sprite sprite { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[2];
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public class Mesh
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public void SetVertices(Vector3[] v) => vertices = v.ToArray();
        public void SetTriangles(int[] t, int submesh) => triangles = t.ToArray();
    }

    public class MeshFilter : Component
    {
        /// <summary>
        /// This returns exactly the object assigned, or null if none was. Unity's getter instead
        /// returns its own instance of the shared mesh, creating one if none is assigned.
        /// </summary>
        public Mesh mesh { get; set; }
    }

    public class Texture2D : Object
    {
        public int width { get; private set; }
        public int height { get; private set; }
        Color32[] pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color32[width * height]; }

        /// <summary>
        /// Data that cannot be decoded throws from StbImageSharp here. Unity's LoadImage returns
        /// false instead. On success this always returns true.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            StbImageSharp.ImageResult image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            width = image.Width;
            height = image.Height;
            pixels = new Color32[width * height];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(image.Data[4 * i], image.Data[4 * i + 1], image.Data[4 * i + 2], image.Data[4 * i + 3]);
            return true;
        }
        public Color32[] GetPixels32() => pixels.ToArray();
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Rect and pivot are dropped; only the texture is kept.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// This is one fixed instance. Unity's Camera.main looks up the enabled camera tagged
        /// MainCamera and gives null when there is none.
        /// </summary>
        public static Camera main { get; } = new Camera();
        // 1920x1080 の画面を x -9.6..9.6, y -5.4..5.4 に写す
        public Vector3 ScreenToWorldPoint(Vector3 p) => new Vector3(p.x / 100f - 9.6f, p.y / 100f - 5.4f, p.z);
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }

    // 何も復号しない。Play の後のフレームで loopPointReached を起こす
    public class VideoPlayer : MonoBehaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public event EventHandler loopPointReached;
        public VideoSource source { get; set; }
        public string url { get; set; } = "";
        public bool isPlaying { get; private set; }
        int playedFrame;

        public void Play() { isPlaying = true; playedFrame = Engine.frameCount; }
        public void Stop() => isPlaying = false;

        void Update()
        {
            if (isPlaying && Engine.frameCount > playedFrame)
            {
                isPlaying = false;
                loopPointReached?.Invoke(this);
            }
        }
    }
}

namespace System.Media
{
    /// <summary>Stand-in for the Windows-only SoundPlayer: keeps its path; Play prints which file plays.</summary>
    public class SoundPlayer
    {
        public string SoundLocation { get; set; }
        public SoundPlayer(string soundLocation) { SoundLocation = soundLocation; }
        public void Play()
        {
            if (!File.Exists(SoundLocation)) throw new FileNotFoundException("Please be sure a sound file exists at the specified location.", SoundLocation);
            UnityEngine.Debug.Log("SoundPlayer.Play: " + Path.GetFileName(SoundLocation));
        }
    }
}
