// Stand-in for the Unity engine, the host that runs the game: not a rebuild of it, only the members that
// Compass, its example and its tests call. Textures keep their pixels in memory, Graphics.Blit samples
// them on the CPU, and nothing is drawn.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextInstanceID;
        private readonly int instanceID = ++nextInstanceID;
        private bool destroyed;

        public string name { get; set; }

        public int GetInstanceID() => instanceID;

        // Destroyed at once, not at the end of the frame as in Unity.
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            obj.destroyed = true;
            obj.OnDestroyed();
        }

        private protected virtual void OnDestroyed() { }

        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name) => this.name = name;

        // As in Unity, a new component's Awake runs before AddComponent returns.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this, name = name };
            components.Add(component);
            component.Run("Awake");
            return component;
        }

        // Runs the method of that name on every component that has one, as Unity runs Update each frame.
        public void SendMessage(string methodName)
        {
            // With no receiver this does nothing, whereas Unity's SendMessage by default logs an
            // error when no component has the method.
            foreach (Component component in components.ToArray()) component.Run(methodName);
        }

        private protected override void OnDestroyed()
        {
            foreach (Component component in components) Destroy(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        internal void Run(string methodName) => GetType()
            .GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
            ?.Invoke(this, null);

        private protected override void OnDestroyed() => Run("OnDestroy");
    }

    public class MonoBehaviour : Component { }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));

        private static byte ToByte(float value) => (byte)Math.Round(Math.Clamp(value, 0f, 1f) * 255f);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 Min(Vector2 a, Vector2 b) => new Vector2(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
        public static Vector2 Max(Vector2 a, Vector2 b) => new Vector2(Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        public static Vector2 operator *(Vector2 v, float d) => new Vector2(v.x * d, v.y * d);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    }

    public struct Vector4
    {
        public float x, y, z, w;
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { sRGB }
    public enum ColorSpace { Gamma, Linear }
    public enum SpriteMeshType { FullRect }

    // Pixels are stored row by row from the bottom row up, as Unity numbers them.
    public class Texture : Object
    {
        internal readonly Color32[] pixels;

        private protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public int width { get; }
        public int height { get; }
        /// <summary>
        /// Defaults to Point here, while a new Unity texture defaults to Bilinear.
        /// </summary>
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { }

        public void SetPixels32(Color32[] colors) => colors.CopyTo(pixels, 0);

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        /// <summary>
        /// Does nothing here because the pixels are already in place, and makeNoLongerReadable is
        /// ignored; in Unity, passing true makes later GetPixels32 calls fail.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Copies the source rectangle of RenderTexture.active into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture active = RenderTexture.active;
            for (int y = 0; y < (int)source.height; ++y)
                for (int x = 0; x < (int)source.width; ++x)
                    pixels[(destY + y) * width + destX + x] = active.pixels[((int)source.y + y) * active.width + (int)source.x + x];
        }
    }

    public sealed class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) : base(width, height) { }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Always returns a new texture and ignores depth, format and read-write mode, whereas
        /// Unity may hand back a pooled texture.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
            RenderTextureReadWrite readWrite) => new RenderTexture(width, height);

        /// <summary>
        /// Destroys the texture, where Unity returns it to the pool for reuse.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) => Object.Destroy(temp);
    }

    public static class Graphics
    {
        // Each target pixel takes the nearest source texel at its centre's UV times scale plus offset.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            for (int y = 0; y < dest.height; ++y)
                for (int x = 0; x < dest.width; ++x)
                {
                    // Sampling is nearest whatever the source's filterMode says, while Unity's GPU
                    // blit filters a Bilinear source and blends neighbouring texels.
                    int sourceX = Mathf.Clamp(Mathf.FloorToInt(((x + 0.5f) / dest.width * scale.x + offset.x) * source.width), 0, source.width - 1);
                    int sourceY = Mathf.Clamp(Mathf.FloorToInt(((y + 0.5f) / dest.height * scale.y + offset.y) * source.height), 0, source.height - 1);
                    dest.pixels[y * dest.width + x] = source.pixels[sourceY * source.width + sourceX];
                }
        }
    }

    public static class GL
    {
        public static bool sRGBWrite { get; set; }
    }

    public static class QualitySettings
    {
        /// <summary>
        /// Settable here, whereas in Unity this property is read-only and follows the project's
        /// colour space.
        /// </summary>
        public static ColorSpace activeColorSpace { get; set; }
    }

    /// <summary>
    /// graphicsDeviceType is read-only in Unity; here a test or host can set it.
    /// </summary>
    public static class SystemInfo
    {
        // Set to GraphicsDeviceType.Null to play a dedicated server, which has no graphics device.
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public sealed class Sprite : Object
    {
        private Vector2[] vertexArray;
        private Vector2[] uvArray;
        private ushort[] triangleArray;

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        // In pixels from the bottom left corner of rect.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        // The getters return copies, as Unity's do.
        public Vector2[] vertices => (Vector2[])vertexArray.Clone();
        public Vector2[] uv => (Vector2[])uvArray.Clone();
        public ushort[] triangles => (ushort[])triangleArray.Clone();

        // Builds the full-rect mesh: four corners in units around the pivot, their UVs inside the texture,
        // and two triangles.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border)
        {
            Vector2 pivotPixels = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            Sprite sprite = new Sprite
            {
                texture = texture, rect = rect, pivot = pivotPixels, pixelsPerUnit = pixelsPerUnit, border = border,
                vertexArray = new Vector2[4], uvArray = new Vector2[4], triangleArray = new ushort[] { 0, 1, 2, 2, 1, 3 }
            };
            for (int i = 0; i < 4; ++i)
            {
                float x = i % 2 * rect.width;
                float y = i / 2 * rect.height;
                sprite.vertexArray[i] = new Vector2((x - pivotPixels.x) / pixelsPerUnit, (y - pivotPixels.y) / pixelsPerUnit);
                sprite.uvArray[i] = new Vector2((rect.x + x) / texture.width, (rect.y + y) / texture.height);
            }
            return sprite;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Vulkan }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour { }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Toggle : MonoBehaviour
    {
        public Graphic graphic;
    }
}
