using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BuildTweaks;

// Remembers your own placements and removals, so the last one can be undone with one key.
// History is kept per character.
[HarmonyPatch]
internal static class Undo
{
  private struct Action
  {
    public bool   Placed;      // true = it was placed, the undo takes it down; false = it was removed
    public string Prefab;
    public Vector3 Pos;
    public Quaternion Rot;
    public int    Id;          // instance id of the piece, so the same removal isn't recorded twice
    public ZDOID  Zdo;         // its save id, to find it again
  }

  /// <summary>
  /// Newest action last; undo always works from the end.
  /// </summary>
  private static readonly List<Action> History = new();

  // Everything the undo needs, found by name because these are private.
  private static readonly MethodInfo PlacePiece =
    AccessTools.Method(typeof(Player), "PlacePiece",
      new[] { typeof(Piece), typeof(Vector3), typeof(Quaternion), typeof(bool), typeof(bool) });
  private static readonly MethodInfo ConsumeResources = AccessTools.Method(typeof(Player), "ConsumeResources");
  private static readonly MethodInfo CheckCanRemove   = AccessTools.Method(typeof(Player), "CheckCanRemovePiece");
  private static readonly MethodInfo SetCrouch        = AccessTools.Method(typeof(Player), "SetCrouch");
  private static readonly FieldInfo  CrouchToggled    = AccessTools.Field(typeof(Player), "m_crouchToggled");
  private static readonly FieldInfo  NoCost           = AccessTools.Field(typeof(Player), "m_noPlacementCost");

  private static Player _owner;
  private static bool _crouchLastFrame;
  private static bool _crouchBeforeCtrl;
  private static bool _busy;       // we're doing it ourselves, so don't record it again
  private static bool _placing;    // we're inside a Player's PlacePiece
  private static ZDOID _restored;  // save id of the piece we just put back

  // ---------- what counts ----------

  // Remembers a piece the local player removed.
  internal static void Record(Piece piece)
  {
    if (_busy || !Usable(piece)) return;
    var id = piece.GetInstanceID();
    if (History.Count > 0)
    {
      var last = History[History.Count - 1];
      // The same removal can arrive twice in a row; a second record with the same instance id is
      // ignored.
      if (!last.Placed && last.Id == id) return;
    }
    var nview = piece.GetComponent<ZNetView>();
    Add(false, piece, nview != null && nview.IsValid() ? nview.GetZDO().m_uid : ZDOID.None);
  }

  [HarmonyPrefix, HarmonyPatch(typeof(Player), "PlacePiece")]
  private static void PlaceStart(Player __instance) { _placing = __instance == Player.m_localPlayer; }

  /// <summary>
  /// A finalizer runs even when PlacePiece throws, so _placing can't stay set and make later
  /// placements count.
  /// </summary>
  [HarmonyFinalizer, HarmonyPatch(typeof(Player), "PlacePiece")]
  private static void PlaceEnd() { _placing = false; }

  [HarmonyPostfix, HarmonyPatch(typeof(WearNTear), "OnPlaced")]
  private static void Placed(WearNTear __instance)
  {
    // Only placements made inside the local player's PlacePiece get here with _placing set.
    if (!_placing) return; // not placed by the local player
    var nview = __instance.GetComponent<ZNetView>();
    if (nview == null || !nview.IsValid()) return; // not saved, can't be tracked
    // This placement is our own put-back: only its new save id is kept, for the remapping in
    // PutBack, and nothing is recorded.
    if (_busy) { _restored = nview.GetZDO().m_uid; return; }
    var piece = __instance.GetComponent<Piece>();
    if (!Usable(piece)) return;
    Add(true, piece, nview.GetZDO().m_uid);
  }

