// Stand-in for the Unity engine's runtime (UnityEngine): time, keyboard input, the screen and its
// immediate-mode GUI, layers, and the colliders, bodies and queries of the physics engine, working on
// the colliders' world bounds. The frame loop that drives them is in Host.cs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
    }

    public enum KeyCode
    {
        None, Backspace, Z, LeftShift, LeftAlt, RightAlt, AltGr, LeftControl, RightControl,
        UpArrow, DownArrow, LeftArrow, RightArrow, PageUp, PageDown,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode k) => Held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080 here, whereas Unity reports the size of the actual
        /// screen or window.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum EventType { Repaint, Layout }
    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
    }

    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize; }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        /// What was drawn in the last frame's OnGUI, for the host to read.
        internal static readonly List<(Rect rect, string text, Color color)> Drawn = new();
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = new Color(1, 1, 1, 1);

        /// <summary>
        /// This stub only records the rect, text and current colour for the host and ignores the
        /// style, whereas Unity draws the label with that style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (Event.current == null) throw new InvalidOperationException("GUI calls belong in OnGUI");
            Drawn.Add((position, text, color));
        }
    }

    public static class LayerMask
    {
        private static readonly string[] Names = new string[32];
        static LayerMask()
        {
            // Layer names come from a fixed table here, whereas Unity takes them from the
            // project's settings.
            Names[0] = "Default"; Names[9] = "character"; Names[10] = "piece"; Names[11] = "terrain";
            Names[12] = "item"; Names[14] = "character_trigger"; Names[15] = "static_solid"; Names[20] = "Default_small";
        }
        public static int NameToLayer(string n) => Array.IndexOf(Names, n);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
        public static int GetMask(params string[] names) =>
            names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public class Collider : Component
    {
        // Fields, so that Instantiate copies them as the engine does.
        public bool isTrigger;
        public bool enabled = true;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// World box of the shape; a disabled collider has an empty box at its position.
        public Bounds bounds => enabled ? Box() : new Bounds(transform.position, Vector3.zero);

        internal virtual Bounds Box() => new Bounds(transform.position, Vector3.zero);

        /// The world box around the eight corners of a local box.
        internal Bounds Around(Vector3 centre, Vector3 size) => Corners(p => transform.TransformPoint(centre + p), size * 0.5f);

        /// The box around the eight corners ±half, each put in place.
        internal static Bounds Corners(Func<Vector3, Vector3> place, Vector3 half)
        {
            var b = new Bounds(place(Vector3.zero), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(place(Vector3.Scale(half, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return b;
        }

        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);

        /// <summary>
        /// The ray is tested against the collider's world box, not its real shape as in Unity, and
        /// only distance and point are filled, leaving collider and normal unset.
        /// </summary>
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            Bounds b = bounds;
            float near = 0f, far = maxDistance;
            for (int i = 0; i < 3; i++)
            {
                float o = ray.origin[i], d = ray.direction[i];
                if (Math.Abs(d) < 1e-8f) { if (o < b.min[i] || o > b.max[i]) return false; continue; }
                float t1 = (b.min[i] - o) / d, t2 = (b.max[i] - o) / d;
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return false;
            }
            hit.distance = near;
            hit.point = ray.origin + ray.direction * near;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds Box() => Around(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Bounds Box()
        {
            Vector3 s = transform.lossyScale;
            float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            return new Bounds(transform.TransformPoint(center), Vector3.one * 2f * r);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;
        internal override Bounds Box()
        {
            Vector3 size = Vector3.one * radius * 2f;
            size[direction] = Math.Max(height, radius * 2f);
            return Around(center, size);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        internal override Bounds Box() => sharedMesh != null ? Around(sharedMesh.bounds.center, sharedMesh.bounds.size) : base.Box();
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Vector3 linearVelocity { get; set; }
        public bool useGravity = true;
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        private static readonly HashSet<(Collider, Collider)> Ignored = new();

        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            if (ignore) { Ignored.Add((a, b)); Ignored.Add((b, a)); }
            else { Ignored.Remove((a, b)); Ignored.Remove((b, a)); }
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => Ignored.Contains((a, b));

        /// Every enabled collider on a layer of the mask whose world box meets the turned box.
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask)
        {
            // World boxes are compared here, the query's and each collider's, whereas Unity tests
            // the real shapes, so near corners a turned box or a sphere can count as overlapping.
            Bounds box = Collider.Corners(p => center + orientation * p, halfExtents);
            int n = 0;
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                if (n < results.Length && c.enabled && (layerMask & 1 << c.gameObject.layer) != 0 && c.bounds.Intersects(box))
                    results[n++] = c;
            return n;
        }
    }
}
