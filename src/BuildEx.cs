/*
 * Adds three build-mode features as Harmony patches, each behind a config switch. NewTab clones
 * the last build-menu tab in a prefix on BuildUi.Awake, and the postfix on the same Awake inserts
 * a RecentPieceList at the cloned tab's index. Pieces the local player learns for the first time
 * are then pushed onto that list and stored as newline-joined prefab names in the player's custom
 * data. Nudge keeps a world-space offset, changed by key presses and clamped to 3 m, and adds it
 * to the placement ghost after each ghost update. Owned appends a station-ownership tag and a
 * craftable count to the HUD's build selection text, remembering what it appended so the next
 * frame can strip it first.
 */
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BuildTweaks
{
    // Small additions to the build mode, each switchable from the config.
    //
    // Nudge: configurable keys move the ghost while placing, up to 3 m away.
    //
    // Owned: the build selection gets "(owned)" when a station in range already has that
    // extension on it, and how many you can still make from the pieces in your
    // inventory + nearby chests.
    //
    // "New": a tab at the end of the build menu holding the pieces you just learned,
    // saved with the character.
    [HarmonyPatch]
    internal static class NewTab
    {
        /// <summary>
        /// Used both as the cloned button's text and as the name of the inserted RecentPieceList.
        /// </summary>
        private const string Label = "New";
        /// <summary>
        /// Key in Player.m_customData; the value holds prefab names joined with '\n', newest first.
        /// </summary>
        private const string SaveKey = "BuildTweaks_newpieces";
        private const int Max = 40;

        /// <summary>
        /// Child index of the cloned tab, and also the slot the list is inserted at in
        /// m_pieceLists; -1 means no tab was added, which turns AddList and BeforeShow into no-ops.
        /// </summary>
        private static int _index = -1;
        private static RecentPieceList _list;
        private static BuildUi _ui;
        /// <summary>
        /// Player whose saved names are currently in _list; Load skips the reset while the same
        /// player is passed again.
        /// </summary>
        private static Player _loadedFor;

        // the list's names are read by name
        private static readonly System.Reflection.FieldInfo Names =
            AccessTools.Field(typeof(RecentPieceList), "m_recentBuildPieces");

        /// <summary>
        /// Runs before Awake's body, so the clone and its TabHandler entry are in place when Awake
        /// runs; the postfix AddList relies on _index and _ui set here.
        /// </summary>
        [HarmonyPatch(typeof(BuildUi), "Awake")]
        [HarmonyPrefix]
        private static void AddTab(BuildUi __instance, RectTransform ___m_tabContainer,
            TabHandler ___m_tabHandler)
        {
            // A tab to copy is required; with the option off or no tabs, _index stays -1.
            if (!Plugin.NewPiecesTab.Value || ___m_tabContainer == null
                || ___m_tabContainer.childCount == 0) return;
            // Cloning the last child gives the new tab the same look and places it after all
            // others.
            Transform last = ___m_tabContainer.GetChild(___m_tabContainer.childCount - 1);
            if (last.GetComponent<UnityEngine.UI.Button>() == null)
            {
                Plugin.Log.LogWarning("[newtab] the build menu's tabs are not buttons, no New tab");
                return;
            }
            // Instantiating under the container makes the copy its last child, which is why
            // childCount - 1 is its index below.
            GameObject tab = Object.Instantiate(last.gameObject, ___m_tabContainer, false);
            tab.name = "BT_NewTab";
            // Both TextMeshPro and legacy UI texts are relabeled, inactive ones included, since
            // either kind may carry the caption.
            foreach (TMPro.TMP_Text t in tab.GetComponentsInChildren<TMPro.TMP_Text>(true))
                t.text = Label;
            foreach (UnityEngine.UI.Text t in tab.GetComponentsInChildren<UnityEngine.UI.Text>(true))
                t.text = Label;
            var btn = tab.GetComponent<UnityEngine.UI.Button>();
            if (___m_tabHandler != null && ___m_tabHandler.m_tabs != null)
            {
                // The entry gets an empty click event so the handler can treat the new button like
                // the existing ones.
                var t = new TabHandler.Tab { m_button = btn, m_onClick = new UnityEngine.Events.UnityEvent() };
                ___m_tabHandler.m_tabs.Add(t);
            }
            // For example, with five original tabs the clone becomes child 5, so _index is 5.
            _index = ___m_tabContainer.childCount - 1;
            _ui = __instance;
            Plugin.Debug("[newtab] tab added at " + _index + " (copied from " + last.name
                + "), tabs in handler " + (___m_tabHandler != null ? ___m_tabHandler.m_tabs.Count.ToString() : "?"));
        }

        [HarmonyPatch(typeof(BuildUi), "Awake")]
        [HarmonyPostfix]
        private static void AddList(BuildUi __instance, List<IPieceList> ___m_pieceLists)
        {
            // Only the BuildUi instance that received the tab gets the list.
            if (_index < 0 || _ui != __instance || ___m_pieceLists == null) return;
            _list = new RecentPieceList(Label, Max);
            while (___m_pieceLists.Count < _index) ___m_pieceLists.Add(new RecentPieceList("", 0));
            ___m_pieceLists.Insert(_index, _list);
            // The fresh list is empty, so the next Load must read saved data again even for the
            // same player.
            _loadedFor = null;
            Plugin.Debug("[newtab] list added at " + _index + " of " + ___m_pieceLists.Count);
        }

        // Read before, because AddKnownPiece adds to the set it checks against.
        [HarmonyPatch(typeof(Player), "AddKnownPiece")]
        [HarmonyPrefix]
        private static void Learned(Player __instance, Piece piece, HashSet<string> ___m_knownRecipes,
            out bool __state)
        {
            // True only when the piece's m_name was not yet known, so relearning a known piece
            // adds nothing to the tab.
            __state = piece != null && ___m_knownRecipes != null
                && !___m_knownRecipes.Contains(piece.m_name);
        }

        [HarmonyPatch(typeof(Player), "AddKnownPiece")]
        [HarmonyPostfix]
        private static void LearnedAfter(Player __instance, Piece piece, bool __state)
        {
            // Only the local player's first-time learns count, and remove and repair tools are
            // left out.
            if (!__state || __instance != Player.m_localPlayer || _list == null || piece == null
                || piece.m_removePiece || piece.m_repairPiece) return; // pointless recipes
            // The saved names must be in _list before adding; otherwise Save would overwrite them
            // with just this one.
            Load(__instance);
            // Stored by prefab object name, the same form Save writes and Load feeds back.
            _list.AddPiece(piece.gameObject.name);
            Save(__instance);
            Refresh();
            Plugin.Debug("[newtab] learned " + piece.gameObject.name);
        }

        // The saved list is loaded before the tab is shown.
        [HarmonyPatch(typeof(BuildUi), "SelectPieceList")]
        [HarmonyPrefix]
        private static void BeforeShow(int tabIndex)
        {
            // Loading waits until the New tab is chosen; repeated calls cost nothing because of
            // _loadedFor.
            if (tabIndex == _index && Player.m_localPlayer != null) Load(Player.m_localPlayer);
        }

        private static void Load(Player p)
        {
            if (_list == null || p == _loadedFor) return;
            // Set before the early returns below, so a player with no saved data is not reread on
            // every call.
            _loadedFor = p;
            _list.Reset();
            string s;
            if (p.m_customData == null || !p.m_customData.TryGetValue(SaveKey, out s)
                || string.IsNullOrEmpty(s)) return;
            // Empty entries from doubled or trailing separators are skipped; e.g. "b\na" (b
            // newest) adds a, then b, leaving b on top.
            string[] names = s.Split('\n');
            // newest first, and AddPiece puts new ones on top, so backwards keeps the order
            for (int i = names.Length - 1; i >= 0; i--) if (names[i] != "") _list.AddPiece(names[i]);
            Plugin.Debug("[newtab] " + names.Length + " new pieces read for " + p.GetPlayerName());
        }

        private static void Save(Player p)
        {
            // Names is the reflected private field of the list; if that lookup failed, nothing is
            // saved.
            if (p.m_customData == null || Names == null) return;
            var list = Names.GetValue(_list) as List<string>;
            // Joined with '\n' to match the Split in Load.
            if (list != null) p.m_customData[SaveKey] = string.Join("\n", list.ToArray());
        }

        private static void Refresh()
        {
            if (_ui == null) return;
            // The current tab index is private, so it is read by reflection;
            // SelectPieceList(_index, true) is only called while the New tab is open and visible,
            // to show the new piece.
            int current = Traverse.Create(_ui).Field("m_currentPieceList").GetValue<int>();
            if (current == _index && _ui.gameObject.activeInHierarchy)
                AccessTools.Method(typeof(BuildUi), "SelectPieceList").Invoke(_ui, new object[] { _index, true });
        }
    }

    [HarmonyPatch]
    internal static class Nudge
    {
        private const float MaxOffset = 3f;   // from the ghost's own position
        /// <summary>
        /// With these two, holding a key for 0.5 s gives steps at 0, 0.35, 0.41 and 0.47 s.
        /// </summary>
        private const float RepeatAfter = 0.35f;
        private const float RepeatEvery = 0.06f;

        /// <summary>
        /// World-space offset added to the ghost; only ReadKeys grows it, and a new selection,
        /// leaving place mode or placing resets it.
        /// </summary>
        private static Vector3 _offset;
        private static Piece _piece;
        /// <summary>
        /// Main key of the bind currently allowed to repeat; only one bind repeats at a time.
        /// </summary>
        private static KeyCode _held = KeyCode.None;
        private static float _repeatAt;
        /// <summary>
        /// Until this time OnGUI draws the readout at full alpha, afterwards at 0.6.
        /// </summary>
        private static float _shownUntil;

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        [HarmonyPostfix]
        private static void AfterGhost(Player __instance, GameObject ___m_placementGhost)
        {
            if (__instance != Player.m_localPlayer) return;
            Piece piece = __instance.GetSelectedPiece();
            // Changing the selected piece or leaving place mode drops any offset.
            if (piece != _piece || !__instance.InPlaceMode())
            {
                _piece = piece;
                _offset = Vector3.zero;
            }
            if (___m_placementGhost == null || !___m_placementGhost.activeSelf) return;

            // keys are read once per frame, so one keypress moves it one step
            if (_readFrame != Time.frameCount && !Plugin.Busy())
            {
                _readFrame = Time.frameCount;
                // Axes come from the ghost's current rotation, so they follow it as it turns.
                ReadKeys(___m_placementGhost.transform);
            }
            // The whole accumulated offset is added to the position UpdatePlacementGhost produced
            // in this call.
            if (_offset != Vector3.zero) ___m_placementGhost.transform.position += _offset;
        }
        /// <summary>
        /// Frame of the last key read; a second call in the same frame moves nothing more.
        /// </summary>
        private static int _readFrame = -1;

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        [HarmonyPostfix]
        private static void Placed(Player __instance)
        {
            // The next ghost after a placement starts unmoved.
            if (__instance == Player.m_localPlayer && _offset != Vector3.zero)
            {
                Plugin.Debug("[nudge] placed with offset " + _offset.ToString("0.00"));
                _offset = Vector3.zero;
            }
        }

        private static void ReadKeys(Transform ghost)
        {
            if (GameCamera.instance == null) return;
            // along the ghost's own axes, whichever lies closest to where the camera points
            Transform cam = GameCamera.instance.transform;
            // Only the ghost's flattened forward, right or their negatives are used, so moves stay
            // aligned with the piece; e.g. camera facing north and ghost turned 90°, forward
            // becomes the ghost's -right or +right, whichever points north.
            Vector3 fwd = Closest(ghost, Flat(cam.forward));
            Vector3 side = Closest(ghost, Flat(cam.right));
            // In metres: OnGUI shows the offset's length times 100 as centimetres.
            float step = Plugin.NudgeStep.Value;

            // All six binds are checked; several may fire in one frame and their moves add up.
            Try(Plugin.NudgeForward.Value, fwd * step);
            Try(Plugin.NudgeBack.Value, -fwd * step);
            Try(Plugin.NudgeRight.Value, side * step);
            Try(Plugin.NudgeLeft.Value, -side * step);
            Try(Plugin.NudgeUp.Value, Vector3.up * step);
            Try(Plugin.NudgeDown.Value, Vector3.down * step);
        }

        private static void Try(KeyboardShortcut key, Vector3 move)
        {
            // a bind without modifiers stays quiet while Ctrl or Alt is held
            if (!HasModifiers(key) && CtrlOrAlt())
            {
                // Releases the repeat so the key needs a fresh press once Ctrl or Alt is let go.
                if (_held == key.MainKey) _held = KeyCode.None;
                return;
            }
            bool fired = false;
            if (Plugin.Pressed(key))
            {
                fired = true;
                // A fresh press fires at once and arms the repeat after RepeatAfter seconds.
                _held = key.MainKey;
                _repeatAt = Time.time + RepeatAfter;
            }
            else if (_held == key.MainKey && Plugin.Held(key) && Time.time >= _repeatAt)
            {
                fired = true;
                _repeatAt = Time.time + RepeatEvery;
            }
            if (!fired) return;
            // Clamped as a vector; e.g. (2.9,0,0) plus a 0.2 m step is 3.1 long and becomes
            // (3,0,0).
            _offset = Vector3.ClampMagnitude(_offset + move, MaxOffset);
            // Below 1 mm of length counts as none, so the readout hides.
            if (_offset.sqrMagnitude < 0.000001f) _offset = Vector3.zero; // up then down
            _shownUntil = Time.time + 1.5f;
        }

        private static bool HasModifiers(KeyboardShortcut key)
        {
            // Returns on the first element, so any modifier counts.
            foreach (KeyCode ignored in key.Modifiers) return true;
            return false;
        }

        // left/right control, left/right alt, AltGr
        private static bool CtrlOrAlt()
        {
            return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
                || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)
                || Input.GetKey(KeyCode.AltGr);
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // A straight up or down vector has no horizontal part, so world forward is used
            // instead.
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
        }

        // whichever way the ghost is lying that has the bigger projection onto dir
        private static Vector3 Closest(Transform ghost, Vector3 dir)
        {
            Vector3 f = Flat(ghost.forward), r = Flat(ghost.right);
            Vector3 best = f;
            // Starting from f, a later candidate wins only with a strictly larger dot, so ties
            // keep the earlier axis.
            float bestDot = Vector3.Dot(f, dir);
            foreach (Vector3 a in new[] { -f, r, -r })
            {
                float d = Vector3.Dot(a, dir);
                if (d > bestDot) { bestDot = d; best = a; }
            }
            return best;
        }

        internal static void OnGUI()
        {
            Player p = Player.m_localPlayer;
            if (_offset == Vector3.zero || p == null || !p.InPlaceMode()) return;
            // Drawing only on Repaint avoids drawing the label again for layout and input events.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            // Scales with screen height against 1080 px; at 1440 px s is 1.33 and the font is 23.
            float s = Screen.height / 1080f;
            var style = new GUIStyle(GUI.skin.label);
            style.alignment = TextAnchor.MiddleCenter;
            style.fontStyle = FontStyle.Bold;
            style.fontSize = Mathf.Max(10, Mathf.RoundToInt(17f * s));
            var rect = new Rect(Screen.width / 2f - 150f * s, Screen.height / 2f + 70f * s, 300f * s, 26f * s);
            // E.g. offset (0.3,-0.4,0) reads "moved 50 cm (-40 up)"; a zero y leaves the bracket
            // out.
            string shown = "moved " + (_offset.magnitude * 100f).ToString("0") + " cm"
                + (Mathf.Abs(_offset.y) > 0.001f ? " (" + (_offset.y > 0 ? "+" : "") + (_offset.y * 100f).ToString("0") + " up)" : "");
            Color before = GUI.color;
            float a = Time.time < _shownUntil ? 1f : 0.6f;
            // a shadow, since this sits over the world with nothing behind it
            GUI.color = new Color(0f, 0f, 0f, 0.85f * a);
            GUI.Label(new Rect(rect.x + 1.5f * s, rect.y + 1.5f * s, rect.width, rect.height), shown, style);
            GUI.color = new Color(0.75f, 0.9f, 1f, a);
            GUI.Label(rect, shown, style);
            // Restored so later IMGUI drawing is not tinted.
            GUI.color = before;
        }

    }
    [HarmonyPatch]
    internal static class Owned
    {
        private const string Tag = " <color=#9BE39B>(owned)</color>";
        // how far from the player the station is looked for
        private const float StationSearch = 30f;
        private const float CheckEvery = 0.5f;

        /// <summary>
        /// Reused buffer for FindExtensions, cleared before each use.
        /// </summary>
        private static readonly List<StationExtension> Found = new List<StationExtension>();
        /// <summary>
        /// Exact text appended last time; stripped first so the tag is not appended again every
        /// frame.
        /// </summary>
        private static string _suffix = "";
        private static Piece _lastPiece;
        private static bool _lastOwned;
        private static float _nextCheck;

        // how many more of it can be made: the resources in the inventory and in chests
        // within range
        private static string _countTag = "";
        private static Piece _countPiece;
        private static float _nextCount;
        /// <summary>
        /// -1 not yet looked up, 1 the other plugin is loaded, 0 it is not.
        /// </summary>
        private static int _crafty = -1;

        // After the rest of UpdateBuild, which sets the selection to the piece's own name.
        [HarmonyPatch(typeof(Hud), "UpdateBuild")]
        [HarmonyPostfix]
        private static void AfterUpdateBuild(Hud __instance, Player player)
        {
            if (__instance.m_buildSelection == null) return;
            string text = __instance.m_buildSelection.text;
            if (text == null) return;
            // what another mod (or vanilla) appended is left alone, our tag just follows it
            string baseText = _suffix.Length > 0 && text.EndsWith(_suffix)
                ? text.Substring(0, text.Length - _suffix.Length) : text;

            bool inBuildMode = player != null && player.InPlaceMode();
            Piece piece = inBuildMode ? player.GetSelectedPiece() : null;
            string tag = "";
            if (Plugin.OwnedTag.Value)
            {
                if (inBuildMode && IsOwned(player, piece)) tag += Tag;
            }
            // skipped under Crafty Boxes
            if (Plugin.BuildCount.Value && piece != null && !CraftyBoxes()) tag += CountTag(player, piece);

            // When UpdateBuild rewrote the text, the old suffix is gone, the length test fails and
            // the tag is appended again.
            if (tag == _suffix && baseText.Length + tag.Length == text.Length) return;
            _suffix = tag;
            __instance.m_buildSelection.text = baseText + tag;
        }

        private static bool CraftyBoxes()
        {
            // Looked up once in BepInEx's loaded plugins by GUID.
            if (_crafty < 0) _crafty = Chainloader.PluginInfos.ContainsKey("Azumatt.AzuCraftyBoxes") ? 1 : 0;
            return _crafty == 1;
        }

        private static string CountTag(Player player, Piece piece)
        {
            // Cached 0.25 s per piece; a new selection recomputes at once.
            if (piece == _countPiece && Time.time < _nextCount) return _countTag;
            _countPiece = piece;
            _nextCount = Time.time + 0.25f;
            _countTag = "";
            if (piece.m_resources == null || piece.m_resources.Length == 0) return _countTag;
            // Cheat and world-key cases leave the tag empty.
            if (player.NoCostCheat()) return _countTag; // building for free, nothing to count
            // free to build under a world key
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())) return _countTag;
            Inventory inv = player.GetInventory();
            if (inv == null) return _countTag;

            // limited by the scarcest resource, what's on hand vs within reach
            int atHand = int.MaxValue, withChests = int.MaxValue;
            foreach (Piece.Requirement r in piece.m_resources)
            {
                // Skipped requirements put no limit; if all are skipped, atHand stays int.MaxValue
                // and no tag is shown.
                if (r.m_resItem == null || r.m_amount <= 0) continue;
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                int have = inv.CountItems(name);
                // Integer division: 4 wood per build, 10 held and 7 nearby gives 10/4 = 2 at hand
                // and 17/4 = 4 with chests, shown as "x2 (4 with chests)".
                atHand = Mathf.Min(atHand, have / r.m_amount);
                withChests = Mathf.Min(withChests, (have + Nearby.Count(name)) / r.m_amount);
            }
            if (atHand == int.MaxValue) return _countTag;
            _countTag = atHand > 0
                ? " <color=#E8D9A8>x" + atHand + "</color>"
                : " <color=#E07A6A>x0</color>"; // out of stock
            // The chest count is shown only when it raises the total.
            if (withChests > atHand)
                _countTag += " <color=#9A8F7A><size=85%>(" + withChests + " with chests)</size></color>";
            return _countTag;
        }

        // FindClosestStationInRange walks all crafting stations, so the result is kept a while.
        private static bool IsOwned(Player player, Piece piece)
        {
            if (piece == null) return false;
            // Cached CheckEvery seconds per piece.
            if (piece == _lastPiece && Time.time < _nextCheck) return _lastOwned;
            _lastPiece = piece;
            _nextCheck = Time.time + CheckEvery;
            _lastOwned = false;

            StationExtension ext = piece.GetComponent<StationExtension>();
            // Pieces that aren't extensions, stackable extensions and ones without a station get
            // no tag; the false result is cached too.
            if (ext == null || ext.m_stack || ext.m_craftingStation == null) return false;
            // the station nearest the player
            CraftingStation station = CraftingStation.FindClosestStationInRange(
                ext.m_craftingStation.m_name, player.transform.position, StationSearch);
            // With no matching station within StationSearch metres, nothing is owned.
            if (station == null) return false;

            Found.Clear();
            // Extensions are searched around the station, not the player.
            StationExtension.FindExtensions(station, station.transform.position, Found);
            // Found objects' prefab names are compared to the selected piece's object name.
            string name = piece.gameObject.name;
            foreach (StationExtension found in Found)
            {
                // same prefab is enough
                if (found != null && Utils.GetPrefabName(found.gameObject) == name) { _lastOwned = true; break; }
            }
            // Logged only when a check actually ran, at most every CheckEvery seconds.
            Plugin.Debug("[owned] " + name + " for " + station.m_name + " at "
                + station.transform.position.ToString("0") + ": " + (_lastOwned ? "already there" : "not there yet"));
            return _lastOwned;
        }
    }
}
