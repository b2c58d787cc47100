// Stand-in for the game's screen (global namespace): the HUD with the build selection and the build
// menu's search box, the build menu's tabs and piece lists, messages, ghost colours and the camera.
// Nothing is drawn; each part holds its values for the host to read.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    /// Every message shown to the local player, newest last.
    public static readonly List<string> m_shown = new List<string>();
}

public class MaterialMan
{
    public static MaterialMan instance { get; } = new MaterialMan();
    private readonly Dictionary<(GameObject, int), Color> m_values = new Dictionary<(GameObject, int), Color>();

    /// A shader value for every renderer of the object.
    public void SetValue(GameObject go, int nameID, Color value, bool forceUpdate) => m_values[(go, nameID)] = value;
    public bool TryGetValue(GameObject go, int nameID, out Color value) => m_values.TryGetValue((go, nameID), out value);
}

public static class ShaderProps
{
    public static readonly int _Color = "_Color".GetHashCode();
    public static readonly int _EmissionColor = "_EmissionColor".GetHashCode();
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public TMP_Text m_buildSelection;
    /// The build menu's window; the search box is in it.
    public GameObject m_pieceSelectionWindow;
    private float m_staminaBarFlashTime;

    private void Awake() => instance = this;

    private void Update()
    {
        if (Player.m_localPlayer != null) UpdateBuild(Player.m_localPlayer, false);
    }

    /// The selected piece's name at the bottom of the screen while placing.
    private void UpdateBuild(Player player, bool forceUpdateAllBuildStatuses)
    {
        Piece piece = player.InPlaceMode() ? player.GetSelectedPiece() : null;
        m_buildSelection.text = piece != null ? Localization.instance.Localize(piece.m_name) : "";
    }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionWindow.activeSelf;
    public void StaminaBarEmptyFlash() => m_staminaBarFlashTime = Time.time;
}

public interface IPieceList
{
    List<string> GetPieceNames();
}

/// The pieces of one category, by prefab name.
public class CategoryPieceList : IPieceList
{
    private readonly Piece.PieceCategory m_category;
    public CategoryPieceList(Piece.PieceCategory category) { m_category = category; }

    public List<string> GetPieceNames() => ZNetScene.instance.m_prefabs
        .Where(p => p.GetComponent<Piece>()?.m_category == m_category).Select(p => p.name).ToList();
}

/// Up to its maximum of names, the newest first, each once.
public class RecentPieceList : IPieceList
{
    private readonly string m_name;
    private readonly int m_max;
    private readonly List<string> m_recentBuildPieces = new List<string>();

    public RecentPieceList(string name, int max) { m_name = name; m_max = max; }

    public void AddPiece(string name)
    {
        m_recentBuildPieces.Remove(name);
        m_recentBuildPieces.Insert(0, name);
        if (m_recentBuildPieces.Count > m_max) m_recentBuildPieces.RemoveRange(m_max, m_recentBuildPieces.Count - m_max);
    }

    public void Reset() => m_recentBuildPieces.Clear();
    public List<string> GetPieceNames() => new List<string>(m_recentBuildPieces);
}

public class TabHandler : MonoBehaviour
{
    public List<Tab> m_tabs = new List<Tab>();

    /// What a click on a tab does.
    public void SetActiveTab(int index) => m_tabs[index].m_onClick.Invoke();

    [Serializable]
    public class Tab
    {
        public Button m_button;
        public UnityEvent m_onClick = new UnityEvent();
    }
}

/// The build menu: a tab button in m_tabContainer, a tab in m_tabHandler and a piece list for each
/// category, and the Recent tab last.
public class BuildUi : MonoBehaviour
{
    [SerializeField] internal RectTransform m_tabContainer;
    [SerializeField] internal TabHandler m_tabHandler;
    private List<IPieceList> m_pieceLists;
    private int m_currentPieceList;
    private List<string> m_shownPieces = new List<string>();

    private void Awake()
    {
        m_pieceLists = Enum.GetValues(typeof(Piece.PieceCategory)).Cast<Piece.PieceCategory>()
            .Select(c => (IPieceList)new CategoryPieceList(c)).ToList();
        m_pieceLists.Add(new RecentPieceList("$hud_recent", 20));
        for (int i = 0; i < m_tabHandler.m_tabs.Count; i++)
        {
            int tab = i;
            m_tabHandler.m_tabs[i].m_onClick.AddListener(() => SelectPieceList(tab, false));
        }
    }

    private void SelectPieceList(int tabIndex, bool force)
    {
        m_currentPieceList = tabIndex;
        m_shownPieces = m_pieceLists[tabIndex].GetPieceNames();
    }

    /// The pieces the menu shows now.
    public List<string> GetShownPieces() => m_shownPieces;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() => instance = this;
}

// Windows that the stand-in never opens.
public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool HasFocus() => false;
}
public static class Console { public static bool IsVisible() => false; }
public static class TextInput { public static bool IsVisible() => false; }
public static class Menu { public static bool IsVisible() => false; }
public static class InventoryGui { public static bool IsVisible() => false; }
public static class StoreGui { public static bool IsVisible() => false; }
public static class Minimap { public static bool IsOpen() => false; }