  private static bool Usable(Piece piece)
  {
    // Without PlacePiece, nothing could be put back, so nothing is recorded.
    if (piece == null || PlacePiece == null) return false;
    var local = Player.m_localPlayer;
    if (local == null) return false;
    // A predicate with a side effect: a change of local character empties the history here as well
    // as in Update.
    if (_owner != local) { History.Clear(); _owner = local; } // a new character starts with an empty history
    // items and feasts are left out
    if (piece.GetComponent<ItemDrop>() != null || piece.GetComponent<Feast>() != null) return false;
    // so is terrain work
    if (piece.GetComponent<TerrainModifier>() != null) return false;
    // Only pieces with a cost list are tracked.
    if (piece.m_resources == null || piece.m_resources.Length == 0) return false;
    // PutBack finds the prefab by this name, so a piece whose prefab can't be found by it is never
    // recorded.
    return ZNetScene.instance != null
        && ZNetScene.instance.GetPrefab(Utils.GetPrefabName(piece.gameObject)) != null;
  }

  private static void Add(bool placed, Piece piece, ZDOID zdo)
  {
    History.Add(new Action
    {
      Placed = placed, Prefab = Utils.GetPrefabName(piece.gameObject),
      Pos = piece.transform.position, Rot = piece.transform.rotation,
      Id = piece.GetInstanceID(), Zdo = zdo,
    });
    // The limit is at least 1 and the oldest entries go first, e.g. a limit of 3 with a 4th action
    // drops entry 0.
    var max = Mathf.Max(1, Plugin.UndoHistory.Value);
    while (History.Count > max) History.RemoveAt(0);
    var added = History[History.Count - 1];
    Plugin.Debug($"[undo] remembered {(placed ? "placing " : "removing ")}{added.Prefab} at " +
               $"{added.Pos.ToString("0.00")} ({History.Count} in history)");
  }

  // ---------- undoing ----------

  internal static void Update()
  {
    var player = Player.m_localPlayer;
    if (player == null) return;

    // Ctrl also toggles crouching. The crouch state from before Ctrl went down is kept,
    // so it can be restored when the undo key uses Ctrl.
    var key = Plugin.UndoKey.Value;
    var toggled = CrouchToggled != null && (bool)CrouchToggled.GetValue(player);
    foreach (var m in key.Modifiers)
      if (m == KeyCode.LeftControl || m == KeyCode.RightControl)
        if (Input.GetKeyDown(m)) _crouchBeforeCtrl = _crouchLastFrame;
    _crouchLastFrame = toggled;

    if (!Plugin.Pressed(key) || Plugin.Busy() || !player.InPlaceMode() || player.IsDead()) return;
    if (HasCtrl(key) && SetCrouch != null && toggled != _crouchBeforeCtrl)
    {
      SetCrouch.Invoke(player, new object[] { _crouchBeforeCtrl });
      _crouchLastFrame = _crouchBeforeCtrl; // so the next frame doesn't count it as a crouch of its own
    }

    if (_owner != player) { History.Clear(); _owner = player; }
    if (History.Count == 0)
    {
      player.Message(MessageHud.MessageType.Center, "Nothing to undo");
      return;
    }
    var last = History[History.Count - 1];
    if (last.Placed) TakeDown(player, last);
    else             PutBack(player, last);
  }

