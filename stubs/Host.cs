// Stand-in for the engine's player loop, and the host's hands on it: one call runs a frame (Update,
// the physics step, OnGUI), the host says which keys are held and reads what the frame drew.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace StandIn
{
    public static class Host
    {
        private static readonly HashSet<KeyCode> Before = new HashSet<KeyCode>();

        public static void Hold(params KeyCode[] keys) { foreach (KeyCode k in keys) Input.Held.Add(k); }
        public static void Release(params KeyCode[] keys) { foreach (KeyCode k in keys) Input.Held.Remove(k); }
        public static void ReleaseAll() => Input.Held.Clear();

        /// The texts that the last frame's OnGUI drew.
        public static List<string> Labels => GUI.Drawn.Select(d => d.text).ToList();

        public static void Run(float seconds, float dt = 1f / 30f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += dt) Frame(dt);
        }

        public static void Frame(float dt = 1f / 30f)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Input.Down.Clear();
            Input.Down.UnionWith(Input.Held.Except(Before));
            Before.Clear();
            Before.UnionWith(Input.Held);

            Send("Update");

            Time.fixedDeltaTime = dt;
            Time.fixedTime += dt;
            Send("FixedUpdate");
            var colliders = Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => c.enabled).ToList();
            foreach (Rigidbody body in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
                foreach (Collider own in body.GetComponents<Collider>().Where(c => c.enabled && !c.isTrigger))
                    foreach (Collider trigger in colliders.Where(c => c.isTrigger && c != null))
                        if (!Physics.GetIgnoreCollision(trigger, own) && trigger.bounds.Intersects(own.bounds))
                            foreach (MonoBehaviour mb in Live(trigger.gameObject)) mb.Call("OnTriggerStay", own);
            foreach (Rigidbody body in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None)) Move(body, dt, colliders);

            GUI.Drawn.Clear();
            Event.current = new Event { type = EventType.Repaint };
            Send("OnGUI");
            Event.current = null;
        }

        private static IEnumerable<MonoBehaviour> Live(GameObject go) =>
            go._components.OfType<MonoBehaviour>().Where(m => m._awake && m.enabled && !m._destroyed).ToArray();

        private static void Send(string message)
        {
            foreach (MonoBehaviour mb in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                if (mb != null && mb._awake && mb.enabled && mb.gameObject.activeInHierarchy) mb.Call(message);
        }

        /// Gravity, then the velocity; the body stands on top of the terrain below it.
        private static void Move(Rigidbody body, float dt, List<Collider> colliders)
        {
            Vector3 v = body.linearVelocity;
            if (body.useGravity) v += Physics.gravity * dt;
            Vector3 p = body.position + v * dt;
            int terrain = LayerMask.NameToLayer("terrain");
            foreach (Collider c in colliders)
            {
                if (c == null || c.isTrigger || c.gameObject.layer != terrain) continue;
                Bounds b = c.bounds;
                if (p.x < b.min.x || p.x > b.max.x || p.z < b.min.z || p.z > b.max.z) continue;
                if (p.y < b.max.y) { p.y = b.max.y; v.y = Mathf.Max(v.y, 0f); }
            }
            body.linearVelocity = v;
            body.position = p;
        }
    }
}
