// Stand-in for the game's building pieces (global namespace): pieces and their cost, wear and
// support, fires, heat areas, stations and their extensions, chests, ships, ladders, wards and
// no-build zones, each doing in its plainest form what the game does.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public interface IRemoved
{
    void OnRemoved();
}

[Serializable]
public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID creator = default) =>
        m_effectPrefabs.Select(p => UnityEngine.Object.Instantiate(p, basePos, baseRot)).ToArray();
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Building, Furniture }

    public string m_name = "";
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    public CraftingStation m_craftingStation;
    public GameObject m_destroyedLootPrefab;
    public bool m_canBeRemoved = true;
    public bool m_removePiece, m_repairPiece, m_cultivatedGroundOnly, m_waterPiece;
    private long m_creator;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) =>
        pieces.AddRange(ZNetView.Valid<Piece>().Where(piece => Vector3.Distance(p, piece.transform.position) < radius));

    public void SetCreator(long uid) => m_creator = uid;
    public long GetCreator() => m_creator;
    public bool IsPlacedByPlayer() => m_creator != 0;
    public bool CanBeRemoved() => m_canBeRemoved;
    /// The world key under which this piece costs nothing.
    public string FreeBuildKey() => "NoBuildCost";

    /// Drops the recoverable resources where the piece stood, a third (at least one) for a piece no
    /// player built, or the destroyed-loot prefab for a piece that has one; nothing where it was free.
    public void DropResources(HitData hitData = null)
    {
        if (ZoneSystem.instance.GetGlobalKey(FreeBuildKey())) return;
        Vector3 at = transform.position + Vector3.up * 0.5f;
        if (m_destroyedLootPrefab != null)
        {
            Instantiate(m_destroyedLootPrefab, at, Quaternion.identity);
            return;
        }
        foreach (Requirement r in m_resources)
        {
            if (r.m_resItem == null || !r.m_recover) continue;
            int n = IsPlacedByPlayer() ? r.m_amount : Mathf.Max(1, r.m_amount / 3);
            GameObject drop = Game.instance.CheckDropConversion(hitData, r.m_resItem, r.m_resItem.gameObject, ref n);
            int max = drop != null ? drop.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize : 1;
            for (; drop != null && n > 0; n -= max)
                Instantiate(drop, at, Quaternion.identity).GetComponent<ItemDrop>().m_itemData.m_stack = Mathf.Min(n, max);
        }
    }
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone }

    public MaterialType m_materialType;
    public float m_health = 100f;
    public bool m_noSupportWear = true;
    public bool m_supports = true;
    public Vector3 m_comOffset;
    private bool m_forceCorrectCOMCalculation;
    private ZNetView m_nview;
    private readonly Collider[] m_hits = new Collider[16];

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private float Health => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public void OnPlaced() => m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
    public float GetHealthPercentage() => Mathf.Clamp01(Health / m_health);
    public void ApplyDamage(float damage) => m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, Health - damage));

    public bool Repair()
    {
        if (Health >= m_health) return false;
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        return true;
    }

    /// The owner takes the piece down at once; anyone else asks the owner by RPC.
    public void Remove(bool blockDrop = false)
    {
        if (!m_nview.IsValid()) return;
        if (m_nview.IsOwner()) Take(blockDrop);
        else m_nview.InvokeRPC("RPC_Remove", blockDrop);
    }

    private void RPC_Remove(long sender, bool blockDrop)
    {
        if (m_nview.IsValid()) Take(blockDrop);
    }

    private void Take(bool blockDrop)
    {
        if (!blockDrop) GetComponent<Piece>()?.DropResources();
        ZNetScene.instance.Destroy(gameObject);
    }

    /// Most support a piece of this material gives, least it needs, and the support lost per metre
    /// sideways and straight down.
    private void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        bool stone = m_materialType == MaterialType.Stone;
        maxSupport = stone ? 1000f : 100f;
        minSupport = stone ? 100f : 10f;
        horizontalLoss = stone ? 1f : 0.15f;
        verticalLoss = stone ? 0.5f : 0.1f;
    }

    private Vector3 GetCOM() => transform.position + transform.rotation * m_comOffset;

    /// Full on the ground; elsewhere the support last worked out for the piece, kept in its ZDO.
    private float GetSupport()
    {
        GetMaterialProperties(out float max, out _, out _, out _);
        return Touching("terrain").Count > 0 ? max : m_nview.GetZDO().GetFloat(ZDOVars.s_support, 0f);
    }

    /// Each frame the owner works out the support off the ground: the best that a touching built piece
    /// gives, less what this material loses per metre sideways and straight down between the two.
    private void Update()
    {
        if (!m_nview.IsOwner()) return;
        GetMaterialProperties(out float max, out _, out float sideways, out float down);
        float best = 0f;
        foreach (WearNTear other in Touching("piece").Select(c => c.GetComponentInParent<WearNTear>()).Distinct())
        {
            if (other == null || other == this || !other.m_supports || !other.m_nview.IsValid()) continue;
            Vector3 d = other.GetCOM() - GetCOM();
            float loss = new Vector3(d.x, 0f, d.z).magnitude * sideways + Mathf.Abs(d.y) * down;
            best = Mathf.Max(best, other.GetSupport() * (1f - loss));
        }
        m_nview.GetZDO().Set(ZDOVars.s_support, Mathf.Min(best, max));
    }

    /// The colliders on that layer that this piece's solid colliders touch.
    private List<Collider> Touching(string layer)
    {
        var touched = new List<Collider>();
        foreach (Collider c in GetComponentsInChildren<Collider>())
            if (!c.isTrigger)
                touched.AddRange(m_hits.Take(Physics.OverlapBoxNonAlloc(c.bounds.center, c.bounds.extents + Vector3.one * 0.05f, m_hits, Quaternion.identity, LayerMask.GetMask(layer))));
        return touched;
    }
}

