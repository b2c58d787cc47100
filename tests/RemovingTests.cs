/*
 * Tests for removing with the hammer: no stamina cost, materials straight to the inventory, ships,
 * the detailed log, a third back for pieces no player built, drop conversions, and picking up
 * ground drops near a recent removal once there is room. Remove sets the hovered piece and the
 * remove input for one frame. Ground totals the stacks of loose item drops by shared name, and
 * Count totals those in the inventory. The constructor first runs the clock so that no earlier
 * removal is still within the pickup window.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

/// Jobs 2, 3, 4 and 22: removing with the hammer, its materials, ships and the detailed log.
public class RemovingTests : GameTest
{
    // Removals of earlier tests are more than the mod's 3 s window ago.
    public RemovingTests() => Host.Run(3.1f);

    private static readonly Vector3 At = new Vector3(0, 0, 2);

    /// The hammer's remove input with the crosshair on the piece, for one frame.
    private static void Remove(Player p, GameObject piece)
    {
        p.m_hoveringPiece = piece.GetComponent<Piece>();
        p.m_inputRemove = true;
        Host.Frame();
    }

    /// <summary>
    /// A loose drop of this kind belongs to no removal, so it tests that pickup does not take just
    /// anything nearby.
    /// </summary>
    private static GameObject Drop(string item, Vector3 pos) => Object.Instantiate(ObjectDB.instance.GetItemPrefab(item), pos, Quaternion.identity);

    private static int Ground(string name) => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
        .Where(i => i.m_itemData.m_shared.m_name == name).Sum(i => i.m_itemData.m_stack);

    [Fact]
    public void RemovingCostsNoStaminaUnlessTheSettingIsOff()
    {
        Player p = Builder();
        Remove(p, World.Place("wood_wall", At));
        // Stamina stays at 100. With the setting off, a removal costs 10, taking it to 90.
        Assert.Equal(100f, p.GetStamina());
        Set("1 - Removing", "NoStaminaCost", false);
        Remove(p, World.Place("wood_wall", At));
        Assert.Equal(90f, p.GetStamina());
    }

    [Fact]
    public void RemovedWallsWoodGoesStraightToTheInventory()
    {
        Player p = Builder();
        GameObject wall = World.Place("wood_wall", At);
        Remove(p, wall);
        Assert.True(wall == null);
        // A wall gives back 2 wood, all in the inventory and none on the ground.
        Assert.Equal(2, Count(p, "$item_wood"));
        Assert.Equal(0, Ground("$item_wood"));
    }

    [Fact]
    public void ShipsCanBeRemovedUnlessSomebodyIsOnBoard()
    {
        Player p = Builder();
        // The first removal is refused with "$msg_cantremovenow" while the player counts as
        // aboard. Once the player is moved 5 m away, the raft goes and its 20 wood land in the
        // inventory.
        GameObject raft = World.Place("Raft", new Vector3(0, -1, 0));
        Remove(p, raft);
        Assert.True(raft != null);
        Assert.Contains("$msg_cantremovenow", MessageHud.m_shown);
        p.transform.position = new Vector3(0, 0, 5);
        Remove(p, raft);
        Assert.True(raft == null);
        Assert.Equal(20, Count(p, "$item_wood"));
    }

    [Fact]
    public void DetailedLogWritesTheRemovalOnlyWhenOn()
    {
        Player p = Builder();
        Remove(p, World.Place("wood_wall", At));
        Assert.False(Logged("[remove]"));
        Set("9 - Debug", "DetailedLog", true);
        Remove(p, World.Place("wood_wall", At));
        // The detailed log names the removed instance and then the route its materials took,
        // marked "direct".
        Assert.True(Logged("[remove] wood_wall(Clone)"));
        Assert.True(Logged("[remove] to inventory (direct): Wood x2"));
    }

    [Fact]
    public void PieceNotPlacedByAPlayerGivesAThirdAtLeastOne()
    {
        Player p = Builder();
        // With creator 0 the piece counts as placed by no player, so each material gives a third,
        // rounded down but at least 1. The chest's 10 wood gives 3, the pit's 2 wood gives 1 and
        // its 5 stone gives 1, so wood totals 3 + 1 and stone 1.
        Remove(p, World.Place("piece_chest_wood", At, creator: 0));     // wood 10
        Remove(p, World.Place("fire_pit", At, creator: 0));             // stone 5, wood 2
        Assert.Equal(3 + 1, Count(p, "$item_wood"));
        Assert.Equal(1, Count(p, "$item_stone"));
    }

    [Fact]
    public void DropConversionsApplyAndOneThatGivesNothingGivesNothing()
    {
        Player p = Builder();
        // Converting Wood to null makes the pit's 2 wood vanish, while Stone to Wood turns its 5
        // stone into 5 wood.
        Game.instance.m_dropConversions["Wood"] = null;
        Game.instance.m_dropConversions["Stone"] = ObjectDB.instance.GetItemPrefab("Wood");
        Remove(p, World.Place("fire_pit", At));
        Assert.Equal(5, Count(p, "$item_wood"));
        Assert.Equal(0, Count(p, "$item_stone"));
        Assert.Equal(0, Ground("$item_wood") + Ground("$item_stone"));
    }

    [Fact]
    public void AllOrNothingThenTheDropsArePickedUpOnceThereIsRoom()
    {
        Player p = Builder(wood: 1548);                 // room for 2 wood, none for stone
        GameObject pit = World.Place("fire_pit", At);
        // The pit's owner is another peer, so its drops belong to that peer.
        pit.GetComponent<ZNetView>().GetZDO().SetOwner(7); // another peer's: its drops are that peer's
        // Both materials must fit or neither goes in: 2 wood would fit but stone would not, so 5
        // stone and 2 wood land on the ground.
        Remove(p, pit);
        Assert.Equal(1548, Count(p, "$item_wood"));
        Assert.Equal(5, Ground("$item_stone"));
        Assert.Equal(2, Ground("$item_wood"));
        // Freeing 100 wood makes room, and within 0.5 s both drops are picked up: 1548 − 100 + 2 =
        // 1450 wood and 5 stone.
        p.GetInventory().RemoveItem("$item_wood", 100);
        Host.Run(0.5f);
        Assert.Equal(5, Count(p, "$item_stone"));
        Assert.Equal(1450, Count(p, "$item_wood"));
        Assert.Equal(0, Ground("$item_wood") + Ground("$item_stone"));
        p.GetInventory().RemoveItem("$item_stone", 5);
        p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 50); // one free slot: stone or wood, not both
        // The single free slot takes stone or wood but not both, so all 7 go to the ground.
        // Inventory wood stays at 1500, and no pickup message is shown.
        Remove(p, World.Place("fire_pit", At));
        Assert.Equal(1500, Count(p, "$item_wood") + Count(p, "$item_stone"));
        Assert.Equal(7, Ground("$item_wood") + Ground("$item_stone"));
        Assert.DoesNotContain(MessageHud.m_shown, m => m.StartsWith("$msg_added"));
    }

    [Fact]
    public void OnlyDropsWithin4mAnd3sOfTheRemovalArePickedUp()
    {
        // The inventory is full at 1550, so the wall's 2 wood fall to the ground.
        Player p = Builder(wood: 1550);                 // full
        Remove(p, World.Place("wood_wall", At));
        Drop("Wood", At + new Vector3(10, 0, 0));
        Host.Run(2f);
        p.GetInventory().RemoveItem("$item_wood", 50);
        Host.Run(0.5f);
        // About 2.5 s after the removal, freed room takes the wall's 2 wood, 1500 + 2 = 1502. The
        // drop 10 m away is outside the 4 m reach.
        Assert.Equal(1502, Count(p, "$item_wood"));     // the wall's 2, not the far one
        p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 48); // full again
        Remove(p, World.Place("wood_wall", At));
        // This time the window has passed before room frees. The far drop (1), the wall's 2 and
        // the new near drop (1) all stay on the ground.
        Host.Run(3.1f);
        Drop("Wood", At);
        p.GetInventory().RemoveItem("$item_wood", 50);
        Host.Run(0.5f);
        Assert.Equal(1 + 2 + 1, Ground("$item_wood"));
    }

    [Fact]
    public void RpcRemoveCountsOnlyWhenThisPlayerSentIt()
    {
        Player p = Builder();
        // Sent with this client's own UID, the removal counts and its 2 wood come to the
        // inventory. With sender 7 its 2 wood stay on the ground.
        World.Place("wood_wall", At).GetComponent<ZNetView>().HandleRPC(ZNet.GetUID(), "RPC_Remove", false);
        World.Place("wood_wall", At).GetComponent<ZNetView>().HandleRPC(7, "RPC_Remove", false);
        Host.Run(0.5f);
        Assert.Equal(2, Count(p, "$item_wood"));
        Assert.Equal(2, Ground("$item_wood"));
    }

    [Fact]
    public void RemovalsInAFreeBuildWorldAreLeftToTheGame()
    {
        Player p = Builder();
        // With the NoBuildCost global key, the game returns nothing and nothing is added. The key
        // is cleared before the clock runs.
        ZoneSystem.instance.SetGlobalKey("NoBuildCost");
        Remove(p, World.Place("wood_wall", At));
        ZoneSystem.instance.RemoveGlobalKey("NoBuildCost");
        Host.Run(0.5f);
        Assert.Equal(0, Count(p, "$item_wood") + Ground("$item_wood")); // the game gives nothing back
    }

    [Fact]
    public void WithTheSettingOffTheGameDropsTheMaterials()
    {
        Player p = Builder();
        // With the setting off, the game drops the 2 wood on the ground, and they are not picked
        // up even though there is room.
        Set("1 - Removing", "MaterialsToInventory", false);
        Remove(p, World.Place("wood_wall", At));
        Host.Run(0.5f);
        Assert.Equal(0, Count(p, "$item_wood"));
        Assert.Equal(2, Ground("$item_wood"));
    }
}
