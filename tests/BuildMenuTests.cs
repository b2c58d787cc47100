using System.Collections.Generic;
using System.Linq;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// Owned tag, build count, support preview, the New tab and the clear-filter button.
public class BuildMenuTests : GameTest
{
    /// <summary>
    /// X is the name of the clear button's object inside a box. Wine is the tint of a spot too weak
    /// to hold a piece, as Color.ToString prints it, so the comparison is done on text rounded to
    /// three places.
    /// </summary>
    const string X = "BT_ClearFilter", Wine = "RGBA(0.450, 0.000, 0.220, 1.000)";

    // The name under the hotbar after the chest counts (every 2 s) have caught up.
    static string Shown() { Host.Run(2.1f); return Hud.instance.m_buildSelection.text; }

    /// <summary>
    /// Aims the player at a spot and lets 0.3 s pass so the ghost moves there and gets its tint,
    /// then reads the colour MaterialMan holds for the ghost; the test fails if no colour was set.
    /// </summary>
    static Color Tint(Player p, Vector3 aim)
    {
        p.m_aimPoint = aim;
        Host.Run(0.3f);
        Assert.True(MaterialMan.instance.TryGetValue(p.GetPlacementGhost(), ShaderProps._Color, out Color c));
        return c;
    }

    /// <summary>
    /// A chest made with open false is private, so only its creator's count includes it.
    /// </summary>
    static void Chest(Vector3 at, int wood, long creator = 100, bool open = true)
    {
        Container c = World.Place("piece_chest_wood", at, creator: creator).GetComponent<Container>();
        if (!open) c.m_privacy = Container.PrivacySetting.Private;
        c.GetInventory().AddItem(World.Prefab("Wood"), wood);
    }

    static List<string> NewTab(BuildUi ui)
    {
        ui.GetComponent<TabHandler>().SetActiveTab(4);
        return ui.GetShownPieces();
    }

    // The boxes are looked at twice a second; at 30 frames a second that is every 15 or 16 frames.
    static void HalfASecond() => Host.Run(0.5f + 1f / 30f);

    /// <summary>
    /// Counts the clear buttons in a box, so a duplicate added by a later scan would show as 2.
    /// </summary>
    static int Xs(GameObject box) => Enumerable.Range(0, box.transform.childCount).Count(i => box.transform.GetChild(i).name == X);

    [Fact]
    public void OwnedTagMarksAnExtensionTheStationHas()
    {
        World.Place("piece_workbench", new Vector3(0, 0, 3));
        // The extension stands 2 m from the bench and counts as owned; the trailing space in the
        // expected text leaves room for the build count that follows.
        GameObject ext = World.Place("piece_workbench_ext1", new Vector3(2, 0, 3));
        Builder(piece: "piece_workbench_ext1");
        Assert.StartsWith("Chopping block <color=#9BE39B>(owned)</color> ", Shown());
        Set("5 - Build menu", "OwnedTag", false);
        Assert.DoesNotContain("(owned)", Shown());
        Set("5 - Build menu", "OwnedTag", true);
        Object.Destroy(ext);
        Assert.DoesNotContain("(owned)", Shown());
    }

    [Fact]
    public void OwnedTagAsksTheNearestStationOfItsKind()
    {
        World.Place("piece_workbench", new Vector3(0, 0, 20));
        World.Place("piece_workbench_ext1", new Vector3(2, 0, 20));
        // A second bench without an extension stands nearer the origin, and the tag stays off, so
        // only that bench is asked.
        World.Place("piece_workbench", new Vector3(0, 0, -5));
        Builder(piece: "piece_workbench_ext1");
        Assert.DoesNotContain("(owned)", Shown());
    }

    [Fact]
    public void BuildCountShowsHowManyCanBeBuilt()
    {
        Builder(wood: 10);
        // Ten wood at 2 per wall gives x5; adding the chest's 6 makes 16 wood, which shows as 8 in
        // the note.
        Assert.Equal("Wood wall <color=#E8D9A8>x5</color>", Shown());
        Chest(new Vector3(3, 0, 0), 6);
        Assert.Equal("Wood wall <color=#E8D9A8>x5</color> <color=#9A8F7A><size=85%>(8 with chests)</size></color>", Shown());
        Set("5 - Build menu", "BuildCount", false);
        Assert.Equal("Wood wall", Shown());
    }

    [Fact]
    public void ChestsCountWhenOpenOrOwnAndInRange()
    {
        Builder();
        Chest(new Vector3(0, 0, 25), 50);
        Chest(new Vector3(3, 0, 0), 50, creator: 200, open: false);
        // Nothing counts yet: the chest at z 25 is out of the default range, and the one at x 3 is
        // private and was built by player 200, so the count is x0 in red.
        Assert.Equal("Wood wall <color=#E07A6A>x0</color>", Shown());
        Chest(new Vector3(-3, 0, 0), 4, open: false);
        Assert.EndsWith("x0</color> <color=#9A8F7A><size=85%>(2 with chests)</size></color>", Shown());
        Set("5 - Build menu", "BuildCountChestRange", 30f);
        // At range 30 the far chest joins, giving 4 + 50 = 54 wood, or 27 walls; the foreign
        // private chest still stays out, or the count would be 52.
        Assert.Contains("(27 with chests)", Shown());
    }

