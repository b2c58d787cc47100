/*
 * Turns ladder pieces into ramps for the local player. Get measures a ramp once per piece from its
 * axis-aligned solid boxes and caches it. Each physics step, Climb asks Scan for nearby usable
 * ramps, picks one with Fits, caps the player's speed along it and steers the body's height toward
 * the ramp's line. While a ramp is in use, On and Off switch collisions between the player's
 * capsule and the ladder's colliders off and back on. The Stay prefix suppresses the game's auto
 * jump on those same ladders.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BuildTweaks;

/// Lets the local player walk up and down a ladder piece as a ramp running from its lowest step box
/// to its highest, instead of being thrown up by the game's auto jump.
[HarmonyPatch]
internal static class Ladder
{
    /// <summary>
    /// Speed caps in m/s along the rising direction, for walking and running.
    /// </summary>
    private const float MaxAlong = 2f;
    private const float MaxAlongRun = 2.8f;
    /// <summary>
    /// How far before the ramp's start, in metres, the player is already caught by it.
    /// </summary>
    private const float Lead = 0.5f;
    private const float ScanEvery = 0.2f;
    private const float ScanRadius = 4f;
    /// <summary>
    /// Gain from height error to vertical speed, clamped to ±3 m/s. A body 0.1 m below the line
    /// gets 1.2 m/s upward.
    /// </summary>
    private const float PullRate = 12f;
    /// <summary>
    /// Vertical tolerance, in metres, for stepping onto a ramp not yet in use.
    /// </summary>
    private const float Catch = 0.9f;

    private static Ramp _on;
    private static float _scanAt;
    private static Collider _body;

    private static readonly Dictionary<Piece, Ramp> Ramps = new();
    private static readonly List<Ramp> Near = new();
    private static readonly List<Piece> Found = new();

    private class Ramp
    {
        public Transform T;
        /// <summary>
        /// +1 when the ladder rises along the piece's forward (+z) axis, -1 when it rises backward.
        /// </summary>
        public float Sign;
        /// <summary>
        /// Distances along the rising direction where the ramp starts and ends, in the piece's
        /// frame.
        /// </summary>
        public float U0;
        public float U1;
        /// <summary>
        /// Height of the ramp's top in the piece's frame. The line starts at height 0 at U0.
        /// </summary>
        public float Y1;
        public float HalfX;
        public bool Ok;
        /// <summary>
        /// Every non-trigger collider of the piece; these are ignored against the player while on
        /// the ramp.
        /// </summary>
        public List<Collider> Solid = new();
    }

    /// The auto jump stays off for the local player on a ladder that is walked as a ramp.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(AutoJumpLedge), "OnTriggerStay")]
    private static bool Stay(AutoJumpLedge __instance, Collider collider)
    {
        if (!Plugin.SmoothLadders.Value) return true;
        Player player = collider.GetComponent<Player>();
        if (player == null || player != Player.m_localPlayer) return true;
        Piece piece = __instance.GetComponentInParent<Piece>();
        if (piece == null) return true;
        // Returning false skips the original OnTriggerStay, so the auto jump never fires on a
        // usable ramp.
        return !Get(piece).Ok;
    }

    /// The ramp of a piece, measured once from its untilted solid boxes: it starts at the lowest
    /// box's near face and rises to the top of the highest one.
    private static Ramp Get(Piece piece)
    {
        // Cached per piece; an entry whose transform was destroyed is measured again.
        if (Ramps.TryGetValue(piece, out Ramp r) && r.T != null) return r;

        r = new Ramp { T = piece.transform };
        Ramps[piece] = r;
        // Pieces without an auto-jump ledge are cached with Ok false and never used as ramps.
        if (piece.GetComponentInChildren<AutoJumpLedge>() == null) return r;

        Vector3 lowPos = Vector3.zero;
        Vector3 lowHalf = Vector3.zero;
        Vector3 highPos = Vector3.zero;
        Vector3 highHalf = Vector3.zero;
        float lowY = float.MaxValue;
        float highY = float.MinValue;

        foreach (Collider col in piece.GetComponentsInChildren<Collider>())
        {
            if (col.isTrigger) continue;
            r.Solid.Add(col);

            BoxCollider box = col as BoxCollider;
            // Boxes tilted more than 5° from the piece are still kept in Solid, but are not used
            // for measuring.
            if (box == null || Quaternion.Angle(box.transform.rotation, r.T.rotation) > 5f) continue;

            // Centre and half-size are moved into the piece's frame. The absolute value undoes
            // sign flips from the rotation.
            Vector3 center = r.T.InverseTransformPoint(box.transform.TransformPoint(box.center));
            Vector3 half = r.T.InverseTransformVector(box.transform.TransformVector(box.size * 0.5f));
            half = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z));
            if (center.y < lowY)
            {
                lowY = center.y;
                lowPos = center;
                lowHalf = half;
            }
            if (center.y > highY)
            {
                highY = center.y;
                highPos = center;
                highHalf = half;
            }
        }

        // Needs at least 0.3 m of both height and depth between the lowest and highest boxes. A
        // single box that is both lowest and highest fails here.
        if (r.Solid.Count == 0 || highY - lowY < 0.3f || Mathf.Abs(highPos.z - lowPos.z) < 0.3f)
        {
            Plugin.Log.LogInfo("[ladder] " + piece.name + " has no step boxes I understand, left as the game makes it");
            return r;
        }

        r.Sign = Mathf.Sign(highPos.z - lowPos.z);
        // Low box at z 0.2 and high box at z 1.2, each with half depth 0.1 and Sign +1, give U0
        // 0.1 and U1 1.1, the near faces.
        r.U0 = lowPos.z * r.Sign - lowHalf.z;
        r.U1 = highPos.z * r.Sign - highHalf.z;
        r.Y1 = highPos.y + highHalf.y;
        r.HalfX = Mathf.Max(lowHalf.x, highHalf.x);
        // The ramp must run for more than 0.2 m.
        r.Ok = r.U1 > r.U0 + 0.2f;
        Plugin.Debug("[ladder] " + piece.name + ": ramp from u " + r.U0.ToString("0.00") + " to " +
                     r.U1.ToString("0.00") + ", top " + r.Y1.ToString("0.00") + ", " + r.Solid.Count + " solid parts");
        return r;
    }

    /// While on a ramp, the local player's speed along it is capped and the body is held to the
    /// ramp's line, with the ladder's own colliders ignored.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    private static void Climb(Character __instance, Rigidbody ___m_body, bool ___m_running, Vector3 ___m_moveDir,
        ref float ___m_lastGroundTouch, ref float ___m_maxAirAltitude)
    {
        if (__instance != Player.m_localPlayer) return;
        if (!Plugin.SmoothLadders.Value || __instance.IsDead() || __instance.IsAttached() ||
            __instance.IsSwimming() || __instance.IsDebugFlying())
        {
            Off();
            return;
        }

        Scan(___m_body.position);

        float lineY = 0f;
        Ramp ramp = null;
        // The ramp already in use is kept without the Catch test, so small height errors don't
        // drop the player off it.
        if (_on != null && Fits(_on, ___m_body.position, true, out lineY))
        {
            ramp = _on;
        }
        else
        {
            foreach (Ramp r in Near)
            {
                if (Fits(r, ___m_body.position, false, out lineY))
                {
                    ramp = r;
                    break;
                }
            }
        }
        if (ramp == null)
        {
            Off();
            return;
        }

        On(ramp, __instance);

        Vector3 velocity = ___m_body.linearVelocity;
        // The ramp's rising direction, flattened to the ground.
        Vector3 up = ramp.T.forward * ramp.Sign;
        up.y = 0f;
        up.Normalize();

        Vector3 flat = new(velocity.x, 0f, velocity.z);
        float along = Vector3.Dot(flat, up);
        float max = ___m_running ? MaxAlongRun : MaxAlong;
        float capped = Mathf.Clamp(along, -max, max);
        // Only the component along the ramp is clamped; sideways speed is kept.
        flat += up * (capped - along);
        // With no move input, horizontal motion stops so that the player does not slide.
        if (___m_moveDir.sqrMagnitude < 0.01f) flat = Vector3.zero;

        float targetY = ramp.T.TransformPoint(new Vector3(0f, lineY, 0f)).y;
        float slope = ramp.Y1 / (ramp.U1 - ramp.U0);
        // Vertical speed follows horizontal progress. With Y1 2 over a run of 1, slope is 2, so 2
        // m/s along gives 4 m/s up.
        float rise = lineY > 0f ? Vector3.Dot(flat, up) * slope : 0f;
        float pull = Mathf.Clamp((targetY - ___m_body.position.y) * PullRate, -3f, 3f);
        // Adds back one physics step of gravity to cancel what gravity takes away in that step.
        float vertical = rise + pull + (___m_body.useGravity ? -Physics.gravity.y * Time.fixedDeltaTime : 0f);

        ___m_body.linearVelocity = new Vector3(flat.x, vertical, flat.z);
        // Marks the body as just grounded and restarts the highest-altitude record at the current
        // height.
        ___m_lastGroundTouch = 0f;
        ___m_maxAirAltitude = ___m_body.position.y;
    }

    private static void Scan(Vector3 at)
    {
        if (Time.fixedTime < _scanAt) return;
        _scanAt = Time.fixedTime + ScanEvery;

        Near.Clear();
        Found.Clear();
        Piece.GetAllPiecesInRadius(at, ScanRadius, Found);
        foreach (Piece piece in Found)
        {
            if (piece == null) continue;
            Ramp r = Get(piece);
            if (r.Ok) Near.Add(r);
        }

        // If the current ladder was destroyed, its collisions are restored here.
        if (_on != null && _on.T == null) Off();
    }

    /// Whether pos is over the ramp, and the height of the ramp's line there in the piece's frame.
    /// A ramp not yet walked also needs the body close to that line.
    private static bool Fits(Ramp r, Vector3 pos, bool already, out float lineY)
    {
        lineY = 0f;
        if (r.T == null) return false;

        Vector3 local = r.T.InverseTransformPoint(pos);
        float u = local.z * r.Sign;
        // u at or past U1 fails, so the player leaves the ramp at its top edge. The sideways
        // margin is 0.3 m.
        if (Mathf.Abs(local.x) > r.HalfX + 0.3f || u < r.U0 - Lead || u >= r.U1) return false;

        // Inside the Lead zone, the clamp keeps lineY at 0. With U0 0.1, U1 1.1 and Y1 2, u 0.6
        // gives 1.0.
        lineY = Mathf.Lerp(0f, r.Y1, Mathf.Clamp01((u - r.U0) / (r.U1 - r.U0)));
        return already || Mathf.Abs(local.y - lineY) <= Catch;
    }

    private static void On(Ramp r, Character c)
    {
        if (_on == r) return;
        // Restores the previous ramp's collisions before switching.
        Off();

        _body = c.GetComponent<CapsuleCollider>();
        // Without a capsule, _on stays unset and no collisions are ignored.
        if (_body == null) return;
        foreach (Collider col in r.Solid)
            if (col != null) Physics.IgnoreCollision(_body, col, true);

        _on = r;
        Plugin.Debug("[ladder] on the ramp of " + r.T.name);
    }

    private static void Off()
    {
        if (_on == null) return;

        if (_body != null)
        {
            foreach (Collider col in _on.Solid)
                if (col != null) Physics.IgnoreCollision(_body, col, false);
        }

        Plugin.Debug("[ladder] off the ramp of " + (_on.T != null ? _on.T.name : "a ladder"));
        _on = null;
    }
}
