/*
 * Tests for undo: each press of the undo key reverses the latest recorded placement or removal,
 * newest first. A removed piece is put back at its position and angle for its materials, and a
 * placed one is taken down and its materials returned. PlaceAt and RemoveWith drive the builder's
 * inputs a frame at a time. Press holds keys for one frame and releases them for the next, and
 * Shown is the last HUD message. The history is capped by "UndoHistory", skips pieces already
 * gone, waits when materials are missing and starts empty for another character.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

public class UndoTests : GameTest
{
    private static readonly Vector3 SpotA = new Vector3(0, 0, 5), SpotB = new Vector3(30, 0, 0);

    /// <summary>
    /// The release frame lets the next Press register as a new key-down.
    /// </summary>
    private static void Press(params KeyCode[] keys)
    {
        Host.Hold(keys);
        Host.Frame();
        Host.Release(keys);
        Host.Frame();
    }

    /// The ghost stands at the point aimed at; the next frame builds it there.
    private static void PlaceAt(Player p, Vector3 at)
    {
        p.m_aimPoint = at;
        Host.Frame();
        p.m_inputPlace = true;
        Host.Frame();
    }

    private static void RemoveWith(Player p, GameObject piece)
    {
        p.m_hoveringPiece = piece.GetComponent<Piece>();
        p.m_inputRemove = true;
        Host.Frame();
    }

    /// The walls standing in the world (the ghost is not saved, so it is left out).
    private static Piece[] Walls() => Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
        .Where(w => w.GetComponent<ZNetView>().IsValid() && w.m_name == "$piece_wood_wall").ToArray();

    private static string Shown => MessageHud.m_shown.Last();

    [Fact]
    public void UndoPutsBackTheRemovalThenTakesDownThePlacement()
    {
        Player p = Builder(wood: 10);
        GameObject b = World.Place("wood_wall", SpotB, 45f);
        PlaceAt(p, SpotA);
        RemoveWith(p, b);
        // Placing at A cost 2 wood and removing B returned 2, so the count is back to 10.
        Assert.Equal(10, Count(p, "$item_wood"));

        Press(KeyCode.Backspace);
        Assert.Equal("Put back: Wood wall", Shown);
        Piece back = Assert.Single(Walls(), w => w.transform.position == SpotB);
        Assert.Equal(45f, back.transform.rotation.eulerAngles.y, 3);
        // Putting B back cost 2 wood, and it kept its 45° angle.
        Assert.Equal(8, Count(p, "$item_wood"));

        Press(KeyCode.Backspace);
        Assert.Equal("Taken down: Wood wall", Shown);
        Assert.DoesNotContain(Walls(), w => w.transform.position == SpotA);
        // Taking A down returned its 2 wood.
        Assert.Equal(10, Count(p, "$item_wood"));

        Press(KeyCode.Backspace);
        Assert.Equal("Nothing to undo", Shown);
        Assert.Single(Walls());
    }

    [Fact]
    public void OnlyTheLastUndoHistoryActionsAreKept()
    {
        Set("8 - Undo", "UndoHistory", 2);
        Player p = Builder(wood: 6);
        // Three walls are placed 15 m apart, but the history keeps only the last 2. After two
        // take-downs nothing is left to undo, and the wall at SpotA remains.
        for (int i = 0; i < 3; i++) PlaceAt(p, SpotA + Vector3.right * 15 * i);
        Press(KeyCode.Backspace);
        Press(KeyCode.Backspace);
        Press(KeyCode.Backspace);
        // Pickup messages from returned materials are filtered out.
        Assert.Equal(new[] { "Taken down: Wood wall", "Taken down: Wood wall", "Nothing to undo" },
            MessageHud.m_shown.Where(m => !m.StartsWith("$msg_added")));
        Assert.Equal(SpotA, Assert.Single(Walls()).transform.position);
    }

    [Fact]
    public void APieceGoneMeanwhileIsSkippedAndTheOneBeforeIsUndone()
    {
        Player p = Builder(wood: 4);
        PlaceAt(p, SpotA);
        PlaceAt(p, SpotB);
        // Someone else takes the second wall down.
        Assert.Single(Walls(), w => w.transform.position == SpotB).GetComponent<WearNTear>().Remove();
        Press(KeyCode.Backspace);
        Assert.Equal("Wood wall is already gone, skipped", Shown);
        Press(KeyCode.Backspace);
        Assert.Equal("Taken down: Wood wall", Shown);
        Assert.Empty(Walls());
    }

    [Fact]
    public void WithoutTheMaterialsThePutBackWaitsForTheNextPress()
    {
        Set("1 - Removing", "MaterialsToInventory", false);
        Player p = Builder();
        RemoveWith(p, World.Place("wood_wall", SpotB));
        Press(KeyCode.Backspace);
        // The materials went to the ground, so the put-back is refused with the game's
        // missing-requirement message and the entry stays for the next press.
        Assert.Equal("$msg_missingrequirement", Shown);
        Assert.Empty(Walls());

        p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 2);
        Press(KeyCode.Backspace);
        Assert.Equal("Put back: Wood wall", Shown);
        Assert.Single(Walls());
        // The put-back used the 2 wood just added.
        Assert.Equal(0, Count(p, "$item_wood"));
    }

    [Fact]
    public void APlacementPutBackIsStillFoundByItsNewId()
    {
        Player p = Builder(wood: 2);
        PlaceAt(p, SpotA);
        // Once put back, the wall has a new network id, yet the earlier placement entry still
        // takes it down.
        RemoveWith(p, Walls().Single().gameObject);
        Press(KeyCode.Backspace);
        Assert.Equal("Put back: Wood wall", Shown);
        Press(KeyCode.Backspace);
        Assert.Equal("Taken down: Wood wall", Shown);
        Assert.Empty(Walls());
        Assert.Equal(2, Count(p, "$item_wood"));
    }

    [Fact]
    public void ACtrlKeyUndoesAndSetsTheCrouchBack()
    {
        Set("8 - Undo", "UndoKey", new BepInEx.Configuration.KeyboardShortcut(KeyCode.Z, KeyCode.LeftControl));
        Player p = Builder(wood: 2);
        PlaceAt(p, SpotA);
        Host.Hold(KeyCode.LeftControl);
        Host.Frame();
        // Ctrl also crouches, so the crouch is set when the key is held.
        Assert.True(p.IsCrouching());
        Press(KeyCode.Z);
        Assert.Equal("Taken down: Wood wall", Shown);
        // Undoing with Ctrl+Z sets the crouch back to what it was.
        Assert.False(p.IsCrouching());
    }

    [Fact]
    public void AnotherCharacterStartsWithAnEmptyHistory()
    {
        PlaceAt(Builder(wood: 2), SpotA);
        // The newly spawned character starts with an empty history, so the press finds nothing and
        // the first builder's wall stays.
        World.SpawnPlayer(Vector3.zero, "Other", 200);
        Press(KeyCode.Backspace);
        Assert.Equal("Nothing to undo", Shown);
        Assert.Single(Walls());
    }
}