    [Fact]
    public void SupportPreviewTintsTheGhost()
    {
        Player p = Builder();
        Assert.Equal(new Color(0.6f, 0.8f, 1f), Tint(p, Vector3.zero));
        new GameObject("ruin").AddComponent<Location>().transform.position = new Vector3(0, 0, 50);
        Assert.Equal(new Color(1, 0, 0), Tint(p, new Vector3(0, 0, 50)));
        Set("5 - Build menu", "SupportPreview", false);
        Assert.Equal(new Color(1, 1, 1), Tint(p, Vector3.zero));
    }

    [Fact]
    public void SupportColourFollowsTheNeighboursSupport()
    {
        Player p = Builder();
        World.Place("wood_wall", Vector3.zero);
        for (int x = 0; x <= 8; x += 2) World.Place("wood_wall", new Vector3(x, 2, 0)); // a stack of two, then a beam
        Assert.Equal("RGBA(0.450, 0.900, 0.450, 1.000)", Tint(p, new Vector3(0, 4, 0)).ToString()); // third on the stack
        Color weak = Tint(p, new Vector3(10, 2, 0)); // the beam's end holds 19 of 100
        Assert.True(weak.r > weak.g && weak.b < 0.1f);
        World.Place("wood_wall", new Vector3(10, 2, 0));
        Assert.Equal(Wine, Tint(p, new Vector3(12, 2, 0)).ToString()); // 9.2, under the 10 it needs
    }

    [Fact]
    public void NewTabListsLearnedPiecesNewestFirst()
    {
        BuildUi ui = World.BuildMenu();
        Transform tabs = ui.transform.Find("Tabs");
        Assert.Equal("New", tabs.GetChild(tabs.childCount - 1).GetComponentInChildren<TMP_Text>().text);
        Assert.Empty(NewTab(ui));
        Player p = Builder();
        foreach (string piece in new[] { "wood_wall", "piece_chest_wood", "wood_wall" }) p.AddKnownPiece(World.PieceOf(piece));
        // Learning the wall a second time does not move it to the front, and the list is read
        // without selecting the tab again.
        Assert.Equal(new[] { "piece_chest_wood", "wood_wall" }, ui.GetShownPieces());
        Assert.Equal("piece_chest_wood\nwood_wall", p.m_customData["BuildTweaks_newpieces"]);
    }

    [Fact]
    public void NewTabReadsTheSavedListBackForTheCharacter()
    {
        Player p = Builder();
        p.m_customData["BuildTweaks_newpieces"] = "fire_pit\nwood_wall\npiece_chest_wood";
        Assert.Equal(new[] { "fire_pit", "wood_wall", "piece_chest_wood" }, NewTab(World.BuildMenu()));
        p.AddKnownPiece(World.PieceOf("wood_ladder"));
        // A newly learned piece goes in front of the saved order, and both the saved text and a
        // fresh menu show it.
        Assert.Equal("wood_ladder\nfire_pit\nwood_wall\npiece_chest_wood", p.m_customData["BuildTweaks_newpieces"]);
        Assert.Equal(new[] { "wood_ladder", "fire_pit", "wood_wall", "piece_chest_wood" }, NewTab(World.BuildMenu()));
    }

    [Fact]
    public void ClearButtonEmptiesASearchBox()
    {
        Hud.instance.m_pieceSelectionWindow.SetActive(true);
        GameObject box = World.SearchBox("Filter", false);
        box.GetComponent<InputField>().text = "wall";
        HalfASecond();
        Assert.Equal(1, Xs(box));
        Host.Run(1f);
        // Another second of scans still leaves one button.
        Assert.Equal(1, Xs(box));
        box.transform.Find(X).GetComponent<Button>().onClick.Invoke();
        Assert.Equal("", box.GetComponent<InputField>().text);
    }

    [Fact]
    public void OnlySearchAndFilterBoxesOfAnOpenMenuGetTheButton()
    {
        GameObject early = World.SearchBox("filter pieces", true), name = World.SearchBox("Name", true);
        Host.Run(1f);
        Assert.Equal(0, Xs(early));
        Hud.instance.m_pieceSelectionWindow.SetActive(true);
        GameObject plain = World.SearchBox("Search...", false);
        HalfASecond();
        // Both boxes were made while the window was shut; once it opens, the early filter box and
        // the plain Search box each get a button, but the box named Name gets none.
        Assert.Equal(new[] { 1, 1, 0 }, new[] { early, plain, name }.Select(Xs));
    }
}
