using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BuildTweaks;

/// Keeps placed fires near the local player fuelled, and gives placed fires and a torch held in
/// hand a heat area like the campfire's, so that they warm the player.
[HarmonyPatch]
internal static class Fires
{
    /// <summary>
    /// Every fireplace that has woken; destroyed ones are dropped during the scan.
    /// </summary>
    private static readonly List<Fireplace> All = new();

    private const float ScanEvery = 7f;
    /// <summary>
    /// A fire is refuelled only once it holds less than 1 unit of fuel.
    /// </summary>
    private const float RefillBelow = 1f;

    // Name of the heat area objects added here.
    private const string HeatName = "BuildTweaks_Heat";

    // Learned from the fire_pit prefab's heat area, 3 m when it has none.
    private static float _heatRadius = -1f;
    /// <summary>
    /// Both stay -1 until HeatShape has learned them.
    /// </summary>
    private static int _heatLayer = -1;

    private static readonly System.Reflection.FieldInfo RightItem =
        AccessTools.Field(typeof(Humanoid), "m_rightItem");
    private static readonly System.Reflection.FieldInfo LeftItem =
        AccessTools.Field(typeof(Humanoid), "m_leftItem");

    private static float _nextScan;
    private static GameObject _handHeat;

    /// Every fireplace that wakes is remembered for refuelling and, when enabled, given a heat area.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Fireplace), "Awake")]
    private static void Seen(Fireplace __instance)
    {
        All.Add(__instance);
        // Read only at Awake, so turning FiresWarm on does not warm fires that are already awake.
        if (Plugin.FiresWarm.Value) AddHeat(__instance);
    }

