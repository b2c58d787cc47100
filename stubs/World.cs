// Stand-in for the game's content and scene: a few prefabs built in code (building pieces, a chest,
// a workbench and its extension, fires, a ladder, a raft; wood, stone, hammer, torch) and the scene's
// parts (terrain, HUD, camera, prefab list), shared by the tests and the example. Only what the
// plug-in's jobs need.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StandIn
{
    public static class World
    {
        private static Transform _prefabs;
        private static readonly HashSet<GameObject> Scene = new HashSet<GameObject>();

        /// The piece the hammer repairs with; it is not built, so it is not in the prefab list.
        public static Piece RepairTool { get; private set; }

        public static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);
        public static Piece PieceOf(string name) => Prefab(name).GetComponent<Piece>();

        /// The scene, woken as the game starts it; ZNetScene wakes last, over every prefab.
        public static void Build()
        {
            Scene.UnionWith(GameObject.All);
            var root = Root("Prefabs");
            root.SetActive(false);
            _prefabs = root.transform;

            Root("Game").AddComponent<Game>();
            Root("ZoneSystem").AddComponent<ZoneSystem>();
            var db = Root("ObjectDB").AddComponent<ObjectDB>();
            db.m_items.Add(Item("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 50));
            db.m_items.Add(Item("Stone", "$item_stone", ItemDrop.ItemData.ItemType.Material, 50));
            db.m_items.Add(Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1));
            db.m_items.Add(Item("Torch", "$item_torch", ItemDrop.ItemData.ItemType.Torch, 1));
            db.m_items[2].GetComponent<ItemDrop>().m_itemData.m_shared.m_useDurability = true;

            var terrain = Root("Terrain");
            terrain.layer = LayerMask.NameToLayer("terrain");
            Box(terrain, new Vector3(0, -0.5f, 0), new Vector3(2000, 1, 2000));
            var cam = Root("Camera");
            cam.transform.position = new Vector3(0, 2, -5);
            cam.AddComponent<GameCamera>();
            BuildHud();

            var pieces = new List<GameObject>();
            GameObject wall = NewPiece("wood_wall", "Wood wall", Piece.PieceCategory.Building, ("Wood", 2));
            Box(wall, new Vector3(0, 1, 0), new Vector3(2, 2, 0.2f));
            foreach (var p in new[] { new Vector3(-1, 0, 0), new Vector3(1, 0, 0), new Vector3(-1, 2, 0), new Vector3(1, 2, 0) })
                Child(wall, "snappoint", p).tag = "snappoint";
            wall.GetComponent<WearNTear>().m_comOffset = new Vector3(0, 1, 0);
            pieces.Add(wall);

            GameObject chest = NewPiece("piece_chest_wood", "Chest", Piece.PieceCategory.Furniture, ("Wood", 10));
            Box(chest, new Vector3(0, 0.4f, 0), new Vector3(1.2f, 0.8f, 0.6f));
            chest.AddComponent<Container>();
            pieces.Add(chest);

            GameObject bench = NewPiece("piece_workbench", "Workbench", Piece.PieceCategory.Misc, ("Wood", 10));
            Box(bench, new Vector3(0, 0.5f, 0), new Vector3(2, 1, 1));
            var station = bench.AddComponent<CraftingStation>();
            station.m_name = "$piece_workbench";
            pieces.Add(bench);

            GameObject ext = NewPiece("piece_workbench_ext1", "Chopping block", Piece.PieceCategory.Misc, ("Wood", 5));
            Box(ext, new Vector3(0, 0.4f, 0), new Vector3(0.8f, 0.8f, 0.8f));
            ext.AddComponent<StationExtension>().m_craftingStation = station;
            ext.GetComponent<Piece>().m_craftingStation = station;
            pieces.Add(ext);

            GameObject pit = NewPiece("fire_pit", "Campfire", Piece.PieceCategory.Misc, ("Stone", 5), ("Wood", 2));
            pit.GetComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Stone;
            Box(pit, new Vector3(0, 0.2f, 0), new Vector3(1.5f, 0.4f, 1.5f));
            var lit = Fire(pit, 10f, false);
            var heat = Child(lit, "heat", new Vector3(0, 0.5f, 0));
            heat.layer = LayerMask.NameToLayer("character_trigger");
            var sphere = heat.AddComponent<SphereCollider>();
            sphere.isTrigger = true;
            sphere.radius = 2.5f;
            heat.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
            pieces.Add(pit);

            GameObject torch = NewPiece("piece_walltorch", "Sconce", Piece.PieceCategory.Misc, ("Wood", 1));
            Box(torch, new Vector3(0, 0.1f, 0), new Vector3(0.15f, 0.2f, 0.15f));
            Fire(torch, 4f, true);
            pieces.Add(torch);

            GameObject ladder = NewPiece("wood_ladder", "Ladder", Piece.PieceCategory.Building, ("Wood", 4));
            for (int i = 0; i < 5; i++)
                Box(Child(ladder, "step" + i, new Vector3(0, 0.2f + 0.4f * i, 0.3f * i)), Vector3.zero, new Vector3(1, 0.1f, 0.3f));
            var ledge = Child(ladder, "autojump", Vector3.zero);
            Box(ledge, new Vector3(0, 0.5f, -0.3f), new Vector3(1, 1, 0.6f)).isTrigger = true;
            ledge.AddComponent<AutoJumpLedge>();
            pieces.Add(ladder);

            GameObject raft = NewPiece("Raft", "Raft", Piece.PieceCategory.Misc, ("Wood", 20));
            raft.GetComponent<Piece>().m_canBeRemoved = false;
            Box(raft, new Vector3(0, 0.25f, 0), new Vector3(3, 0.5f, 4));
            var deck = Box(Child(raft, "onboard", Vector3.zero), new Vector3(0, 1.5f, 0), new Vector3(3, 2, 4));
            deck.isTrigger = true;
            raft.AddComponent<Ship>().m_onboard = deck;
            pieces.Add(raft);

            var repair = Child(_prefabs.gameObject, "Repair", Vector3.zero).AddComponent<Piece>();
            repair.m_name = "$piece_repair";
            repair.m_repairPiece = true;
            RepairTool = repair;

            var scene = Root("_NetScene");
            scene.SetActive(false);
            scene.AddComponent<ZNetScene>().m_prefabs.AddRange(db.m_items.Concat(pieces));
            scene.SetActive(true);
            Scene.UnionWith(GameObject.All.Where(g => g.transform.parent == null));
        }

        /// The player the host plays, with a hammer in hand and wood in the inventory, at pos.
        public static Player SpawnPlayer(Vector3 pos, string name = "Builder", long id = 100, int wood = 0)
        {
            var go = new GameObject("Player");
            go.SetActive(false);
            go.layer = LayerMask.NameToLayer("character");
            go.transform.position = pos;
            go.AddComponent<Rigidbody>();
            var body = go.AddComponent<CapsuleCollider>();
            body.center = new Vector3(0, 0.9f, 0);
            body.height = 1.8f;
            body.radius = 0.4f;
            go.AddComponent<ZNetView>();
            var p = go.AddComponent<Player>();
            go.SetActive(true);
            p.SetPlayerID(id, name);
            Player.m_localPlayer = p;
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Hammer"), 1);
            p.EquipItem(p.GetInventory().GetAllItems()[0]);
            if (wood > 0) p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), wood);
            return p;
        }

        /// A piece standing in the world, built by the player with that id (0: by no player).
        public static GameObject Place(string prefab, Vector3 pos, float angle = 0f, long creator = 100)
        {
            GameObject go = UnityEngine.Object.Instantiate(Prefab(prefab), pos, Quaternion.Euler(0, angle, 0));
            go.GetComponent<Piece>().SetCreator(creator);
            go.GetComponent<WearNTear>()?.OnPlaced();
            return go;
        }

        /// A new build menu, with a tab for each category and the Recent tab.
        public static BuildUi BuildMenu()
        {
            var root = new GameObject("BuildMenu");
            root.SetActive(false);
            var ui = root.AddComponent<BuildUi>();
            ui.m_tabHandler = root.AddComponent<TabHandler>();
            var tabs = new GameObject("Tabs", typeof(RectTransform));
            tabs.transform.SetParent(root.transform, false);
            ui.m_tabContainer = (RectTransform)tabs.transform;
            foreach (string name in Enum.GetNames(typeof(Piece.PieceCategory)).Append("Recent"))
            {
                var tab = new GameObject(name, typeof(RectTransform), typeof(Button));
                tab.transform.SetParent(tabs.transform, false);
                var label = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
                label.transform.SetParent(tab.transform, false);
                label.GetComponent<TextMeshProUGUI>().text = name;
                ui.m_tabHandler.m_tabs.Add(new TabHandler.Tab { m_button = tab.GetComponent<Button>() });
            }
            root.SetActive(true);
            return ui;
        }

        /// A text box in the build menu's window, with a placeholder that says what it is for.
        public static GameObject SearchBox(string placeholder, bool textMeshPro)
        {
            var go = new GameObject("Box " + placeholder, typeof(RectTransform));
            go.transform.SetParent(Hud.instance.m_pieceSelectionWindow.transform, false);
            ((RectTransform)go.transform).sizeDelta = new Vector2(200, 30);
            var hint = new GameObject("Placeholder", typeof(RectTransform), textMeshPro ? typeof(TextMeshProUGUI) : typeof(Text));
            hint.transform.SetParent(go.transform, false);
            if (textMeshPro)
            {
                hint.GetComponent<TextMeshProUGUI>().text = placeholder;
                var field = go.AddComponent<TMP_InputField>();
                field.placeholder = hint.GetComponent<TextMeshProUGUI>();
                field.textComponent = hint.GetComponent<TextMeshProUGUI>();
            }
            else
            {
                hint.GetComponent<Text>().text = placeholder;
                go.AddComponent<InputField>().placeholder = hint.GetComponent<Text>();
            }
            return go;
        }

        /// Takes away all that the last run added to the scene, and what the host held.
        public static void Clear()
        {
            foreach (GameObject go in GameObject.All.Where(g => g.transform.parent == null && !Scene.Contains(g)).ToList())
                UnityEngine.Object.Destroy(go);
            Player.m_localPlayer = null;
            MessageHud.m_shown.Clear();
            Game.instance.m_dropConversions.Clear();
            Hud.instance.m_pieceSelectionWindow.SetActive(false);
            Host.ReleaseAll();
        }

        private static void BuildHud()
        {
            var go = Root("Hud");
            go.SetActive(false);
            var hud = go.AddComponent<Hud>();
            hud.m_buildSelection = Child(go, "BuildSelection", Vector3.zero).AddComponent<TextMeshProUGUI>();
            hud.m_pieceSelectionWindow = Child(go, "PieceSelection", Vector3.zero);
            hud.m_pieceSelectionWindow.SetActive(false);
            go.SetActive(true);
            SearchBox("Search...", true);
        }

        private static GameObject Root(string name) => new GameObject(name);

        private static GameObject Child(GameObject parent, string name, Vector3 local)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = local;
            return go;
        }

        private static BoxCollider Box(GameObject go, Vector3 center, Vector3 size)
        {
            var box = go.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
            return box;
        }

        private static GameObject Item(string name, string token, ItemDrop.ItemData.ItemType type, int stack)
        {
            var go = Child(_prefabs.gameObject, name, Vector3.zero);
            go.layer = LayerMask.NameToLayer("item");
            go.AddComponent<ZNetView>();
            var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = token;
            shared.m_itemType = type;
            shared.m_maxStackSize = stack;
            Box(go, Vector3.zero, Vector3.one * 0.3f);
            return go;
        }

        private static GameObject NewPiece(string name, string shown, global::Piece.PieceCategory category, params (string item, int amount)[] cost)
        {
            var go = Child(_prefabs.gameObject, name, Vector3.zero);
            go.layer = LayerMask.NameToLayer("piece");
            go.AddComponent<ZNetView>();
            var piece = go.AddComponent<global::Piece>();
            piece.m_name = "$piece_" + name;
            Localization.instance.AddWord("piece_" + name, shown);
            piece.m_category = category;
            piece.m_resources = cost.Select(c => new global::Piece.Requirement
                { m_resItem = ObjectDB.instance.GetItemPrefab(c.item).GetComponent<ItemDrop>(), m_amount = c.amount }).ToArray();
            go.AddComponent<WearNTear>();
            return go;
        }

        /// A fire with the object that shows while it burns.
        private static GameObject Fire(GameObject piece, float maxFuel, bool canTurnOff)
        {
            var fire = piece.AddComponent<Fireplace>();
            fire.m_maxFuel = maxFuel;
            fire.m_canTurnOff = canTurnOff;
            fire.m_enabledObject = Child(piece, "_enabled", Vector3.zero);
            return fire.m_enabledObject;
        }
    }
}
