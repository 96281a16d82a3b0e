// Stand-in for the Unity engine: only the types and members that the plug-in (and the game's
// stand-in) call. No renderer, no frame loop, no child objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastId;
        private int _id = ++_lastId;
        public string name { get; set; }

        public int GetInstanceID() { return _id; }

        // Mesh keeps its arrays copy-on-write, so a memberwise copy owns its vertices and uv.
        public static T Instantiate<T>(T original) where T : Object
        {
            var copy = (T)original.MemberwiseClone();
            copy._id = ++_lastId; copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>
        /// Only a null reference gives false here; Unity's operator also gives false for an object
        /// that has been destroyed.
        /// </summary>
        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null); }
    }

    public class Component : Object { }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        // creates the component, then calls its Awake as the engine does
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            _components.Add(c);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }

        /// <summary>
        /// includeInactive is ignored and only the object's own components are searched; Unity also
        /// walks its children.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return _components.OfType<T>().ToArray(); }
    }

    public class MonoBehaviour : Component
    {
        // no frame loop: the routine runs through at once
        public void StartCoroutine(IEnumerator routine) { while (routine.MoveNext()) { } }
    }

    public class WaitForSeconds
    {
        public WaitForSeconds(float seconds) { }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial { get { return sharedMaterials.Length > 0 ? sharedMaterials[0] : null; } }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        /// <summary>
        /// isReadable can be set here, unlike Unity, where it is read-only; in this stub only the
        /// uv setter checks it.
        /// </summary>
        public bool isReadable { get; set; } = true;
        public int vertexCount { get { return _vertices.Length; } }

        public Vector3[] vertices { get { return (Vector3[])_vertices.Clone(); } set { _vertices = (Vector3[])value.Clone(); } }

        public Vector2[] uv
        {
            get { return (Vector2[])_uv.Clone(); }
            set
            {
                if (!isReadable) throw new InvalidOperationException("mesh '" + name + "' is not readable");
                _uv = (Vector2[])value.Clone();
            }
        }
    }

    public class Shader : Object
    {
        private readonly string[] _properties;

        public Shader(string name, params string[] properties) { this.name = name; _properties = properties; }

        public int GetPropertyCount() { return _properties.Length; }
        public string GetPropertyName(int i) { return _properties[i]; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader { get; }

        public Material(Shader shader) { this.shader = shader; }

        public bool HasProperty(string prop)
        {
            for (int i = 0; i < shader.GetPropertyCount(); i++) if (shader.GetPropertyName(i) == prop) return true;
            return false;
        }

        public Texture GetTexture(string prop) { return _values.TryGetValue(prop, out var v) ? v as Texture : null; }
        public void SetTexture(string prop, Texture value) { _values[prop] = value; }
        public Color GetColor(string prop) { return _values.TryGetValue(prop, out var v) && v is Color c ? c : default; }
        public void SetColor(string prop, Color value) { _values[prop] = value; }
        public float GetFloat(string prop) { return _values.TryGetValue(prop, out var v) && v is float f ? f : 0f; }
        public void SetFloat(string prop, float value) { _values[prop] = value; }
        public void EnableKeyword(string keyword) { _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { _keywords.Remove(keyword); }
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        internal Color32[] pixels;
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }

        /// <summary>
        /// format, mipChain and linear are ignored, unlike Unity, which keeps them on the texture.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        { this.width = width; this.height = height; pixels = new Color32[width * height]; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }

        public void SetPixels32(Color32[] colors) { pixels = (Color32[])colors.Clone(); }
        // uploads to the GPU in the engine; there is none here
        public void Apply() { }
    }

    public static class ImageConversion
    {
        // decodes PNG/JPG data into the texture, resizing it; false when the data is no image
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.width = img.Width; tex.height = img.Height;
            tex.pixels = new Color32[img.Width * img.Height];
            for (int i = 0; i < tex.pixels.Length; i++)
                tex.pixels[i] = new Color32(img.Data[4 * i], img.Data[4 * i + 1], img.Data[4 * i + 2], img.Data[4 * i + 3]);
            return true;
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1, 1, 1, 1); } }
        public static Color red { get { return new Color(1, 0, 0, 1); } }
        public static Color operator *(Color c, float f) { return new Color(c.r * f, c.g * f, c.b * f, c.a * f); }
        public override string ToString() { return $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})"; }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        /// <summary>
        /// Any index other than 0 or 1 gives z; Unity throws for an index outside 0 to 2.
        /// </summary>
        public float this[int i] { get { return i == 0 ? x : i == 1 ? y : z; } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public override string ToString() { return $"({x:F2}, {y:F2}, {z:F2})"; }
    }

    public static class Mathf
    {
        public static float Round(float f) { return (float)Math.Round(f); }
        public static float Abs(float f) { return Math.Abs(f); }
    }
}
