// Stand-in for the Unity engine, which can't be had here: plain objects, game objects and transforms,
// sprites and UI images as src/ uses them. Nothing is drawn; the state is only held.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        static readonly List<Object> live = new List<Object>();
        bool destroyed;

        public string name { get; set; }
        public Object() => live.Add(this);
        public Object(IntPtr pointer) : base(pointer) { }

        /// <summary>
        /// Destruction takes effect at once in this stub, while Unity defers it to the end of the
        /// frame. A destroyed GameObject takes only its own components with it, whereas Unity also
        /// destroys the child objects under its transform.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            live.Remove(obj);
            if (obj is GameObject g) foreach (Component c in g.components) Destroy(c);
        }

        internal static T[] Live<T>() => live.OfType<T>().ToArray();

        // A destroyed object compares equal to null.
        static bool Gone(Object o) => (object)o == null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && Gone(this);
        public override int GetHashCode() => Pointer.GetHashCode();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>();
    }

    public static class Time
    {
        /// <summary>Advanced by the host, once a frame.</summary>
        public static int frameCount;
    }

    public struct Scene
    {
        public bool loaded;
        public bool IsValid() => loaded;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; private set; }
        public Scene scene = new Scene { loaded = true };
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        /// <summary>A RectTransform takes the place of the plain Transform.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            if (c is Transform t) { components.Remove(transform); transform = t; }
            components.Add(c);
            return c;
        }

        public void SetActive(bool value) => activeSelf = value;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
        public Component GetComponent(string type) => gameObject.components.Find(c => c.GetType().Name == type);
    }

    public class Transform : Component
    {
        readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Quaternion localRotation;

        public void SetParent(Transform p, bool worldPositionStays)
        {
            // The worldPositionStays argument is ignored and position is a plain field, so
            // reparenting changes no placement, where Unity recomputes the local transform.
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        public int GetSiblingIndex() => parent == null ? 0 : parent.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Insert(Math.Min(index, parent.children.Count), this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
    }

    public class Texture2D : Object
    {
        public int width, height;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// The texture, rect and pivot are ignored and an empty sprite comes back, unlike Unity,
        /// which builds the sprite from that region of the texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public static Vector2 operator *(Vector2 v, float f) => new Vector2(v.x * f, v.y * f);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00})");
    }

    public struct Vector3
    {
        public float x, y, z;
        public static Vector3 zero => default;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator /(Vector3 v, float f) => new Vector3(v.x / f, v.y / f, v.z / f);
    }

    public struct Vector3Int
    {
        public int x, y, z;
        public Vector3Int(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static implicit operator Vector3(Vector3Int v) => new Vector3(v.x, v.y, v.z);
    }

    public struct Quaternion { }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }
}

namespace UnityEngine.UI
{
    public class Image : Component
    {
        public Sprite sprite;
        public Color color = new Color(1f, 1f, 1f, 1f);
        public bool enabled = true, raycastTarget = true, preserveAspect;
        /// <summary>A UI image lays out with a RectTransform, added when its object has none.</summary>
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
    }
}
