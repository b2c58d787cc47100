// Stand-in for the game's characters (global namespace): the body's motion, the hands and the
// inventory, and the player's building with the hammer, in their plainest form. There is no camera
// ray and no mouse: the host sets what the crosshair is on and what the mouse did this frame.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;
    public float m_health = 100f;
    protected ZNetView m_nview;
    private Rigidbody m_body;
    private bool m_running;
    private Vector3 m_moveDir;
    private float m_lastGroundTouch;
    private float m_maxAirAltitude;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    /// The direction the player walks in (length 1 at most) and whether it runs.
    public void SetControls(Vector3 moveDir, bool run)
    {
        m_moveDir = moveDir;
        m_running = run;
    }

    private void FixedUpdate() => UpdateMotion();

    /// Walks or runs the body along m_moveDir; gravity keeps the height.
    private void UpdateMotion()
    {
        float speed = m_running ? m_runSpeed : m_walkSpeed;
        Vector3 v = m_body.linearVelocity;
        m_body.linearVelocity = new Vector3(m_moveDir.x * speed, v.y, m_moveDir.z * speed);
        m_lastGroundTouch += Time.fixedDeltaTime;
        m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, m_body.position.y);
    }

    public bool IsDead() => m_health <= 0f;
    // The stand-in has no seats, no water and no fly mode.
    public bool IsAttached() => false;
    public bool IsSwimming() => false;
    public bool IsDebugFlying() => false;
    public ZDOID GetZDOID() => m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    private ItemDrop.ItemData m_rightItem;
    private ItemDrop.ItemData m_leftItem;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;

    /// A torch goes to the left hand when the right one is busy; everything else to the right.
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch && m_rightItem != null) m_leftItem = item;
        else m_rightItem = item;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
    }

    /// Takes an item from the ground that this client owns, when it fits in the inventory.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop item = go.GetComponent<ItemDrop>();
        ZNetView view = go.GetComponent<ZNetView>();
        if (item == null || view == null || !view.IsOwner() || !m_inventory.AddItem(item.m_itemData.Clone())) return false;
        ZNetScene.instance.Destroy(go);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public enum RequirementMode { CanBuild }
    private enum PlacementStatus { Valid, NoBuildZone, PrivateZone }

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public EffectList m_removeEffects = new EffectList();
    public float m_maxStamina = 100f;

    /// What the host's mouse did this frame: wheel steps and the place, remove and copy buttons.
    /// UpdatePlacement reads and clears them.
    public int m_inputWheel;
    public bool m_inputPlace, m_inputRemove, m_inputCopy;
    /// What the crosshair is on: the piece, and the point aimed at, where the ghost stands.
    public Piece m_hoveringPiece;
    public Vector3 m_aimPoint;

    private string m_playerName = "";
    private long m_playerID;
    private float m_stamina = 100f;
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private Piece m_selectedPiece;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus;
    private int m_placeRotation;
    private float m_placeRotationDegrees = 22.5f;
    private bool m_crouchToggled;
    private bool m_noPlacementCost;
    private readonly List<Piece> m_tempPieces = new List<Piece>();

    public void SetPlayerID(long id, string name) { m_playerID = id; m_playerName = name; }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public bool NoCostCheat() => m_noPlacementCost;
    public float GetStamina() => m_stamina;
    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    public bool IsCrouching() => m_crouchToggled;
    public Piece GetHoveringPiece() => m_hoveringPiece;
    public Piece GetSelectedPiece() => m_selectedPiece;
    public void SetSelectedPiece(Piece piece) => m_selectedPiece = piece;
    public GameObject GetPlacementGhost() => m_placementGhost;
    /// The hammer in the right hand.
    public bool InPlaceMode() => GetRightItem()?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool;

    /// Shown to the local player; the host reads MessageHud.m_shown.
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer) MessageHud.m_shown.Add(amount > 0 ? msg + " x" + amount : msg);
    }

    private void Update()
    {
        if (this != m_localPlayer) return;
        // The crouch key.
        if (Input.GetKeyDown(KeyCode.LeftControl)) m_crouchToggled = !m_crouchToggled;
        UpdatePlacement(true, Time.deltaTime);
        UpdatePlacementGhost(false);
    }

    private void UpdatePlacement(bool takeInput, float dt)
    {
        if (takeInput && InPlaceMode())
        {
            m_placeRotation += m_inputWheel;
            if (m_inputRemove && RemovePiece()) UseStamina(GetBuildStamina());
            if (m_inputCopy) CopyPiece();
            Piece piece = m_selectedPiece;
            if (m_inputPlace && piece != null && piece.m_repairPiece) Repair(GetRightItem(), piece);
            else if (m_inputPlace && piece != null && m_placementGhost != null && m_placementStatus == PlacementStatus.Valid)
            {
                if (!HaveRequirements(piece, RequirementMode.CanBuild)) Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
                else PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true, true);
            }
        }
        m_inputWheel = 0;
        m_inputPlace = m_inputRemove = m_inputCopy = false;
    }

    /// The ghost of the selected piece at the point aimed at, turned by the wheel steps and snapped.
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece piece = InPlaceMode() ? m_selectedPiece : null;
        if (piece == null || piece.m_repairPiece)
        {
            if (m_placementGhost != null) Destroy(m_placementGhost);
            m_placementGhost = null;
            return;
        }
        if (m_placementGhost == null || Utils.GetPrefabName(m_placementGhost) != piece.gameObject.name)
        {
            if (m_placementGhost != null) Destroy(m_placementGhost);
            ZNetView.m_forceDisableInit = true;
            m_placementGhost = Instantiate(piece.gameObject, m_aimPoint, Quaternion.identity);
            ZNetView.m_forceDisableInit = false;
        }
        Transform t = m_placementGhost.transform;
        t.position = m_aimPoint;
        t.rotation = Quaternion.Euler(0f, m_placeRotationDegrees * m_placeRotation, 0f);
        if (FindClosestSnapPoints(t, 0.5f, out Transform a, out Transform b, m_tempPieces)) t.position += b.position - a.position;
        m_placementStatus = Location.IsInsideNoBuildLocation(t.position) ? PlacementStatus.NoBuildZone
            : !PrivateArea.CheckAccess(t.position, 0f, false) ? PlacementStatus.PrivateZone : PlacementStatus.Valid;
        // The game's own colour: plain when it can be built, red when not.
        MaterialMan.instance.SetValue(m_placementGhost, ShaderProps._Color,
            m_placementStatus == PlacementStatus.Valid ? new Color(1f, 1f, 1f) : new Color(1f, 0f, 0f), false);
    }

    /// The closest pair of a ghost's snap point and a nearby piece's snap point within reach.
    private bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, out Transform a, out Transform b, List<Piece> pieces)
    {
        a = b = null;
        float best = float.MaxValue;
        pieces.Clear();
        Piece.GetAllPiecesInRadius(ghost.position, 10f, pieces);
        foreach (Piece piece in pieces)
            foreach (Transform other in SnapPoints(piece.transform))
                foreach (Transform mine in SnapPoints(ghost))
                {
                    float d = Vector3.Distance(mine.position, other.position);
                    if (d <= maxSnapDistance && d < best) { best = d; a = mine; b = other; }
                }
        return a != null;
    }

    private static IEnumerable<Transform> SnapPoints(Transform t) =>
        Enumerable.Range(0, t.childCount).Select(t.GetChild).Where(c => c.CompareTag("snappoint"));

    private bool RemovePiece()
    {
        Piece piece = m_hoveringPiece;
        if (piece == null || !CheckCanRemovePiece(piece)) return false;
        if (!piece.CanBeRemoved())
        {
            Message(MessageHud.MessageType.Center, "$msg_cantremovenow");
            return false;
        }
        m_removeEffects.Create(piece.transform.position, Quaternion.identity, null, 1f, -1, GetZDOID());
        piece.GetComponent<IRemoved>()?.OnRemoved();
        WearNTear wnt = piece.GetComponent<WearNTear>();
        if (wnt != null) wnt.Remove(false);
        else
        {
            piece.DropResources();
            ZNetScene.instance.Destroy(piece.gameObject);
        }
        return true;
    }

    /// A piece built with a station's help needs that station near to be taken down; wards keep
    /// others' pieces.
    private bool CheckCanRemovePiece(Piece piece)
    {
        if (!m_noPlacementCost && piece.m_craftingStation != null &&
            CraftingStation.FindClosestStationInRange(piece.m_craftingStation.m_name, piece.transform.position, 20f) == null)
        {
            Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }
        return PrivateArea.CheckAccess(piece.transform.position, 0f, true);
    }

    /// The hammer's stamina for one use.
    private float GetBuildStamina() => 10f;

    private void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        Piece piece = m_hoveringPiece;
        WearNTear wnt = piece != null ? piece.GetComponent<WearNTear>() : null;
        if (wnt == null || !CheckCanRemovePiece(piece)) return;
        float cost = GetBuildStamina();
        if (!HaveStamina(cost))
        {
            Hud.instance.StaminaBarEmptyFlash();
            return;
        }
        if (!wnt.Repair())
        {
            Message(MessageHud.MessageType.TopLeft, piece.m_name + " $msg_doesnotneedrepair");
            return;
        }
        UseStamina(cost);
        if (toolItem.m_shared.m_useDurability)
            toolItem.m_durability -= toolItem.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
        Message(MessageHud.MessageType.TopLeft, piece.m_name + " $msg_repaired");
    }

    /// Builds the piece there for this player, and takes its cost when asked unless building is free.
    private bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool consume)
    {
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        go.GetComponent<Piece>().SetCreator(m_playerID);
        go.GetComponent<WearNTear>()?.OnPlaced();
        piece.m_placeEffect.Create(pos, rot, go.transform, 1f, -1, GetZDOID());
        if (consume && !m_noPlacementCost && !ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
            ConsumeResources(piece.m_resources, 0, -1, 1);
        return true;
    }

    private void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
    {
        foreach (Piece.Requirement r in requirements)
            if (r.m_resItem != null) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount * multiplier);
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode) =>
        m_noPlacementCost || piece.m_resources.All(r => r.m_resItem == null ||
            m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);

    private void SetCrouch(bool crouch) => m_crouchToggled = crouch;

    /// Selects the prefab of the piece on the crosshair.
    private bool CopyPiece()
    {
        GameObject prefab = m_hoveringPiece != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(m_hoveringPiece.gameObject)) : null;
        Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
        if (piece == null) return false;
        m_selectedPiece = piece;
        return true;
    }

    /// Learns a piece; one already known is not learned again.
    public void AddKnownPiece(Piece piece)
    {
        if (m_knownRecipes.Add(piece.m_name)) Message(MessageHud.MessageType.TopLeft, "$msg_newpiece " + piece.m_name);
    }
}
