/*
 * Stand-in for the rest of the Unity engine that the plug-in touches: time, random, maths, logging,
 * colours, input, sound, sprites and renderers, 2D bodies and colliders, particles, animators and UI
 * text. Nothing is drawn or heard; components keep the values set on them.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// Time.time grows by unscaled time here, so it equals unscaledTime, unlike Unity, where it
        /// follows timeScale.
        /// </summary>
        public static float time { get; internal set; }
        public static double timeAsDouble => time;
        /// <summary>The frame's real time scaled by timeScale, as in Unity.</summary>
        public static float deltaTime => unscaledDeltaTime * timeScale;
        public static float unscaledTime => time;
        public static double unscaledTimeAsDouble => time;
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Tick(float delta) { frameCount++; unscaledDeltaTime = delta; time += delta; }
    }

    public static class Random
    {
        [Serializable]
        public struct State { internal int Seed, Calls; }

        private static State _state;
        private static System.Random _random = new System.Random(0);

        public static State state
        {
            get => _state;
            set { _state = value; _random = new System.Random(value.Seed); for (int i = 0; i < value.Calls; i++) _random.Next(); }
        }

        /// <summary>
        /// System.Random gives a different sequence for a seed than Unity's generator.
        /// </summary>
        public static void InitState(int seed) => state = new State { Seed = seed };
        public static float value { get { _state.Calls++; return (float)(_random.Next() / (double)int.MaxValue); } }
        public static int Range(int min, int max) => max <= min ? min : min + (int)(value * (max - min)) % (max - min);
        public static float Range(float min, float max) => min + value * (max - min);
        public static Vector2 insideUnitCircle
        {
            get { float a = value * 2 * Mathf.PI, r = Mathf.Sqrt(value); return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r); }
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Exp(float f) => (float)Math.Exp(f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        /// <summary>
        /// A fixed tolerance of 1e-6, unlike Unity, which scales the tolerance with the size of the
        /// values.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-6f;
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        public static float DeltaAngle(float current, float target)
        {
            float delta = (target - current) % 360f;
            if (delta > 180f) delta -= 360f;
            if (delta < -180f) delta += 360f;
            return delta;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public static implicit operator Color32(Color c) =>
            new Color32((byte)Mathf.RoundToInt(c.r * 255), (byte)Mathf.RoundToInt(c.g * 255), (byte)Mathf.RoundToInt(c.b * 255), (byte)Mathf.RoundToInt(c.a * 255));
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color red => new Color(1, 0, 0);
        public static Color clear => new Color(0, 0, 0, 0);
        /// <summary>
        /// Exact comparison, unlike Unity, which treats nearly equal colours as equal.
        /// </summary>
        public static bool operator ==(Color a, Color b) => a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        public static bool operator !=(Color a, Color b) => !(a == b);
        public override bool Equals(object other) => other is Color c && c == this;
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public enum KeyCode { Tab }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => Held.Contains(key);
    }

    public sealed class AudioClip : Object
    {
        /// <summary>
        /// Length, channels and frequency are ignored and SetData keeps no samples, unlike Unity.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name };

        public bool SetData(float[] data, int offsetSamples) => true;
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public bool playOnAwake { get; set; }
        public float spatialBlend { get; set; }
        public bool isPlaying { get; private set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>
        /// isPlaying stays true until Stop, as nothing ends playback, unlike Unity, where it turns
        /// false when the clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public class ScriptableObject : Object { }

    public class Material : Object
    {
        public Material() { }
        public Material(Shader shader) { }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material material { get; set; } = new Material();
        /// <summary>
        /// Both name the same material, unlike Unity, where reading material makes a per-renderer
        /// copy.
        /// </summary>
        public Material sharedMaterial { get => material; set => material = value; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
    }

    public sealed class TrailRenderer : Renderer { public void Clear() { } }
    public sealed class ParticleSystemRenderer : Renderer { }
    public sealed class MeshFilter : Component { }
    /// <summary>
    /// Always null, unlike Unity, which returns the shader of that name if it exists.
    /// </summary>
    public sealed class Shader : Object { public static Shader Find(string name) => null; }

    public static class ImageConversion
    {
        /// <summary>Takes the size from a PNG header; no pixels are decoded.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only PNG headers are read and JPG data gives false, unlike Unity, which decodes both
            // into the texture.
            if (data == null || data.Length < 24 || data[1] != (byte)'P') return false;
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }
    public sealed class MeshRenderer : Renderer { }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// rect, pivot and pixelsPerUnit are not kept, unlike Unity.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public int width { get; internal set; }
        public int height { get; internal set; }
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }

    public enum TextAnchor { LowerCenter, LowerRight }

    public enum RigidbodyType2D { Dynamic, Kinematic, Static }

    public sealed class Rigidbody2D : Component
    {
        public RigidbodyType2D bodyType { get; set; }
        public bool isKinematic { get => bodyType == RigidbodyType2D.Kinematic; set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic; }
        /// <summary>
        /// No physics step runs, so velocity and gravity never move the body.
        /// </summary>
        public Vector2 linearVelocity { get; set; }
        public float angularVelocity { get; set; }
        public Vector2 position { get => transform.position; set => transform.position = value; }
        public float gravityScale { get; set; } = 1f;
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new Vector2(1, 1);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        /// <summary>
        /// AddComponent never adds the required type, unlike Unity.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class ParticleSystem : Component
    {
        public struct MainModule { public bool loop; }

        public MainModule main;
        public bool isEmitting { get; private set; }
        public int particleCount { get; private set; }
        public void Play(bool withChildren) { isEmitting = true; particleCount = Math.Max(particleCount, 1); }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isEmitting = false;
            // With StopEmitting the count stays as it is, as particles never die here, unlike
            // Unity.
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }
    }

    public class RuntimeAnimatorController : Object { }

    public struct AnimatorStateInfo
    {
        public int shortNameHash;
    }

    public sealed class Animator : Behaviour
    {
        private AnimatorStateInfo _state;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool fireEvents { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
        public void Play(int stateNameHash, int layer, float normalizedTime) => _state = new AnimatorStateInfo { shortNameHash = stateNameHash };
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => _state;
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public sealed class SortingGroup : Behaviour { }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    /// <summary>
    /// Kept as an extra component beside the Transform, unlike Unity, where it replaces the
    /// Transform.
    /// </summary>
    public sealed class RectTransform : Component
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
    }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public sealed class Shadow : Behaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
    }

    public sealed class Text : Behaviour
    {
        private RectTransform _rect;
        public RectTransform rectTransform => _rect ??= GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
        public bool supportRichText { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public Color color { get; set; } = Color.white;
        public TextAnchor alignment { get; set; }
    }
}
