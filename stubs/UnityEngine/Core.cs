// Stand-in for Unity's value types, clock, input, logging and rendering components
// (UnityEngine, UnityEngine.Rendering, UnityEngine.UI, TMPro).
// Renderers only hold their settings: no renderer is rebuilt.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Vector3's usual companions, these operators keep no tolerance: values are compared
    /// and combined exactly as the floats come.
    /// </summary>
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion Euler(float xDegrees, float yDegrees, float zDegrees)
        {
            Quaternion Axis(float degrees, Vector3 axis)
            {
                double half = degrees * Math.PI / 360.0;
                float s = (float)Math.Sin(half);
                return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
            }
            return Axis(yDegrees, Vector3.up) * Axis(xDegrees, new Vector3(1f, 0f, 0f)) * Axis(zDegrees, new Vector3(0f, 0f, 1f));
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode { E = 101, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        /// <summary>The host's part: presses or releases a key for the following frames.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held) Held.Add(key); else Held.Remove(key);
        }

        internal static void ReleaseAll() => Held.Clear();
    }

    public enum LogType { Error, Warning, Log, Exception }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
        public static event Action<string, string, LogType> logMessageReceived;
        internal static void Log(string text, LogType type)
        {
            Console.WriteLine(text);
            // The stack-trace argument is always blank in this stub, whereas Unity passes the
            // trace captured with the message.
            logMessageReceived?.Invoke(text, "", type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Log(message?.ToString(), LogType.Log);
        public static void LogWarning(object message) => Application.Log(message?.ToString(), LogType.Warning);
        public static void LogError(object message) => Application.Log(message?.ToString(), LogType.Error);
        public static void LogException(Exception exception) => Application.Log(exception.ToString(), LogType.Exception);
    }

    public static class LayerMask
    {
        /// <summary>
        /// Layer names come from this fixed table rather than from project settings; an unknown
        /// name gives -1, as in Unity.
        /// </summary>
        private static readonly string[] Layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "", "character", "piece", "terrain", "item", "", "", "", "piece_nonsolid" };
        public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);
    }

    public class Shader : Object
    {
        private static readonly string[] BuiltIn = { "Sprites/Default", "Standard" };
        /// <summary>
        /// Only these two names are found, each call making a new Shader; Unity finds any shader
        /// included in the build.
        /// </summary>
        public static Shader Find(string shaderName) =>
            Array.IndexOf(BuiltIn, shaderName) >= 0 ? new Shader { name = shaderName } : null;
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; name = shader.name; }
        public Shader shader { get; }
    }

    public class Mesh : Object { }
    public class Sprite : Object { }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        /// <summary>
        /// Held apart from sharedMaterials here, whereas in Unity sharedMaterial is the first entry
        /// of sharedMaterials and setting either changes the other.
        /// </summary>
        public Material sharedMaterial { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = Array.Empty<Vector3>();
        public bool useWorldSpace { get; set; }
        public bool loop { get; set; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public int numCapVertices { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, value); }
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, m_positions, Math.Min(positions.Length, m_positions.Length));
        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        /// <summary>No particles are simulated, so there is nothing to stop.</summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }
        public EmissionModule emission => new EmissionModule(this);

        public struct EmissionModule
        {
            private readonly ParticleSystem m_system;
            internal EmissionModule(ParticleSystem system) => m_system = system;
            public bool enabled { get => m_system.emissionEnabled; set => m_system.emissionEnabled = value; }
        }

        private bool emissionEnabled { get; set; } = true;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Behaviour
    {
        public string text { get; set; } = "";
        public UnityEngine.Color color { get; set; } = UnityEngine.Color.white;
    }
}