  // Puts the last removed piece back where it was, paying its cost unless building is free.
  private static void PutBack(Player p, Action a)
  {
    var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(a.Prefab) : null;
    var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
    if (piece == null) { History.RemoveAt(History.Count - 1); return; } // a mod piece that's gone, no point asking again
    var free = (NoCost != null && (bool)NoCost.GetValue(p))
            || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()));
    if (!free && !p.HaveRequirements(piece, Player.RequirementMode.CanBuild))
    { p.Message(MessageHud.MessageType.Center, "$msg_missingrequirement"); return; }
    if (Location.IsInsideNoBuildLocation(a.Pos)) { p.Message(MessageHud.MessageType.Center, "$msg_nobuildzone"); return; }
    if (!PrivateArea.CheckAccess(a.Pos, 0f, true)) { p.Message(MessageHud.MessageType.Center, "$msg_privatezone"); return; }

    // Set so that Placed doesn't record this placement; the finally clears it even if the call
    // throws, and then no cost is taken.
    _busy = true;
    _restored = ZDOID.None;
    try { PlacePiece.Invoke(p, new object[] { piece, a.Pos, a.Rot, true, false }); }
    finally { _busy = false; }
    if (!free && ConsumeResources != null)
      ConsumeResources.Invoke(p, new object[] { piece.m_resources, 0, -1, 1 });

    // The entry is dropped only after a successful put-back. Every refusal above returns with the
    // entry kept, so the next press tries again.
    History.RemoveAt(History.Count - 1);
    // A piece put back gets a new save id. Earlier "placed" entries that pointed at the old id are
    // moved to the new one, so undoing further back still finds that piece.
    if (a.Zdo != ZDOID.None && _restored != ZDOID.None)
      for (var i = 0; i < History.Count; i++)
        if (History[i].Placed && History[i].Zdo == a.Zdo) { var n = History[i]; n.Zdo = _restored; History[i] = n; }
    p.Message(MessageHud.MessageType.Center, "Put back: " + Localization.instance.Localize(piece.m_name));
    Plugin.Debug($"[undo] put back {a.Prefab} at {a.Pos.ToString("0.00")}{(free ? " (free)" : "")}, {History.Count} left");
  }

  // Takes the last placed piece down the way a removal would, and plays the removal effects.
  private static void TakeDown(Player p, Action a)
  {
    // Null when the piece isn't loaded near the player.
    var found = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(a.Zdo) : null;
    if (found == null)
    {
      // far away, but the save still has it: leave it in the history, the next key press gets there
      if (ZDOMan.instance != null && ZDOMan.instance.GetZDO(a.Zdo) != null)
      { p.Message(MessageHud.MessageType.Center, "Too far away to undo"); return; }
      Gone(p, a, "no longer exists");
      return;
    }
    var piece = found.GetComponent<Piece>();
    var wnt = found.GetComponent<WearNTear>();
    var nview = found.GetComponent<ZNetView>();
    // The save id may now resolve to something else, or to a piece that can no longer be removed.
    // Such entries are dropped rather than retried.
    if (piece == null || wnt == null || nview == null || !nview.IsValid() || Utils.GetPrefabName(found) != a.Prefab)
    { Gone(p, a, "is not the same piece"); return; }
    if (!piece.m_canBeRemoved) { Gone(p, a, "can't be removed"); return; }

    var pos = found.transform.position;
    if (Location.IsInsideNoBuildLocation(pos)) { p.Message(MessageHud.MessageType.Center, "$msg_nobuildzone"); return; }
    if (!PrivateArea.CheckAccess(pos, 0f, true)) { p.Message(MessageHud.MessageType.Center, "$msg_privatezone"); return; }
    // the player's own check shows its message when it says no
    if (CheckCanRemove != null && !(bool)CheckCanRemove.Invoke(p, new object[] { piece })) return;
    if (!piece.CanBeRemoved()) { p.Message(MessageHud.MessageType.Center, "$msg_cantremovenow"); return; }

    var name = Localization.instance.Localize(piece.m_name);
    var rot = found.transform.rotation;
    _busy = true;
    Removing._inRemove = true;
    try
    {
      found.GetComponent<IRemoved>()?.OnRemoved();
      wnt.Remove(false);
    }
    finally { Removing._inRemove = false; _busy = false; }

    // the effects a removal plays
    piece.m_placeEffect.Create(pos, rot, null, 1f, -1, p.GetZDOID());
    p.m_removeEffects.Create(pos, Quaternion.identity, null, 1f, -1, p.GetZDOID());

    History.RemoveAt(History.Count - 1);
    p.Message(MessageHud.MessageType.Center, "Taken down: " + name);
    Plugin.Debug($"[undo] took down {a.Prefab} at {pos.ToString("0.00")}, {History.Count} left");
  }

  // The piece can't be taken down any more, so it's dropped from the history with its own message.
  private static void Gone(Player p, Action a, string why)
  {
    History.RemoveAt(History.Count - 1);
    var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(a.Prefab) : null;
    var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
    var name = piece != null ? Localization.instance.Localize(piece.m_name) : a.Prefab;
    p.Message(MessageHud.MessageType.Center, name + " is already gone, skipped");
    Plugin.Debug($"[undo] skipped {a.Prefab} at {a.Pos.ToString("0.00")}: {why}");
  }

  private static bool HasCtrl(KeyboardShortcut k)
  {
    foreach (var m in k.Modifiers)
      if (m == KeyCode.LeftControl || m == KeyCode.RightControl) return true;
    return false;
  }
}