public class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f;
    public float m_startFuel = 3f;
    public float m_secPerFuel = 60f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public bool m_canTurnOff;
    /// Active while the fire burns.
    public GameObject m_enabledObject;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
    }

    private void Update()
    {
        if (!m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        bool burning = IsBurning();
        if (burning && !m_infiniteFuel && m_nview.IsOwner())
            zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, zdo.GetFloat(ZDOVars.s_fuel) - Time.deltaTime / m_secPerFuel));
        if (m_enabledObject != null) m_enabledObject.SetActive(burning);
    }

    public bool IsBurning() => m_infiniteFuel ||
        m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0f && (!m_canTurnOff || m_nview.GetZDO().GetInt(ZDOVars.s_state, 1) != 0);

    private void RPC_SetFuelAmount(long sender, float fuel)
    {
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel));
    }
}

public class EffectArea : MonoBehaviour
{
    [Flags] public enum Type { None = 0, Heat = 1 }

    public Type m_type;
    public bool m_playerOnly;
    private Collider m_collider;

    private void Awake() => m_collider = GetComponent<Collider>();

    /// An active area of that type whose shape holds the point.
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f) =>
        FindObjectsByType<EffectArea>(FindObjectsSortMode.None).FirstOrDefault(a => (a.m_type & type) != 0 && a.m_collider != null && a.Holds(p, radius));

    private bool Holds(Vector3 p, float radius)
    {
        Bounds b = m_collider.bounds;
        return m_collider is SphereCollider ? Vector3.Distance(p, b.center) <= b.extents.x + radius : b.Contains(p);
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";

    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range) =>
        ZNetView.Valid<CraftingStation>().Where(s => s.m_name == name && Vector3.Distance(s.transform.position, point) < range)
            .OrderBy(s => Vector3.Distance(s.transform.position, point)).FirstOrDefault();
}

public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
    public bool m_stack;

    /// The built extensions of that station's kind within their reach of pos.
    public static void FindExtensions(CraftingStation station, Vector3 pos, List<StationExtension> extensions) =>
        extensions.AddRange(ZNetView.Valid<StationExtension>().Where(e => e.m_craftingStation != null &&
            e.m_craftingStation.m_name == station.m_name && Vector3.Distance(e.transform.position, pos) < e.m_maxStationDistance));
}

public class Container : MonoBehaviour, IRemoved
{
    public enum PrivacySetting { Private, Group, Public }

    public PrivacySetting m_privacy = PrivacySetting.Public;
    public int m_width = 5;
    public int m_height = 2;
    private Inventory m_inventory;

    private void Awake() => m_inventory = new Inventory(name, m_width, m_height);
    public Inventory GetInventory() => m_inventory;

    /// A chest taken down spills what it holds.
    public void OnRemoved()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
        {
            if (item.m_dropPrefab != null)
                Instantiate(item.m_dropPrefab, transform.position + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>().m_itemData.m_stack = item.m_stack;
            m_inventory.RemoveItem(item.m_shared.m_name, item.m_stack);
        }
    }
}

public class Ship : MonoBehaviour
{
    /// The space over the deck: a player in it is on board.
    public Collider m_onboard;

    public bool CanBeRemoved() =>
        !FindObjectsByType<Player>(FindObjectsSortMode.None).Any(p => m_onboard.bounds.Contains(p.transform.position));
}

/// The ledge at the foot of a ladder: a character walking into it is thrown up a step.
public class AutoJumpLedge : MonoBehaviour
{
    public float m_upVel = 4f;

    private void OnTriggerStay(Collider collider)
    {
        Character c = collider.GetComponent<Character>();
        Rigidbody body = c != null ? c.GetComponent<Rigidbody>() : null;
        if (body == null) return;
        Vector3 v = body.linearVelocity;
        body.linearVelocity = new Vector3(v.x, Mathf.Max(v.y, m_upVel), v.z);
    }
}

public class Location : MonoBehaviour
{
    public float m_exteriorRadius = 20f;
    public bool m_noBuild = true;

    public static bool IsInsideNoBuildLocation(Vector3 p) =>
        FindObjectsByType<Location>(FindObjectsSortMode.None).Any(l => l.m_noBuild && Vector3.Distance(l.transform.position, p) < l.m_exteriorRadius);
}

/// A ward: nobody but its builder may build or take down pieces in its radius.
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        Player me = Player.m_localPlayer;
        long id = me != null ? me.GetPlayerID() : 0;
        bool denied = ZNetView.Valid<PrivateArea>().Any(a => Vector3.Distance(a.transform.position, point) < a.m_radius + radius &&
            a.GetComponent<Piece>()?.GetCreator() != id);
        if (denied && flash && me != null) me.Message(MessageHud.MessageType.Center, "$msg_privatezone");
        return !denied;
    }
}

// Components that the plug-in only looks for.
public class Feast : MonoBehaviour { }
public class TombStone : MonoBehaviour { }
public class TerrainModifier : MonoBehaviour { }
public class TerrainOp : MonoBehaviour { }
public class Plant : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
