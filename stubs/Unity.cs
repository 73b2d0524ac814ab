// Stand-in for the Unity engine (UnityEngine): only the members that the plug-in, the example host and
// the tests call. The host adds behaviours and runs frames; the screen is the console; no pixels are drawn.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool m_destroyed;

        // Unity's null rule: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Destroy acts at once here: a behaviour leaves the frame list, gets OnDestroy and
        /// compares equal to null immediately, while Unity delays destruction until after the
        /// current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is MonoBehaviour behaviour)
            {
                MonoBehaviour.s_live.Remove(behaviour);
                behaviour.SendMessage("OnDestroy");
            }
            obj.m_destroyed = true;
        }
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class Component : Object
    {
        public Transform transform = new Transform();
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();

        // The host's AddComponent: creates the behaviour and runs its Awake, private or not, as Unity does.
        public static MonoBehaviour Add(Type type)
        {
            var behaviour = (MonoBehaviour)Activator.CreateInstance(type);
            s_live.Add(behaviour);
            // Only Awake runs here; Unity also calls OnEnable after Awake and Start before the
            // first Update.
            behaviour.SendMessage("Awake");
            return behaviour;
        }

        // One frame: Update on each live behaviour, then OnGUI when the frame is drawn.
        public static void RunFrame(bool draw)
        {
            foreach (MonoBehaviour behaviour in s_live.ToArray())
            {
                behaviour.SendMessage("Update");
            }
            // OnGUI runs once per drawn frame here, while Unity may call it several times per
            // frame, once for each GUI event.
            foreach (MonoBehaviour behaviour in draw ? s_live.ToArray() : new MonoBehaviour[0])
            {
                behaviour.SendMessage("OnGUI");
            }
        }

        internal void SendMessage(string name)
        {
            MethodInfo method = GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            method?.Invoke(this, null);
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x; this.y = y; this.z = z;
        }
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x; this.y = y; this.z = z; this.w = w;
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value)
        {
            return Math.Max(0f, Math.Min(1f, value));
        }

        public static float Lerp(float a, float b, float t)
        {
            return LerpUnclamped(a, b, Clamp01(t));
        }

        public static float LerpUnclamped(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        public static float Max(float a, float b)
        {
            return Math.Max(a, b);
        }
    }

    public static class Time
    {
        // Advanced by the host: from a clock in the example, directly in the tests.
        public static float realtimeSinceStartup;
    }

    public static class Shader
    {
        public static int PropertyToID(string name)
        {
            return name.GetHashCode();
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, float[]> m_floatArrays = new Dictionary<int, float[]>();

        public void SetFloatArray(int nameID, float[] values)
        {
            m_floatArrays[nameID] = (float[])values.Clone();
        }

        public float[] GetFloatArray(int nameID)
        {
            return m_floatArrays.TryGetValue(nameID, out float[] values) ? values : null;
        }
    }

    public class MeshRenderer : Component
    {
        public Material material = new Material();
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
    }

    public class Texture2D : Object
    {
        public static Texture2D whiteTexture = new Texture2D();
    }

    public static class Screen
    {
        public static int height = 1080;
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize;
        public bool wordWrap, richText;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText;
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white;

        public static void DrawTexture(Rect position, Texture2D image)
        {
            // The stand-in screen is the console: a texture leaves no trace on it.
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            // Position and style are ignored: the text goes to the console as one line instead of
            // being drawn in the rect as in Unity.
            Console.WriteLine(text);
        }
    }
}
