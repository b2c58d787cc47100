/*
 * Gives snap points to every buildable piece prefab that has none, and lets the search distance
 * for snap points be set. A Harmony postfix on ZNetScene.Awake goes through the scene's prefabs.
 * For each prefab that has a Piece, passes Fits, is not named in the NoSnapPieces list and has no
 * child tagged "snappoint", LocalBox measures its colliders in the prefab's own frame. Add then
 * creates ten tagged child objects: the eight box corners and the centres of the bottom and top
 * faces. A separate prefix on Player.FindClosestSnapPoints replaces the search distance.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BuildTweaks
{
    /// <summary>
    /// Snap every piece in the game.  Anything without snap points gets a set around its outline,
    /// and the placement reach can be set so those points are found.
    /// </summary>
    [HarmonyPatch]
    internal static class Snapping
    {
        private const string PointName = "BuildTweaks_snap";

        /// <summary>
        /// Set only once a pass gets past the config check, so prefabs are changed at most once; an
        /// Awake seen while SnapEverything is off leaves it false, and a later Awake can still add
        /// points.
        /// </summary>
        private static bool _done;

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        private static void AddPoints(ZNetScene __instance)
        {
            if (_done || !Plugin.SnapEverything.Value || __instance == null) return;
            _done = true;

            HashSet<string> skip = new HashSet<string>();
            // A null setting counts as empty; entries are trimmed and lower-cased and blanks are
            // dropped, so " Foo, bar ,," gives {"foo", "bar"}.
            foreach (string n in (Plugin.NoSnapPieces.Value ?? "").Split(','))
            {
                string t = n.Trim();
                if (t.Length > 0) skip.Add(t.ToLowerInvariant());
            }

            int added = 0;
            foreach (GameObject o in __instance.m_prefabs)
            {
                if (o == null || skip.Contains(o.name.ToLowerInvariant())) continue;
                Piece p = o.GetComponent<Piece>();
                if (p == null || !Fits(o, p)) continue;
                // Only direct children are checked, and prefabs that already have points keep
                // their own set untouched.
                if (HasPoints(o.transform)) continue;

                Bounds box;
                if (!LocalBox(o.transform, out box)) continue;
                // Pieces whose largest extent is under 0.25 units get no points, for example a 0.2
                // x 0.1 x 0.2 box.
                if (Mathf.Max(box.size.x, Mathf.Max(box.size.y, box.size.z)) < 0.25f) continue;

                Vector3 lo = box.min, hi = box.max;
                // Bits 0, 1 and 2 of i pick min or max on x, y and z; i = 5 (binary 101) gives
                // (hi.x, lo.y, hi.z).
                for (int i = 0; i < 8; i++)
                {
                    Add(o.transform, new Vector3((i & 1) == 0 ? lo.x : hi.x,
                                                 (i & 2) == 0 ? lo.y : hi.y,
                                                 (i & 4) == 0 ? lo.z : hi.z));
                }
                Add(o.transform, new Vector3(box.center.x, lo.y, box.center.z));
                Add(o.transform, new Vector3(box.center.x, hi.y, box.center.z));
                // Counts pieces, not points; each counted piece got ten.
                added++;
                Plugin.Debug("snap points added to " + o.name + " (box " + box.size.x.ToString("0.00") +
                    " x " + box.size.y.ToString("0.00") + " x " + box.size.z.ToString("0.00") + ")");
            }
            Plugin.Log.LogInfo("snap points added to " + added + " pieces that had none");
        }

        /// <summary>
        /// Rejects pieces restricted to cultivated ground or water, and prefabs whose root object
        /// carries any of the listed components; GetComponent looks only at the root, not at
        /// children.
        /// </summary>
        private static bool Fits(GameObject prefab, Piece piece)
        {
            if (piece.m_cultivatedGroundOnly) return false;
            if (piece.m_waterPiece) return false;
            if (prefab.GetComponent<TerrainModifier>() != null) return false;
            if (prefab.GetComponent<TerrainOp>() != null) return false;
            if (prefab.GetComponent<Plant>() != null) return false;
            if (prefab.GetComponent<Pickable>() != null) return false;
            if (prefab.GetComponent<Ship>() != null) return false;
            if (prefab.GetComponent<Vagon>() != null) return false;
            if (prefab.GetComponent<Character>() != null) return false;
            if (prefab.GetComponent<ItemDrop>() != null) return false;
            return true;
        }

        private static bool HasPoints(Transform t)
        {
            for (int i = 0; i < t.childCount; i++)
                if (t.GetChild(i).CompareTag("snappoint")) return true;
            return false;
        }

        /// <summary>
        /// With worldPositionStays false, the localPosition set next is in the root's own frame,
        /// the same frame LocalBox measures in.
        /// </summary>
        private static void Add(Transform root, Vector3 local)
        {
            GameObject go = new GameObject(PointName);
            go.tag = "snappoint";
            go.transform.SetParent(root, false);
            go.transform.localPosition = local;
        }

        /// <summary>Every collider in the piece, measured in the piece's own frame.</summary>
        private static bool LocalBox(Transform root, out Bounds box)
        {
            // The zero box is only a default: the first corner replaces it, so the origin is not
            // pulled into the result.
            box = new Bounds(Vector3.zero, Vector3.zero);
            bool any = false;
            Matrix4x4 toLocal = root.worldToLocalMatrix;

            // Includes colliders on inactive children; triggers are skipped below.
            Collider[] all = root.GetComponentsInChildren<Collider>(true);
            foreach (Collider c in all)
            {
                if (c == null || c.isTrigger) continue;

                Vector3 centre;
                Vector3 size;
                BoxCollider b = c as BoxCollider;
                MeshCollider m = c as MeshCollider;
                CapsuleCollider cap = c as CapsuleCollider;
                SphereCollider s = c as SphereCollider;
                // A mesh collider uses its mesh bounds. A capsule is 2r wide on every axis and,
                // along its direction axis, the larger of height and 2r: r = 0.5, h = 3, direction
                // 1 gives 1 x 3 x 1. Other collider types are ignored.
                if (b != null) { centre = b.center; size = b.size; }
                else if (m != null && m.sharedMesh != null) { centre = m.sharedMesh.bounds.center; size = m.sharedMesh.bounds.size; }
                else if (cap != null) { centre = cap.center; size = Vector3.one * cap.radius * 2f; size[cap.direction] = Mathf.Max(cap.height, cap.radius * 2f); }
                else if (s != null) { centre = s.center; size = Vector3.one * s.radius * 2f; }
                else continue;

                // Maps collider-local points into the root's frame, so rotated or scaled children
                // still land correctly; the resulting box is axis-aligned in that frame.
                Matrix4x4 sub = toLocal * c.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = centre + Vector3.Scale(size * 0.5f,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 w = sub.MultiplyPoint3x4(p);
                    if (!any) { box = new Bounds(w, Vector3.zero); any = true; }
                    else box.Encapsulate(w);
                }
            }
            return any;
        }

        /// <summary>Overrides the distance within which snap points are searched.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "FindClosestSnapPoints")]
        private static void Reach(ref float maxSnapDistance)
        {
            // A value of zero or less keeps the distance the game passed in.
            if (Plugin.SnapDistance.Value > 0f) maxSnapDistance = Plugin.SnapDistance.Value;
        }
    }
}