    internal static void Update()
    {
        Player p = Player.m_localPlayer;
        if (p == null)
        {
            if (_handHeat != null) UnityEngine.Object.Destroy(_handHeat);
            return;
        }

        // Runs every frame, before the scan throttle.
        HandTorch(p);

        if (Time.time < _nextScan) return;
        // Set before the AutoLight check, so enabling it takes effect on the next 7 s tick.
        _nextScan = Time.time + ScanEvery;
        if (!Plugin.AutoLight.Value) return;

        float r = Plugin.AutoLightRange.Value;
        Vector3 at = p.transform.position;
        int lit = 0;
        // Walked backwards so RemoveAt does not skip the entry after a removed one.
        for (int i = All.Count - 1; i >= 0; i--)
        {
            Fireplace f = All[i];
            if (f == null) { All.RemoveAt(i); continue; }
            // Fires that never burn out, cannot be refilled or hold no fuel are left alone.
            if (f.m_infiniteFuel || !f.m_canRefill || f.m_maxFuel <= 0f) continue;
            if (f.GetComponent<Piece>() == null) continue; // not a placed piece
            if ((f.transform.position - at).sqrMagnitude > r * r) continue;

            ZNetView view = f.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) continue;
            ZDO z = view.GetZDO();
            // A missing state reads as 1, on; only a fire that can be turned off and is off is
            // skipped.
            if (f.m_canTurnOff && z.GetInt(ZDOVars.s_state, 1) == 0) continue; // turned off by its owner
            if (z.GetFloat(ZDOVars.s_fuel) >= RefillBelow) continue;

            // The fire is filled to its maximum, not topped up by a fixed amount.
            view.InvokeRPC("RPC_SetFuelAmount", f.m_maxFuel);
            lit++;
        }
        if (lit > 0)
            Plugin.Debug("[fires] lit " + lit + " fire(s) within " + r.ToString("0") + " m");
    }

    /// Learns the radius and layer of the campfire's heat area once, from the fire_pit prefab;
    /// false while that prefab cannot be looked up yet.
    private static bool HeatShape()
    {
        // A positive radius means already learned; every later call returns here.
        if (_heatRadius > 0f) return true;
        GameObject prefab = ZNetScene.instance != null
            ? ZNetScene.instance.GetPrefab("fire_pit") : null;
        // ZNetScene not ready yet: AddHeat gives up for this fire, and HandTorch tries again next
        // frame.
        if (prefab == null) return false;
        foreach (EffectArea e in prefab.GetComponentsInChildren<EffectArea>(true))
        {
            if ((e.m_type & EffectArea.Type.Heat) == 0) continue;
            // A sphere gives its radius, any other collider the half diagonal of its bounds.
            Collider col = e.GetComponent<Collider>();
            SphereCollider sphere = col as SphereCollider;
            // Largest axis of the world scale: radius 2 under scale (1, 1.5, 1) gives 3 m.
            float scale = Mathf.Max(e.transform.lossyScale.x, Mathf.Max(e.transform.lossyScale.y,
                e.transform.lossyScale.z));
            _heatRadius = sphere != null ? sphere.radius * scale
                : col != null ? col.bounds.extents.magnitude
                : 3f;
            _heatLayer = e.gameObject.layer;
            Plugin.Debug("[fires] campfire warmth: radius " + _heatRadius.ToString("0.0") + " m, layer "
                         + LayerMask.LayerToName(_heatLayer));
            return true;
        }
        // The prefab has no heat area.
        _heatRadius = 3f;
        _heatLayer = LayerMask.NameToLayer("character_trigger");
        Plugin.Debug("[fires] campfire warmth not found, using 3 m");
        return true;
    }

    /// A player-only heat area of the learned radius, as a trigger sphere under parent, its radius
    /// corrected for the parent's scale.
    private static GameObject NewHeat(Transform parent, Vector3 localPos)
    {
        GameObject go = new(HeatName);
        // Kept inactive until set up, so the EffectArea does not wake before its collider and type
        // exist.
        go.SetActive(false);
        go.layer = _heatLayer;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPos;

        SphereCollider col = go.AddComponent<SphereCollider>();
        col.isTrigger = true;
        Vector3 s = parent.lossyScale;
        // Collider radius is in local units: 3 m under a parent scaled 2 becomes 1.5. The 0.01
        // floor avoids dividing by zero.
        float scale = Mathf.Max(0.01f, Mathf.Max(s.x, Mathf.Max(s.y, s.z)));
        col.radius = _heatRadius / scale;

        EffectArea area = go.AddComponent<EffectArea>();
        area.m_type = EffectArea.Type.Heat;
        area.m_playerOnly = true;

        go.SetActive(true);
        return go;
    }

    private static void AddHeat(Fireplace f)
    {
        if (f == null || f.GetComponent<Piece>() == null || f.m_enabledObject == null) return;
        foreach (EffectArea e in f.GetComponentsInChildren<EffectArea>(true))
            if ((e.m_type & EffectArea.Type.Heat) != 0) return; // already one
        if (!HeatShape()) return;
        // As a child of m_enabledObject, the heat area is active only while that object is.
        Transform host = f.m_enabledObject.transform;
        // Half a metre above the fire's origin, given in the host's local space.
        NewHeat(host, host.InverseTransformPoint(f.transform.position + Vector3.up * 0.5f));
    }

    /// A heat area on the local player while a torch is held, removed when it is not.
    private static void HandTorch(Player p)
    {
        // HeatShape comes last, so the prefab is only looked up while a torch is held.
        bool want = Plugin.TorchWarms.Value && HoldsTorch(p) && HeatShape();
        if (want && _handHeat == null)
        {
            _handHeat = NewHeat(p.transform, Vector3.up * 1f);
            Plugin.Debug("[fires] torch in hand: warm");
        }
        else if (!want && _handHeat != null)
        {
            UnityEngine.Object.Destroy(_handHeat);
            _handHeat = null;
        }
    }

    private static bool HoldsTorch(Player p)
    {
        ItemDrop.ItemData r = RightItem != null ? RightItem.GetValue(p) as ItemDrop.ItemData : null;
        ItemDrop.ItemData l = LeftItem != null ? LeftItem.GetValue(p) as ItemDrop.ItemData : null;
        return IsTorch(r) || IsTorch(l);
    }

    /// A torch by its item type, or by the name of its drop prefab.
    private static bool IsTorch(ItemDrop.ItemData it) =>
        it != null && it.m_shared != null && (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch ||
        (it.m_dropPrefab != null && it.m_dropPrefab.name == "Torch"));
}
