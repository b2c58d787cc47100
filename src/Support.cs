/*
 * Recolours the local player's placement ghost with an estimate of the support it would get where
 * it stands. A Harmony postfix on Player.UpdatePlacementGhost keeps a cache of the ghost's
 * colliders. It recomputes at most every RecheckEvery seconds, or at once when the ghost moves.
 * Compute reads the piece's material values and its neighbours' support through reflection,
 * overlaps each ghost collider's enlarged box from Bound with nearby colliders, and turns each
 * touching support into a value reduced by its lever and direction. ColorFor maps the result to a
 * tint, which is applied every frame. Buffers and the cache are static and reused across calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BuildTweaks
{
    /// <summary>
    /// The support preview reworked.  The ghost's colliders are overlapped with what they touch,
    /// and the tint comes from the support those neighbours would give, taking the lever from the
    /// centre of mass and the direction each support point lies in.
    /// </summary>
    [HarmonyPatch]
    internal static class Support
    {
        /// <summary>
        /// If any of the first four lookups fails, AfterGhost does nothing; a missing ForceCom just
        /// counts as false.
        /// </summary>
        private static readonly FieldInfo Status = AccessTools.Field(typeof(Player), "m_placementStatus");
        private static readonly MethodInfo MaterialProps = AccessTools.Method(typeof(WearNTear), "GetMaterialProperties");
        private static readonly MethodInfo GetCom = AccessTools.Method(typeof(WearNTear), "GetCOM");
        private static readonly MethodInfo GetSupport = AccessTools.Method(typeof(WearNTear), "GetSupport");
        private static readonly FieldInfo ForceCom = AccessTools.Field(typeof(WearNTear), "m_forceCorrectCOMCalculation");
        /// <summary>
        /// Holds at most 128 overlap hits per ghost collider; further hits in one query are not
        /// seen.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[128];
        /// <summary>
        /// Parallel lists: a support point below the centre of mass and its value reduced with the
        /// soft factor, used by the pair check in Compute.
        /// </summary>
        private static readonly List<Vector3> Points = new List<Vector3>();
        private static readonly List<float> Values = new List<float>();
        /// <summary>
        /// The ghost's colliders: Compute overlaps from each of them, and hits on them are ignored.
        /// </summary>
        private static readonly HashSet<Collider> Own = new HashSet<Collider>();
        private static readonly Vector3[] Corners = new Vector3[8];
        private static int _mask;
        /// <summary>
        /// -2 marks "not looked up yet"; the layer and mask are filled on the first Compute.
        /// </summary>
        private static int _terrain = -2;
        private static readonly Color Breaks = new Color(0.45f, 0f, 0.22f);

        /// <summary>Cache per candidate position.  While the ghost does not move, the overlaps are
        /// only re-run every <see cref="RecheckEvery"/> seconds rather than every frame.</summary>
        private static GameObject _ghost;
        /// <summary>
        /// Together with _ghost, these form the cache key; _next is when a stationary ghost is
        /// checked again.
        /// </summary>
        private static Vector3 _pos;
        private static Quaternion _rot;
        private static float _next;
        private const float RecheckEvery = 0.25f;
        /// <summary>
        /// _logAt and _logged limit the debug line to changed text, at most once a second.
        /// </summary>
        private static float _logAt;
        private static Color _color;
        private static string _logged;

        /// <summary>
        /// Priority 200 is below Harmony's normal 400, so this postfix runs after normal-priority
        /// postfixes on the same method.
        /// </summary>
        [HarmonyPriority(200)]
        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        [HarmonyPostfix]
        private static void AfterGhost(Player __instance, GameObject ___m_placementGhost)
        {
            if (__instance != Player.m_localPlayer || !Plugin.SupportPreview.Value) return;

            GameObject g = ___m_placementGhost;
            if (g == null || !g.activeSelf) return;
            if (Status == null || MaterialProps == null || GetCom == null || GetSupport == null) return;
            // Goes on only while the player's placement status converts to zero.
            if (Convert.ToInt32(Status.GetValue(__instance)) != 0) return;

            Piece piece = __instance.GetSelectedPiece();
            WearNTear wnt = piece != null ? piece.GetComponent<WearNTear>() : null;
            // Only pieces whose WearNTear has m_noSupportWear set are tinted; others keep the
            // game's colour.
            if (wnt == null || !wnt.m_noSupportWear) return;

            Transform tr = g.transform;
            // A new ghost, position or rotation forces a recompute now; otherwise a still ghost
            // checked at t = 10.0 is checked again at 10.25.
            bool moved = g != _ghost || tr.position != _pos || tr.rotation != _rot;
            if (moved || Time.time >= _next)
            {
                if (g != _ghost)
                {
                    _ghost = g;
                    Own.Clear();
                    foreach (Collider c in g.GetComponentsInChildren<Collider>(true)) Own.Add(c);
                }
                _pos = tr.position;
                _rot = tr.rotation;
                _next = Time.time + RecheckEvery;

                float max;
                float min;
                float support = Compute(g, wnt, out max, out min);
                _color = ColorFor(support, max, min);

                if (Plugin.DetailedLog.Value && Time.time >= _logAt)
                {
                    string now = piece.name + " " + support.ToString("0") + "/" + max.ToString("0") +
                        " (breaks under " + min.ToString("0") + ")";
                    if (now != _logged)
                    {
                        _logged = now;
                        _logAt = Time.time + 1f;
                        Plugin.Debug("[support] " + now);
                    }
                }
            }

            // Applied every frame from the cached colour, with emission at 40% of it.
            MaterialMan.instance.SetValue(g, ShaderProps._Color, _color, false);
            MaterialMan.instance.SetValue(g, ShaderProps._EmissionColor, _color * 0.4f, false);
        }

        private static float Compute(GameObject g, WearNTear wnt, out float max, out float min)
        {
            // Filled through reflection in the order read below: max, min, stiff, soft.
            object[] args = new object[] { 0f, 0f, 0f, 0f };
            MaterialProps.Invoke(wnt, args);
            max = (float)args[0];
            min = (float)args[1];
            float stiff = (float)args[2];
            float soft = (float)args[3];

            if (_terrain == -2)
            {
                _terrain = LayerMask.NameToLayer("terrain");
                _mask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
            }

            bool forced = ForceCom != null && (bool)ForceCom.GetValue(wnt);
            // The ghost's centre of mass: its position plus the rotated m_comOffset.
            Vector3 com = g.transform.position + g.transform.rotation * wnt.m_comOffset;
            float worst = 0f;
            Points.Clear();
            Values.Clear();

            foreach (Collider c in Own)
            {
                if (c == null || c.isTrigger) continue;

                Vector3 centre;
                Vector3 half;
                Quaternion rot;
                if (!Bound(c, out centre, out half, out rot)) continue;

                int n = Physics.OverlapBoxNonAlloc(centre, half, Hits, rot, _mask);
                for (int i = 0; i < n; i++)
                {
                    Collider h = Hits[i];
                    // Colliders with a rigidbody or trigger are skipped, as are the ghost's own.
                    if (h == null || h.attachedRigidbody != null || h.isTrigger) continue;
                    if (Own.Contains(h)) continue;

                    // Touching terrain, or any solid without a WearNTear above it, returns full
                    // support (max) at once.
                    if (h.gameObject.layer == _terrain) return max;

                    WearNTear other = h.GetComponentInParent<WearNTear>();
                    if (other == null) return max;
                    if (!other.m_supports) continue;

                    // Lever is the distance to the neighbour's centre of mass plus 0.1, or to its
                    // transform if that is shorter and the COM is not forced; 2.0 against 1.5
                    // gives 1.6.
                    float lever = Vector3.Distance(com, Com(other)) + 0.1f;
                    float fromPiece = Vector3.Distance(com, other.transform.position) + 0.1f;
                    if (fromPiece < lever && !forced) lever = fromPiece;

                    float value = (float)GetSupport.Invoke(other, null);
                    // Baseline value * (1 - stiff * lever): value 100, stiff 0.1, lever 1.6 gives
                    // 84.
                    worst = Mathf.Max(worst, value - stiff * lever * value);

                    Vector3 at = SupportPoint(com, other, h);
                    // Points not at least 5 cm below the centre of mass keep only the baseline
                    // above.
                    if (at.y >= com.y + 0.05f) continue;

                    Vector3 dir = (at - com).normalized;
                    if (dir.y < 0f)
                    {
                        // Straight down (dir.y = -1) gives t = 1 and the soft factor; near
                        // horizontal gives t near 0 and the stiff factor.
                        float t = Mathf.Acos(1f - Mathf.Abs(dir.y)) / (Mathf.PI * 0.5f);
                        float s = Mathf.Lerp(stiff, soft, t);
                        worst = Mathf.Max(worst, value - s * lever * value);
                    }
                    Points.Add(at);
                    Values.Add(value - soft * lever * value);
                }
            }

            // Any pair of recorded points at least 100 degrees apart around the centre of mass,
            // seen from above, can raise the result to their mean: values 60 and 80 with worst 50
            // give 70.
            for (int i = 0; i < Points.Count - 1; i++)
            {
                Vector3 a = Points[i] - com; a.y = 0f;
                for (int j = i + 1; j < Points.Count; j++)
                {
                    float mean = (Values[i] + Values[j]) * 0.5f;
                    if (mean <= worst) continue;

                    Vector3 b = Points[j] - com; b.y = 0f;
                    if (Vector3.Angle(a, b) >= 100f) worst = mean;
                }
            }

            // Capped so the estimate never exceeds max.
            return Mathf.Min(worst, max);
        }

        /// <summary>
        /// World bounds of a collider, grown on each face by 15 cm so touching neighbours are found.
        /// </summary>
        private static bool Bound(Collider c, out Vector3 centre, out Vector3 half, out Quaternion rot)
        {
            // Box colliders give an exact rotated box scaled by lossyScale; other types use
            // axis-aligned world bounds with identity rotation.
            Transform tr = c.transform;
            BoxCollider b = c as BoxCollider;
            Vector3 size;
            if (b != null)
            {
                rot = tr.rotation;
                centre = tr.position + tr.TransformVector(b.center);
                Vector3 s = tr.lossyScale;
                size = new Vector3(s.x * b.size.x, s.y * b.size.y, s.z * b.size.z);
            }
            else
            {
                /* A disabled collider's bounds collapse to a point at its position, so rebuild them
                   from the local mesh bounds instead. */
                rot = Quaternion.identity;
                Bounds wb;
                if (c.enabled) wb = c.bounds;
                else
                {
                    MeshCollider m = c as MeshCollider;
                    if (m == null || m.sharedMesh == null) { centre = half = Vector3.zero; return false; }
                    Bounds l = m.sharedMesh.bounds;
                    Vector3 lo = l.min, hi = l.max;
                    for (int i = 0; i < 8; i++)
                        Corners[i] = tr.TransformPoint(new Vector3(
                            (i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z));
                    wb = new Bounds(Corners[0], Vector3.zero);
                    for (int i = 1; i < 8; i++) wb.Encapsulate(Corners[i]);
                }
                centre = wb.center;
                size = wb.size;
            }
            // Grows each face by 0.15: a size of 2 gives a half extent of 1.15.
            half = (size + new Vector3(0.30f, 0.30f, 0.30f)) * 0.5f;
            return true;
        }

        private static Vector3 Com(WearNTear w)
        {
            return (Vector3)GetCom.Invoke(w, null);
        }

        /// <summary>
        /// Non-convex mesh colliders use a ray straight down from the centre of mass, up to 10
        /// units. On a miss, the midpoint between both centres of mass is used. Other colliders use
        /// ClosestPoint.
        /// </summary>
        private static Vector3 SupportPoint(Vector3 com, WearNTear other, Collider c)
        {
            MeshCollider m = c as MeshCollider;
            if (m != null && !m.convex)
            {
                RaycastHit rh;
                if (m.Raycast(new Ray(com, Vector3.down), out rh, 10f)) return rh.point;
                return (com + Com(other)) * 0.5f;
            }
            return c.ClosestPoint(com);
        }

        private static Color ColorFor(float support, float max, float min)
        {
            // At or above max the tint is light blue; below min it is Breaks.
            if (support >= max) return new Color(0.6f, 0.8f, 1f);
            if (support < min) return Breaks;

            // t runs from 0 at min to 1 at half of max: max 100, min 20 and support 35 give t =
            // 0.5.
            float t = Mathf.Clamp01((support - min) / (max * 0.5f - min));
            Color c = Color.Lerp(new Color(1f, 0f, 0f), new Color(0f, 1f, 0f), t);
            float h, s, v;
            Color.RGBToHSV(c, out h, out s, out v);
            // As t rises, saturation falls from 1 to 0.5 and brightness from 1.2 to 0.9.
            return Color.HSVToRGB(h, Mathf.Lerp(1f, 0.5f, t), Mathf.Lerp(1.2f, 0.9f, t));
        }
    }
}
