/*
 * Adds building tweaks to the game: it binds every setting into static config entries, applies all
 * Harmony patches in the assembly, and runs the per-frame feature hooks from Update and OnGUI. The
 * removal patches bracket the local player's RemovePiece with flags that skip the next build
 * stamina cost and either put the piece's materials straight into the inventory or pick up drops
 * that spawn near a recent removal spot. The rotation patches replace the stock rotation index
 * with a free angle in degrees that the wheel, a fine key or a copied piece can set. The ship
 * patches let ship prefabs be taken apart when their own Ship check allows it.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BuildTweaks
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "dalvolin.BuildTweaks";
        public const string NAME = "Build Tweaks";
        public const string VERSION = "1.6.0";

        /// <summary>
        /// Assigned first in Awake. Debug and every feature log through it, so it is null until
        /// Awake runs.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// The features read these entries through .Value each time they need one. A changed value
        /// therefore takes effect at once, except where the code reads it only once, as Ships does
        /// with RemoveShips.
        /// </summary>
        internal static ConfigEntry<bool> FreeRemove;
        internal static ConfigEntry<bool> RemovedToInventory;
        internal static ConfigEntry<bool> RemoveShips;
        internal static ConfigEntry<bool> DetailedLog;

        internal static ConfigEntry<bool> SnapEverything;
        internal static ConfigEntry<bool> MoreAngles;
        internal static ConfigEntry<bool> ShowAngle;
        internal static ConfigEntry<string> NoSnapPieces;
        internal static ConfigEntry<float> SnapDistance;
        internal static ConfigEntry<float> RotationStep;
        internal static ConfigEntry<float> FineRotationStep;
        internal static ConfigEntry<KeyboardShortcut> FineRotationKey;

        internal static ConfigEntry<bool> AutoLight;
        internal static ConfigEntry<bool> FiresWarm;
        internal static ConfigEntry<bool> TorchWarms;
        internal static ConfigEntry<float> AutoLightRange;

        internal static ConfigEntry<bool> OwnedTag;
        internal static ConfigEntry<bool> BuildCount;
        internal static ConfigEntry<bool> SupportPreview;
        internal static ConfigEntry<bool> NewPiecesTab;
        internal static ConfigEntry<bool> SmoothLadders;

        internal static ConfigEntry<KeyboardShortcut> AreaRepairKey;
        internal static ConfigEntry<KeyboardShortcut> UndoKey;
        internal static ConfigEntry<float> AreaRepairRadius;

        internal static ConfigEntry<float> NudgeStep;
        internal static ConfigEntry<float> BuildCountChestRange;
        internal static ConfigEntry<int> UndoHistory;
        internal static ConfigEntry<KeyboardShortcut> NudgeLeft;
        internal static ConfigEntry<KeyboardShortcut> NudgeRight;
        internal static ConfigEntry<KeyboardShortcut> NudgeForward;
        internal static ConfigEntry<KeyboardShortcut> NudgeBack;
        internal static ConfigEntry<KeyboardShortcut> NudgeUp;
        internal static ConfigEntry<KeyboardShortcut> NudgeDown;

        /// <summary>
        /// All entries are bound before PatchAll. A patch that fired earlier would read
        /// Plugin.X.Value on a null entry.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            FreeRemove = Config.Bind("1 - Removing", "NoStaminaCost", true,
                "Removing a building piece with the hammer costs no stamina.");
            RemovedToInventory = Config.Bind("1 - Removing", "MaterialsToInventory", true,
                "The materials of a piece you remove go straight into your inventory. What doesn't fit drops" +
                " on the ground as usual.");
            RemoveShips = Config.Bind("1 - Removing", "RemoveShips", true,
                "Ships (raft, karve, longship, drakkar and mod ships) can be taken apart with the hammer like" +
                " any piece, giving back their materials. Nobody may be on board; what is in the cargo hold" +
                " drops in a box, as when a ship breaks. Needs a game restart.");

            SnapEverything = Config.Bind("2 - Snapping", "SnapEverything", true,
                "Pieces without snap points (chests, furniture, the workbench and more) get some: the corners" +
                " of their box and the middle of their bottom and top. So they snap beside, on top of and onto" +
                " other pieces. Needs a game restart.");
            NoSnapPieces = Config.Bind("2 - Snapping", "NoSnapPieces", "",
                "Pieces (prefab names, comma separated) that should stay without snap points, e.g." +
                " piece_chest_wood,piece_bed02.");
            // The range makes the config system keep the stored value between 0 and 3.
            SnapDistance = Config.Bind("2 - Snapping", "SnapDistance", 0.8f, new ConfigDescription(
                "How close (metres) a snap point of the piece you place must come to one nearby to snap. The" +
                " game: 0.5. 0 = the game's own.", new AcceptableValueRange<float>(0f, 3f)));

            MoreAngles = Config.Bind("3 - Rotation", "MoreAngles", true,
                "Turn the piece you place in RotationStep degrees for each turn of the mouse wheel, instead" +
                " of the game's 22.5.");
            // Limited here to 0.5–90. Rotation.Postfix also clamps whatever step it uses to
            // 0.1–90.
            RotationStep = Config.Bind("3 - Rotation", "RotationStep", 11.25f, new ConfigDescription(
                "Degrees per turn of the wheel (11.25 = 32 angles, every angle of the game included).",
                new AcceptableValueRange<float>(0.5f, 90f)));
            FineRotationKey = Config.Bind("3 - Rotation", "FineRotationKey", new KeyboardShortcut(KeyCode.LeftAlt),
                "Hold this key while turning the wheel for FineRotationStep instead. None = off.");
            FineRotationStep = Config.Bind("3 - Rotation", "FineRotationStep", 1f, new ConfigDescription(
                "Degrees per turn of the wheel while FineRotationKey is held.",
                new AcceptableValueRange<float>(0.1f, 45f)));
            ShowAngle = Config.Bind("3 - Rotation", "ShowAngle", true,
                "Show the angle under the crosshair for a moment after each turn.");

            AutoLight = Config.Bind("4 - Fires", "AutoLight", true,
                "Built fires (torches, sconces, braziers, campfires...) near you that burn out are filled up" +
                " again for free. Fires turned off on purpose stay off.");
            AutoLightRange = Config.Bind("4 - Fires", "AutoLightRange", 50f, new ConfigDescription(
                "How far from you (metres) fires are kept lit.", new AcceptableValueRange<float>(5f, 100f)));
            FiresWarm = Config.Bind("4 - Fires", "LightsWarmYou", true,
                "Every lit built fire warms you like a campfire (same distance). Only in your game. Needs a" +
                " restart to change.");
            TorchWarms = Config.Bind("4 - Fires", "TorchInHandWarmsYou", true,
                "The torch in your hand warms you like a campfire.");

            OwnedTag = Config.Bind("5 - Build menu", "OwnedTag", true,
                "While placing a station upgrade (chopping block, tanning rack, forge bellows...), its name at" +
                " the bottom of the screen shows \"(owned)\" when the nearest station of its kind already has" +
                " it.");
            BuildCount = Config.Bind("5 - Build menu", "BuildCount", true,
                "While placing a piece, its name at the bottom of the screen shows how many of it you can" +
                " build with what is in your inventory (x12). Hidden when AzuCraftyBoxes is installed, since" +
                " it already shows its own count.");
            BuildCountChestRange = Config.Bind("5 - Build menu", "BuildCountChestRange", 20f, new ConfigDescription(
                "The build count also says how many you could build with the chests around you, e.g. x12 (42" +
                " with chests), within this many metres (chests you may open only). It shows only when the" +
                " chests add something. 0 = inventory only.", new AcceptableValueRange<float>(0f, 50f)));
            SupportPreview = Config.Bind("5 - Build menu", "SupportPreview", true,
                "While placing a piece, it takes the colour it will have in the hammer's support view (blue" +
                " on the ground, green to yellow to red as support gets weaker, dark wine when it will fall" +
                " right after you build it), so you know how solid it will be before you build it. Red when" +
                " the placement itself is not allowed, as usual.");
            NewPiecesTab = Config.Bind("5 - Build menu", "NewPiecesTab", true,
                "A \"New\" tab in the build menu with the pieces you learned most recently, newest first (the" +
                " game's Recent tab also has the pieces you just placed). Pieces learned before you installed" +
                " this are not in it. Needs a restart.");
            AreaRepairKey = Config.Bind("6 - Repair", "AreaRepairKey", new KeyboardShortcut(KeyCode.LeftShift),
                "Hold this key while repairing a piece with the hammer to also repair every damaged piece" +
                " around it. Each extra piece costs what repairing it by hand costs (stamina, hammer" +
                " durability). None = off.");
            AreaRepairRadius = Config.Bind("6 - Repair", "AreaRepairRadius", 7f, new ConfigDescription(
                "How far (metres) from the piece you repair the other pieces are repaired too.",
                new AcceptableValueRange<float>(0.5f, 10f)));

            NudgeStep = Config.Bind("7 - Nudge", "NudgeStep", 0.05f, new ConfigDescription(
                "Metres the piece you place moves for each press of a nudge key. It goes back to normal after" +
                " you place it or pick another piece.",
                new AcceptableValueRange<float>(0.01f, 0.5f)));
            NudgeForward = Config.Bind("7 - Nudge", "NudgeForward", new KeyboardShortcut(KeyCode.UpArrow),
                "Moves the piece you place away from you (along its own side closest to where you look)." +
                " None = off.");
            NudgeBack = Config.Bind("7 - Nudge", "NudgeBack", new KeyboardShortcut(KeyCode.DownArrow),
                "Moves the piece you place towards you. None = off.");
            NudgeLeft = Config.Bind("7 - Nudge", "NudgeLeft", new KeyboardShortcut(KeyCode.LeftArrow),
                "Moves the piece you place to the left. None = off.");
            NudgeRight = Config.Bind("7 - Nudge", "NudgeRight", new KeyboardShortcut(KeyCode.RightArrow),
                "Moves the piece you place to the right. None = off.");
            NudgeUp = Config.Bind("7 - Nudge", "NudgeUp", new KeyboardShortcut(KeyCode.PageUp),
                "Moves the piece you place up. None = off.");
            NudgeDown = Config.Bind("7 - Nudge", "NudgeDown", new KeyboardShortcut(KeyCode.PageDown),
                "Moves the piece you place down. None = off.");

            UndoKey = Config.Bind("8 - Undo", "UndoKey", new KeyboardShortcut(KeyCode.Backspace),
                "With the hammer out, undoes your last build action: a piece you removed comes back at the" +
                " same spot and angle (using its materials from your inventory), a piece you placed is taken" +
                " down and its materials come back. Press again for the one before. A piece that someone else" +
                " already took down is skipped. Backspace by default: Ctrl+Z also crouches in Valheim and Z is" +
                " the quick slot key of several equipment-slot mods. Any key works, e.g. Z + LeftControl." +
                " None = off.");
            UndoHistory = Config.Bind("8 - Undo", "UndoHistory", 20, new ConfigDescription(
                "How many build actions (pieces placed or removed) are remembered for undo.",
                new AcceptableValueRange<int>(1, 100)));

            SmoothLadders = Config.Bind("10 - Ladders", "SmoothLadders", true,
                "Built ladders are climbed at a steady speed, like walking up a steep ramp, instead of the" +
                " game's little jumps. Walk towards the ladder to climb; running climbs faster.");

            DetailedLog = Config.Bind("9 - Debug", "DetailedLog", false, "Writes details to the BepInEx log.");

            // Patches every class in this assembly that carries [HarmonyPatch], including
            // Removing, Rotation, RotationCopy and Ships. After this line their prefixes and
            // postfixes are live.
            new Harmony(GUID).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo($"{NAME} {VERSION} loaded");
        }

        /// <summary>
        /// Runs once per frame, in this fixed order. Removing.Update prunes expired removal spots
        /// before trying to pick up the drops waiting for it.
        /// </summary>
        private void Update()
        {
            Removing.Update();
            Fires.Update();
            Undo.Update();
            ClearFilter.Update();
        }

        /// <summary>
        /// Called for every GUI event. Rotation draws only on Repaint events, so it does not draw
        /// twice per frame.
        /// </summary>
        private void OnGUI()
        {
            Rotation.OnGUI();
            Nudge.OnGUI();
        }

        // Helpers shared by the features below
        internal static bool Held(KeyboardShortcut k)
        {
            // A shortcut whose main key is None never counts, which is how "None = off" works.
            // Keys held outside the shortcut do not block it.
            if (k.MainKey == KeyCode.None || !Input.GetKey(k.MainKey)) return false;
            foreach (KeyCode m in k.Modifiers) if (!Input.GetKey(m)) return false;
            return true;
        }

        /// <summary>
        /// True only on the frame the main key goes down while every modifier is already held.
        /// Holding the main key first and then pressing a modifier does not trigger it.
        /// </summary>
        internal static bool Pressed(KeyboardShortcut k)
        {
            if (k.MainKey == KeyCode.None || !Input.GetKeyDown(k.MainKey)) return false;
            foreach (KeyCode m in k.Modifiers) if (!Input.GetKey(m)) return false;
            return true;
        }

        // Chat, console, menus and inventory own the keyboard
        internal static bool Busy()
        {
            // Chat.instance is checked for null because it can be absent, for example before a
            // world is loaded.
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()) return true;
            if (Minimap.IsOpen() || StoreGui.IsVisible() || Hud.IsPieceSelectionVisible()) return true;
            return false;
        }

        internal static void Debug(string msg)
        {
            // Reads the setting on every call, so turning DetailedLog on or off takes effect
            // without a restart.
            if (DetailedLog.Value) Log.LogInfo(msg);
        }
    }

    // ============================================== removing ==============================================
    [HarmonyPatch]
    internal static class Removing
    {
        /// <summary>
        /// A drop is treated as coming from one of this player's removals if it spawns within
        /// Window seconds and Radius metres of a remembered spot.
        /// </summary>
        private const float Window = 3f;
        private const float Radius = 4f;

        private struct Spot { public Vector3 Pos; public float Time; }
        private static readonly System.Collections.Generic.List<Spot> Spots = new System.Collections.Generic.List<Spot>();
        /// <summary>
        /// Drops waiting to go into the inventory. Update retries them every frame until they are
        /// picked up, destroyed, or all spots have expired.
        /// </summary>
        private static readonly System.Collections.Generic.List<ItemDrop> Pending = new System.Collections.Generic.List<ItemDrop>();
        /// <summary>
        /// Looked up once by name through AccessTools. It is invoked by reflection on drops that
        /// this client does not own.
        /// </summary>
        private static readonly System.Reflection.MethodInfo RequestOwn = AccessTools.Method(typeof(ItemDrop), "RequestOwn");

        /// <summary>
        /// True only between the RemovePiece prefix and its finalizer, and only for the local
        /// player. WntRemoved and PieceDropped use it to tell this player's removals from all
        /// others.
        /// </summary>
        internal static bool _inRemove;
        /// <summary>
        /// _skipStamina is set after a successful removal and cleared by the next GetBuildStamina
        /// call. _myRemove is true only while an RPC_Remove sent by this client is running.
        /// </summary>
        private static bool _skipStamina, _myRemove;

        // ----------------- whole operation -----------------
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "RemovePiece")]
        private static void RemoveStart(Player __instance)
        {
            // Another player's RemovePiece leaves the flag false, so none of the removal handling
            // applies to it.
            _inRemove = __instance == Player.m_localPlayer;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "RemovePiece")]
        private static void RemoveDone(bool __result)
        {
            // Set only when RemovePiece returned true. The flag stays set until the next
            // GetBuildStamina call uses it up, whenever that call comes.
            if (_inRemove && __result && Plugin.FreeRemove.Value) _skipStamina = true;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), "RemovePiece")]
        private static void RemoveEnd()
        {
            // A finalizer runs even if RemovePiece throws, so _inRemove can never stay true into
            // later, unrelated removals.
            _inRemove = false;
        }

        // ----------------- the stamina -----------------
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "GetBuildStamina")]
        private static bool NoStamina(ref float __result)
        {
            // One-shot: the first call after a successful removal returns 0 and clears the flag.
            // Every later call runs the game's own method.
            if (!_skipStamina) return true;
            _skipStamina = false;
            __result = 0f;
            return false;
        }

        // ----------------- remembering where pieces went -----------------
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), "Remove")]
        private static void WntRemoved(WearNTear __instance)
        {
            // Only removals made inside the local RemovePiece are remembered for the drop pickup
            // and recorded for undo.
            if (!_inRemove) return;
            Remember(__instance.transform.position, __instance.name);
            Undo.Record(__instance.GetComponent<Piece>());
        }

        [HarmonyPatch(typeof(WearNTear), "RPC_Remove")]
        [HarmonyPrefix]
        private static void RpcRemoveStart(long sender)
        {
            // The sender must equal this client's UID. Removals sent by other peers and handled
            // here still drop their materials normally.
            _myRemove = Plugin.RemovedToInventory.Value && Player.m_localPlayer != null && sender == ZNet.GetUID();
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(WearNTear), "RPC_Remove")]
        private static void RpcRemoveEnd()
        {
            _myRemove = false;
        }

        [HarmonyPatch(typeof(Piece), "DropResources")]
        [HarmonyPrefix]
        private static bool PieceDropped(Piece __instance, HitData hitData)
        {
            if (_inRemove)
            {
                Remember(__instance.transform.position, __instance.name);
                Undo.Record(__instance);
            }
            // Reads as (!_myRemove && !_inRemove) || !RemovedToInventory. The game drops the
            // materials itself when neither flag is set or when the feature is off.
            if (!_myRemove && !_inRemove || !Plugin.RemovedToInventory.Value) return true;

            // left to the game: destroyed piece or eaten feast
            if (__instance.m_destroyedLootPrefab != null || __instance.GetComponent<Feast>() != null) return true;
            // built in a free build zone: left to the game too
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(__instance.FreeBuildKey())) return true;

            var player = Player.m_localPlayer;
            var inv = player != null ? player.GetInventory() : null;
            // Without a local player or inventory there is nowhere to put the materials, so the
            // game drops them.
            if (inv == null) return true;
            var drops = new System.Collections.Generic.List<GameObject>();
            var counts = new System.Collections.Generic.List<int>();
            foreach (var r in __instance.m_resources)
            {
                // Resources marked as not recoverable, or with no item, give nothing back, just as
                // when the game drops them.
                if (r.m_resItem == null || !r.m_recover) continue;
                GameObject drop = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(r.m_resItem.name));
                int n = r.m_amount;
                if (n <= 0) continue;
                // CheckDropConversion may swap the prefab or change the amount. A null prefab or a
                // count of 0 after it means nothing is given.
                drop = Game.instance.CheckDropConversion(hitData, r.m_resItem, drop, ref n);
                if (drop == null || n <= 0) continue;
                // Pieces not placed by a player give a third back, with at least one: 5 wood gives
                // 1, 2 gives max(1, 0) = 1, 9 gives 3.
                if (!__instance.IsPlacedByPlayer()) n = Mathf.Max(1, n / 3);
                drops.Add(drop);
                counts.Add(n);
            }
            // Every material is added before any is announced. If one does not fit, those added are
            // taken back and the game drops them all, so nothing is both added and dropped.
            for (int i = 0; i < drops.Count; i++)
                if (!inv.AddItem(drops[i], counts[i]))
                {
                    // Rolls back every earlier material by its shared name and count. The game
                    // then drops the full set, so nothing ends up both in the inventory and on the
                    // ground.
                    for (int j = 0; j < i; j++) inv.RemoveItem(drops[j].GetComponent<ItemDrop>().m_itemData.m_shared.m_name, counts[j]);
                    Plugin.Debug("[remove] inventory full, dropping materials of " + __instance.name);
                    return true;
                }

            for (int i = 0; i < drops.Count; i++)
            {
                var it = drops[i].GetComponent<ItemDrop>();
                // Messages are shown only after every material fit, so no "added" message is left
                // over from a rolled-back attempt.
                if (it != null) player.Message(MessageHud.MessageType.Center, "$msg_added " + it.m_itemData.m_shared.m_name, counts[i], it.m_itemData.GetIcon());
                Plugin.Debug("[remove] to inventory (direct): " + drops[i].name + " x" + counts[i]);
            }
            // Returning false skips the game's DropResources, so no item drops spawn for this
            // piece.
            return false;
        }

        // ----------------- where removals happened -----------------
        private static void Remember(Vector3 pos, string name)
        {
            // With the feature off no spots are kept, so Spawned returns at once for every drop.
            if (!Plugin.RemovedToInventory.Value) return;
            Spots.Add(new Spot { Pos = pos, Time = Time.time });
            Plugin.Debug("[remove] " + name);
        }

        // ----------------- drops this player caused -----------------
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static void Spawned(ItemDrop __instance)
        {
            // Runs for every ItemDrop that wakes anywhere, so the empty check keeps the common
            // case cheap.
            if (Spots.Count == 0) return;
            Vector3 pos = __instance.transform.position;
            foreach (var s in Spots)
                if (Time.time - s.Time <= Window && Vector3.Distance(pos, s.Pos) <= Radius) { Pending.Add(__instance); break; }
        }

        // ----------------- into the inventory -----------------
        internal static void Update()
        {
            // Iterates backwards so that RemoveAt does not skip the entry after a removed one.
            for (int i = Spots.Count - 1; i >= 0; i--) if (Time.time - Spots[i].Time > Window) Spots.RemoveAt(i);
            if (Pending.Count == 0) return;

            Player me = Player.m_localPlayer;
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                ItemDrop item = Pending[i];
                // Once every spot has expired, any drop still waiting is dropped from the list and
                // stays on the ground. The pickup window is therefore Window seconds after the
                // last removal.
                if (item == null || me == null || Spots.Count == 0) { Pending.RemoveAt(i); continue; }
                var nview = item.GetComponent<ZNetView>();
                // A drop whose network view is not yet valid stays in Pending and is tried again
                // next frame.
                if (nview == null || !nview.IsValid()) continue;

                if (!nview.IsOwner())
                {
                    // Asks for ownership and waits. The drop is retried on a later frame once this
                    // client owns it.
                    RequestOwn.Invoke(item, null);
                    continue;
                }

                string name = item.m_itemData != null ? item.m_itemData.m_shared.m_name + " x" + item.m_itemData.m_stack : item.name;
                // If Pickup fails, for example with a full inventory, the drop stays pending and
                // is retried until the spots expire.
                if (me.Pickup(item.gameObject, false, false))
                {
                    Plugin.Debug("[remove] to inventory: " + name);
                    Pending.RemoveAt(i);
                }
            }
        }
    }

    // ============================================== rotation ==============================================
    //
    // A prefix and a postfix around UpdatePlacement only, so only while in placement mode. The angle is kept
    // in degrees and seeded from placeRotation * placeRotationDegrees if the player used the stock keys.
    // A copied piece takes the copied angle.
    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    internal static class Rotation
    {
        /// <summary>
        /// The values Postfix last wrote. Prefix compares against them to notice when something
        /// else changed the fields. They start at MinValue and NaN, which never match
        /// (Approximately with NaN is false), so the first frame always seeds _angle.
        /// </summary>
        private static int _setRot = int.MinValue;
        private static float _setDeg = float.NaN;

        private static float _angle;           // the angle we want, in degrees
        private static int _before;            // placeRotation before the game's own handling
        /// <summary>
        /// Time.time until which OnGUI shows the angle.
        /// </summary>
        private static float _shownUntil;
        /// <summary>
        /// Set by RotationCopy and used up by the next Postfix.
        /// </summary>
        internal static bool _copied;
        internal static float _copiedAngle;

        private static void Prefix(Player __instance, ref int ___m_placeRotation, ref float ___m_placeRotationDegrees)
        {
            if (__instance != Player.m_localPlayer || !Plugin.MoreAngles.Value) return;
            // Reseeds from the stock fields when they no longer hold what Postfix wrote. For
            // example, 22.5 degrees × rotation 3 gives 67.5.
            if (___m_placeRotation != _setRot || !Mathf.Approximately(___m_placeRotationDegrees, _setDeg))
                _angle = ___m_placeRotationDegrees * ___m_placeRotation;
            _before = ___m_placeRotation;
        }

        private static void Postfix(Player __instance, ref int ___m_placeRotation, ref float ___m_placeRotationDegrees)
        {
            if (__instance != Player.m_localPlayer || !Plugin.MoreAngles.Value) return;

            // Postfix resets the rotation to 1 every frame, so dir is the change the game's own
            // input handling made during this UpdatePlacement: typically +1 or -1 for one wheel
            // notch.
            int dir = ___m_placeRotation - _before;
            if (_copied)
            {
                _copied = false;
                _angle = _copiedAngle;
                _shownUntil = Time.time + 1.5f;
            }
            else if (dir != 0 && Mathf.Approximately(___m_placeRotationDegrees, _setDeg) && Mathf.Abs(dir) <= 2)
            {
                // Only the fine key's main key is checked. Its modifiers are ignored here, unlike
                // Plugin.Held.
                bool fine = Plugin.FineRotationKey.Value.MainKey != KeyCode.None && Input.GetKey(Plugin.FineRotationKey.Value.MainKey);
                float step = fine ? Plugin.FineRotationStep.Value : Plugin.RotationStep.Value;
                _angle += dir * Mathf.Clamp(step, 0.1f, 90f);
                _shownUntil = Time.time + 1.5f;
            }
            else if (dir != 0)
                _angle = ___m_placeRotationDegrees * ___m_placeRotation;

            // Wraps into [0, 360): -11.25 becomes 348.75. Values just under 360 snap to 0, so the
            // display never shows 360°.
            _angle = Mathf.Repeat(_angle, 360f);
            if (_angle > 359.95f) _angle = 0f;

            // Writing rotation 1 with degrees equal to _angle makes rotation × degrees, the
            // product Prefix seeds from, equal _angle itself.
            ___m_placeRotation = 1;
            ___m_placeRotationDegrees = _angle;
            _setRot = 1;
            _setDeg = _angle;
        }

        // The angle, under the crosshair
        internal static void OnGUI()
        {
            // Drawn only for 1.5 s after a turn or a copy, and only while the player is in
            // placement mode.
            if (!Plugin.MoreAngles.Value || !Plugin.ShowAngle.Value || Time.time > _shownUntil) return;
            Player me = Player.m_localPlayer;
            if (me == null || !me.InPlaceMode() || Event.current == null || Event.current.type != EventType.Repaint) return;

            // Scales from a 1080-pixel-high layout: at 2160 pixels s is 2, the font is 40 and the
            // box is 400×60, 80 pixels below the centre.
            float s = Screen.height / 1080f;
            var style = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
                fontSize = Mathf.Max(10, Mathf.RoundToInt(20f * s))
            };
            var rect = new Rect(Screen.width / 2f - 100f * s, Screen.height / 2f + 40f * s, 200f * s, 30f * s);
            // Whole angles are shown without decimals ("90°"), others with up to two ("33.75°").
            string txt = (_angle % 1f == 0f ? _angle.ToString("0") : _angle.ToString("0.##")) + "°";
            Color old = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.85f);
            // Drawn first as a dark shadow offset by 1.5·s, then the light text goes on top.
            GUI.Label(new Rect(rect.x + 1.5f * s, rect.y + 1.5f * s, rect.width, rect.height), txt, style);
            GUI.color = new Color(1f, 0.92f, 0.7f, 1f);
            GUI.Label(rect, txt, style);
            // GUI.color is shared GUI state, so it is restored for the GUI code that draws after
            // this.
            GUI.color = old;
        }
    }

    // Copying a piece: the angle it has becomes the angle to build with.
    [HarmonyPatch(typeof(Player), "CopyPiece")]
    internal static class RotationCopy
    {
        /// <summary>
        /// Acts only when the copy succeeded for the local player and the hovered piece is the same
        /// prefab as the one now selected.
        /// </summary>
        private static void Postfix(Player __instance, bool __result)
        {
            if (!__result || __instance != Player.m_localPlayer || !Plugin.MoreAngles.Value) return;
            Piece hovering = __instance.GetHoveringPiece();
            Piece selected = __instance.GetSelectedPiece();
            if (hovering == null || selected == null || Utils.GetPrefabName(hovering.gameObject) != selected.gameObject.name) return;

            Quaternion picked = hovering.transform.rotation;
            Rotation._copiedAngle = Mathf.Repeat(picked.eulerAngles.y, 360f);
            // Rounds to 0.01°, so an euler angle read back as 89.99999 becomes exactly 90.
            Rotation._copiedAngle = Mathf.Round(Rotation._copiedAngle * 100f) / 100f; // back on the exact copied angle
            // The next Rotation.Postfix takes this angle instead of any wheel input and shows it
            // under the crosshair.
            Rotation._copied = true;
            Plugin.Debug("[rotation] copied " + selected.gameObject.name + " at " + Rotation._copiedAngle + "°");
        }
    }

    // ============================================== ships ==============================================
    [HarmonyPatch]
    internal static class Ships
    {
        /// <summary>
        /// Makes the prefab change run once per game session, even though ZNetScene wakes again
        /// with each world load.
        /// </summary>
        private static bool _done;

        // After ZNetScene has built its prefab list.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        private static void MakeRemovable(ZNetScene __instance)
        {
            // RemoveShips is read only here, which is why changing it needs a restart.
            if (_done || !Plugin.RemoveShips.Value || __instance == null) return;
            _done = true;

            int n = 0;
            foreach (var prefab in __instance.m_prefabs)
            {
                if (prefab == null || prefab.GetComponent<Ship>() == null) continue;
                var piece = prefab.GetComponent<Piece>();
                // Prefabs that are already removable are skipped and not counted in n.
                if (piece == null || piece.m_canBeRemoved) continue;
                piece.m_canBeRemoved = true;
                n++;
                Plugin.Debug("[ships] " + prefab.name + " can now be taken apart with the hammer");
            }
            Plugin.Debug("[ships] " + n + " ships made removable");
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Piece), "CanBeRemoved")]
        private static void NobodyOnBoard(Piece __instance, ref bool __result)
        {
            // Only ever turns a true into false. It defers to the Ship component's own
            // CanBeRemoved, looked up on the piece or its children.
            if (!__result) return;
            var ship = __instance.GetComponentInChildren<Ship>();
            if (ship != null && !ship.CanBeRemoved()) __result = false;
        }
    }
}
