/*
 * Tests for area repair and smooth ladders. Repair selects the hammer's repair tool, aims at a
 * damaged piece and places once, holding or releasing Left Shift as the area key. Damaged places a
 * piece and takes 50 off its health. The ladder tests spawn a player, wait for the periodic ladder
 * search, and walk forward a frame at a time. They check whether the body's capsule ignores every
 * solid ladder collider, which is what carries it smoothly up the steps. Fastest turns each
 * frame's z step into a speed by multiplying by 30.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

/// Jobs 17 (area repair) and 20 (smooth ladders).
public class RepairLadderTests : GameTest
{
    private static WearNTear Damaged(string prefab, float x, float z)
    {
        WearNTear w = World.Place(prefab, new Vector3(x, 0, z)).GetComponent<WearNTear>();
        w.ApplyDamage(50);
        return w;
    }

    /// The hammer's repair tool used on the piece, with or without the area key held.
    private static void Repair(Player p, WearNTear piece, bool key)
    {
        if (key) Host.Hold(KeyCode.LeftShift); else Host.Release(KeyCode.LeftShift);
        p.SetSelectedPiece(World.RepairTool);
        p.m_hoveringPiece = piece.GetComponent<Piece>();
        p.m_inputPlace = true;
        Host.Frame();
    }

    /// <summary>
    /// A piece counts as whole only at full health.
    /// </summary>
    private static bool Whole(WearNTear w) => w.GetHealthPercentage() >= 1f;

    [Fact]
    public void RepairingWithTheKeyRepairsDamagedPiecesAround()
    {
        Player p = Builder(piece: null);
        WearNTear main = Damaged("wood_wall", 0, 3);
        // The near walls stand 3, 3 and 6 m from the main one and the far wall 9 m away, so the
        // default radius lies between 6 and 9 m.
        WearNTear[] near = { Damaged("wood_wall", 3, 3), Damaged("wood_wall", -3, 3), Damaged("wood_wall", 0, 9) };
        WearNTear far = Damaged("wood_wall", 9, 3);
        Repair(p, main, true);
        Assert.True(Whole(main) && near.All(Whole));
        Assert.False(Whole(far));
        // Four repairs at 10 stamina each take 100 down to 60. Each costs 1 durability, taking 100
        // down to 96. The message counts only the 3 pieces around, not the main one.
        Assert.Equal(60f, p.GetStamina());
        Assert.Equal(96f, p.GetRightItem().m_durability);
        Assert.Contains("Repaired 3 more pieces around it", MessageHud.m_shown);
    }

    [Fact]
    public void AreaRepairNeedsTheKeyAndKeepsToTheRadius()
    {
        Player p = Builder(piece: null);
        WearNTear main = Damaged("wood_wall", 0, 3), at3 = Damaged("wood_wall", 3, 3), at6 = Damaged("wood_wall", 0, 9);
        // Without the key only the main wall is repaired, for a single cost of 10 stamina.
        Repair(p, main, false);
        Assert.True(Whole(main));
        Assert.False(Whole(at3) || Whole(at6));
        Assert.Equal(90f, p.GetStamina());

        main.ApplyDamage(50);
        // A 4 m radius reaches the wall at 3 m but not the one at 6 m, and the message uses the
        // singular "piece".
        Set("6 - Repair", "AreaRepairRadius", 4f);
        Repair(p, main, true);
        Assert.True(Whole(at3));
        Assert.False(Whole(at6));
        Assert.Contains("Repaired 1 more piece around it", MessageHud.m_shown);
    }

    [Fact]
    public void AreaRepairStopsWhenStaminaRunsShort()
    {
        Player p = Builder(piece: null);
        // This leaves 25 stamina. The main repair takes it to 15 and one neighbour to 5, too
        // little for another 10, so the rest stay damaged.
        p.UseStamina(75f);
        WearNTear main = Damaged("wood_wall", 0, 3);
        WearNTear[] near = { Damaged("wood_wall", 3, 3), Damaged("wood_wall", -3, 3), Damaged("wood_wall", 0, 6) };
        Repair(p, main, true);
        Assert.Equal(1, near.Count(Whole));
        Assert.Equal(5f, p.GetStamina());
        Assert.Contains("Repaired 1 more piece around it", MessageHud.m_shown);
    }

    [Fact]
    public void UndamagedAndRefusedPiecesCostNothingAndSayNothing()
    {
        Player p = Builder(piece: null);
        WearNTear main = Damaged("wood_wall", 0, 3);
        // This wall is placed undamaged, so it needs no repair.
        World.Place("wood_wall", new Vector3(3, 0, 3));
        // Built at a workbench, and none stands near: the game refuses to repair it.
        WearNTear block = Damaged("piece_workbench_ext1", -2, 3);
        Repair(p, main, true);
        Assert.False(Whole(block));
        // Stamina 90 and durability 99 show that only the main wall was paid for. The undamaged
        // wall and the refused piece cost nothing and bring no message.
        Assert.Equal(90f, p.GetStamina());
        Assert.Equal(99f, p.GetRightItem().m_durability);
        Assert.DoesNotContain(MessageHud.m_shown, m => m.Contains("$msg_missingstation") || m.Contains("more piece"));

        // Repaired by hand, the same piece is refused out loud.
        Repair(p, block, false);
        Assert.Contains("$msg_missingstation", MessageHud.m_shown);
    }

    private static GameObject Ladder() => World.Place("wood_ladder", Vector3.zero);

    /// Whether the player's body passes through every solid box of the ladder.
    private static bool Ignored(Player p, GameObject ladder) => ladder.GetComponentsInChildren<Collider>(false).Where(c => !c.isTrigger)
        .All(c => Physics.GetIgnoreCollision(p.GetComponent<CapsuleCollider>(), c));

    /// The body's positions, one per frame, while the player walks or runs forward.
    private static List<Vector3> Walk(Player p, bool run, int frames)
    {
        // The same direction and run flag stay in force for every frame, and the position is
        // recorded after each frame.
        p.SetControls(Vector3.forward, run);
        var path = new List<Vector3>();
        for (int i = 0; i < frames; i++) { Host.Frame(); path.Add(p.transform.position); }
        return path;
    }

    /// Fastest speed along z, in m/s, between frames both inside z range.
    private static float Fastest(List<Vector3> path, float from, float to) => Enumerable.Range(1, path.Count - 1)
        .Where(i => path[i - 1].z > from && path[i].z < to).Max(i => (path[i].z - path[i - 1].z) * 30f);

    [Fact]
    public void WalkingIntoALadderClimbsItSmoothly()
    {
        GameObject ladder = Ladder();
        Player p = World.SpawnPlayer(new Vector3(0, 0, -2));
        // By this point the search has run at least once.
        Host.Run(0.3f); // ladders nearby are looked for five times a second
        List<Vector3> path = Walk(p, false, 25);
        // After 25 frames the body is on the ramp with collisions off, and 15 frames later it is
        // past the ladder and they are back.
        Assert.True(Ignored(p, ladder));
        path.AddRange(Walk(p, false, 15));
        Assert.False(Ignored(p, ladder));
        // No jump at the ledge, then up the steps at 2 m/s along the ramp's line.
        Assert.All(path.Where(v => v.z < -0.15f), v => Assert.Equal(0f, v.y));
        // Because Fastest multiplies each frame's step by 30, this reads 2 m/s only at 30 frames a
        // second.
        Assert.InRange(Fastest(path, -0.6f, 1f), 1.99f, 2.001f);
        // The last position before z 1.05 is 1.75 to 1.95 m high.
        Assert.InRange(path.Last(v => v.z < 1.05f).y, 1.75f, 1.95f);
    }

    [Fact]
    public void RunningClimbsFasterAndStandingStillHolds()
    {
        Ladder();
        Player p = World.SpawnPlayer(new Vector3(0, 0, -1));
        // Ladders nearby are looked for five times a second.
        Host.Run(0.3f);
        List<Vector3> path = Walk(p, true, 10);
        // Running climbs at 2.8 m/s, 1.4 times the walking speed.
        Assert.InRange(Fastest(path, -0.6f, 1f), 2.79f, 2.801f);
        Vector3 at = p.transform.position;
        Assert.True(at.y > 0.3f);
        // With the controls released, z must hold to 3 decimals, while height may rise by up to
        // 0.1 m.
        p.SetControls(Vector3.zero, false);
        Host.Run(1f);
        // It keeps its place on the steps, only settling onto the ramp's line.
        Assert.Equal(at.z, p.transform.position.z, 3);
        Assert.InRange(p.transform.position.y, at.y, at.y + 0.1f);
    }

    [Fact]
    public void RampReachesFromTheLeadToTheTopFaceWithinItsWidth()
    {
        GameObject ladder = Ladder();
        Player p = World.SpawnPlayer(new Vector3(0, 0, -1));
        Host.Run(0.3f);
        // The lead begins between z −0.7 and −0.6, the ramp's half-width lies between 0.75 and
        // 0.85 m, and it ends before z 1.1. Height 1 is on the ramp while 1.5 is not.
        var cases = new (float x, float y, float z, bool on)[]
        {
            (0, 0, -0.7f, false), (0.85f, 0, 0.3f, false), (0, 0, 1.1f, false), (0, 1.5f, 0, false),
            (0, 0, -0.6f, true), (0, 0, 1.1f, false), (0.75f, 0, 0.3f, true), (0, 1f, 0, true), (0, 0, 5, false),
        };
        foreach (var c in cases)
        {
            p.transform.position = new Vector3(c.x, c.y, c.z);
            // Velocity is cleared so the body stays where it was put for the checked frame.
            p.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
            Host.Frame();
            Assert.True(Ignored(p, ladder) == c.on, c.ToString());
        }
    }

    [Fact]
    public void TurnedOffTheGameAutoJumpsAndCollisionsComeBack()
    {
        GameObject ladder = Ladder();
        Player p = World.SpawnPlayer(new Vector3(0, 0, -1));
        Host.Run(0.3f);
        Walk(p, false, 6);
        Assert.True(Ignored(p, ladder));
        // With the setting off, collisions return on the next frame and the game's own auto-jump
        // lifts the body at over 3 m/s.
        Set("10 - Ladders", "SmoothLadders", false);
        p.transform.position = new Vector3(0, 0, -0.4f);
        Host.Frame();
        Assert.False(Ignored(p, ladder));
        Assert.True(p.GetComponent<Rigidbody>().linearVelocity.y > 3f);
    }
}
