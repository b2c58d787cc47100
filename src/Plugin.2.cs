using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BuildTweaks
{
    // Build Tweaks — building gets a little easier. Each part can be turned
    // off on its own. Removing a piece with the hammer costs no stamina, and
    // what comes off goes straight into your inventory — what doesn't fit
    // drops on the ground.
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "dalvolin.BuildTweaks";
        public const string NAME = "Build Tweaks";
        public const string VERSION = "1.0.0";

        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> FreeRemove;
        internal static ConfigEntry<bool> RemovedToInventory;
        internal static ConfigEntry<bool> DetailedLog;

        private void Awake()
        {
            Log = Logger;

            FreeRemove = Config.Bind("1 - Removing", "NoStaminaCost", true,
                "Removing a building piece with the hammer costs no stamina.");
            RemovedToInventory = Config.Bind("1 - Removing", "MaterialsToInventory", true,
                "The materials of a piece you remove go straight into your inventory. " +
                "What doesn't fit drops on the ground as usual.");
            DetailedLog = Config.Bind("9 - Debug", "DetailedLog", false,
                "Writes details to the BepInEx log.");

            // Applies every Harmony patch in this assembly, including those in Removing.
            new Harmony(GUID).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo(NAME + " " + VERSION + " loaded");
        }

        private void Update()
        {
            // Drives the pickup queue once per frame.
            Removing.Update();
        }

        internal static void Debug(string msg)
        {
            if (DetailedLog.Value) Log.LogInfo(msg);
        }
    }

    // ==================================================================
    //  Removing
    // ==================================================================
    [HarmonyPatch]
    internal static class Removing
    {
        // Every item spawned near where a piece was removed in the last few
        // seconds counts as its materials.
        private const float Window = 3f;
        private const float Radius = 4f;

        private struct Spot
        {
            public Vector3 Pos;
            public float Time;
        }

        private static readonly List<Spot> Spots = new List<Spot>();
        private static readonly List<ItemDrop> Pending = new List<ItemDrop>();

        private static bool _inRemove;
        private static bool _skipStamina;
        private static bool _myRemove;

        // ---- the removal itself ---------------------------------------
        [HarmonyPatch(typeof(Player), "RemovePiece")]
        [HarmonyPrefix]
        private static void RemoveStart(Player __instance)
        {
            // Only removals by the local player count. The flag is cleared in the finalizer, so a
            // throwing removal cannot leave it set.
            _inRemove = __instance == Player.m_localPlayer;
        }

        [HarmonyPatch(typeof(Player), "RemovePiece")]
        [HarmonyPostfix]
        private static void RemoveDone(bool __result)
        {
            // A true result means the piece was removed. The flag makes the next GetBuildStamina
            // call return zero, once.
            if (_inRemove && __result && Plugin.FreeRemove.Value) _skipStamina = true;
        }

        [HarmonyPatch(typeof(Player), "RemovePiece")]
        [HarmonyFinalizer]
        private static void RemoveEnd()
        {
            _inRemove = false;
        }

        [HarmonyPatch(typeof(Player), "GetBuildStamina")]
        [HarmonyPrefix]
        private static bool NoStamina(ref float __result)
        {
            if (!_skipStamina) return true;
            // Cleared before answering, so only one stamina query is free per removal.
            _skipStamina = false;
            __result = 0f;
            // Returning false skips the original, so the zero result is what the caller sees.
            return false;
        }

        // ---- where it came off ------------------------------------------
        // Whatever spawns near a removed piece is its materials.
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Remove))]
        [HarmonyPrefix]
        private static void WntRemoved(WearNTear __instance)
        {
            // Only removals started by the local player are remembered. Items that spawn near this
            // spot are picked up later.
            if (_inRemove) Remember(__instance.transform.position, __instance.name);
        }

        // ---- removals sent by this player -------------------------------
        // A removal that arrives over the network counts as ours when the
        // local player sent it.
        [HarmonyPatch(typeof(WearNTear), "RPC_Remove")]
        [HarmonyPrefix]
        private static void RpcRemoveStart(long sender)
        {
            // Needs a local player, because the materials are meant for that player's inventory.
            _myRemove = Plugin.RemovedToInventory.Value && Player.m_localPlayer != null
                        && sender == ZNet.GetUID();
        }

        // The finalizer runs even if the removal throws.
        [HarmonyPatch(typeof(WearNTear), "RPC_Remove")]
        [HarmonyFinalizer]
        private static void RpcRemoveEnd()
        {
            _myRemove = false;
        }

        // ---- what came off ----------------------------------------------
        // The materials of a piece this player removed go straight into the
        // inventory, all of them or none.
        [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
        [HarmonyPrefix]
        private static bool PieceDropped(Piece __instance, HitData hitData)
        {
            // Recorded before any of the early returns below. If the materials drop after all, for
            // example with a full inventory or destroyed loot, they can still be picked up near
            // this spot.
            if (_inRemove) Remember(__instance.transform.position, __instance.name);

            if ((!_myRemove && !_inRemove) || !Plugin.RemovedToInventory.Value) return true;

            // The destroyed item is a different object spawned on the piece, and
            // the feast prefab is several items — let them drop.
            if (__instance.m_destroyedLootPrefab != null || __instance.GetComponent<Feast>() != null)
                return true;

            // Built for free — nothing is owed for it.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(__instance.FreeBuildKey())) return true;

            var player = Player.m_localPlayer;
            var inventory = player != null ? player.GetInventory() : null;
            if (inventory == null) return true;

            var items = new List<GameObject>();
            var amounts = new List<int>();
            foreach (var requirement in __instance.m_resources)
            {
                if (requirement.m_resItem == null || !requirement.m_recover) continue;

                // The lookup uses the prefab name without any clone suffix.
                var prefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(requirement.m_resItem.name));
                int amount = requirement.m_amount;
                if (amount <= 0) continue;

                // The hit can swap the dropped prefab and change the amount. A null prefab or zero
                // amount gives nothing.
                prefab = Game.instance.CheckDropConversion(hitData, requirement.m_resItem, prefab, ref amount);
                if (prefab == null || amount <= 0) continue;

                // Pieces not placed by a player give a third, but at least one. For example, 7
                // gives 2, and 2 gives 1.
                if (!__instance.IsPlacedByPlayer()) amount = Mathf.Max(1, amount / 3);
                items.Add(prefab);
                amounts.Add(amount);
            }

            // One that doesn't fit, and everything drops as usual.
            for (int i = 0; i < items.Count; i++)
            {
                // Every item is added before any is announced; if one does not fit, those added are
                // taken back, so the inventory never keeps only part of the materials.
                if (!inventory.AddItem(items[i], amounts[i]))
                {
                    for (int j = 0; j < i; j++) inventory.RemoveItem(items[j].GetComponent<ItemDrop>().m_itemData.m_shared.m_name, amounts[j]);
                    Plugin.Debug("[remove] inventory full, dropping materials of " + __instance.name);
                    return true;
                }
            }

            for (int i = 0; i < items.Count; i++)
            {
                var drop = items[i].GetComponent<ItemDrop>();
                if (drop != null)
                    player.Message(MessageHud.MessageType.TopLeft, "$msg_added " + drop.m_itemData.m_shared.m_name,
                        amounts[i], drop.m_itemData.GetIcon(), false);
                Plugin.Debug("[remove] to inventory (direct): " + items[i].name + " x" + amounts[i]);
            }
            // Skips the original, so nothing also drops on the ground.
            return false;
        }

        private static void Remember(Vector3 pos, string name)
        {
            if (!Plugin.RemovedToInventory.Value) return;
            // Time.time is in seconds. A spot expires Window seconds after this.
            Spots.Add(new Spot { Pos = pos, Time = Time.time });
            Plugin.Debug("[remove] " + name);
        }

        // ---- and taking them into the inventory --------------------------
        private static readonly MethodInfo RequestOwn =
            AccessTools.Method(typeof(ItemDrop), "RequestOwn");

        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        [HarmonyPostfix]
        private static void Spawned(ItemDrop __instance)
        {
            // Skips the loop for the many items that spawn when nothing was removed.
            if (Spots.Count == 0) return;

            var pos = __instance.transform.position;
            foreach (var spot in Spots)
            {
                // A spot recorded at t=10 matches items that spawn until t=13, within 4 units of
                // it.
                if (Time.time - spot.Time > Window) continue;
                if (Vector3.Distance(pos, spot.Pos) > Radius) continue;

                // Only queued here. The pickup happens in Update.
                Pending.Add(__instance);
                return;
            }
        }

        internal static void Update()
        {
            // Walks backwards so RemoveAt does not skip entries.
            for (int i = Spots.Count - 1; i >= 0; i--)
                if (Time.time - Spots[i].Time > Window) Spots.RemoveAt(i);

            if (Pending.Count == 0) return;

            var player = Player.m_localPlayer;

            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                var item = Pending[i];
                // When every spot has expired, the item leaves the queue and stays on the ground.
                // Until then, a failed pickup is retried each frame.
                if (item == null || player == null || Spots.Count == 0)
                {
                    Pending.RemoveAt(i);
                    continue;
                }

                var nview = item.GetComponent<ZNetView>();
                // A view that is not ready yet keeps the item queued for the next frame.
                if (nview == null || !nview.IsValid()) continue;

                // It sits in the same place at everyone's — without this, every
                // player would scoop up the materials of the same piece.
                if (!nview.IsOwner())
                {
                    // The method is private, so it is called by reflection. The item is picked up
                    // on a later frame, once ownership has arrived.
                    RequestOwn.Invoke(item, null);
                    continue;
                }

                var name = item.m_itemData != null
                    ? item.m_itemData.m_shared.m_name + " x" + item.m_itemData.m_stack
                    : item.name;

                // If the pickup fails, the item stays queued and is retried until its spot
                // expires.
                if (player.Pickup(item.gameObject, false, false))
                {
                    Plugin.Debug("[remove] to inventory: " + name);
                    Pending.RemoveAt(i);
                }
            }
        }
    }
}
