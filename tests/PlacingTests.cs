/*
 * Tests for building placement: extra snap points added to pieces, the snap-reach setting, wheel
 * rotation in finer steps with an angle label, copying a piece's angle, and nudging the ghost with
 * the arrow keys. Points lists the snap points a prefab carries after setup. Turn gives a builder
 * holding a workbench ghost, which has no snap points, so snapping cannot change the angles read.
 * Ghost and Angle read the ghost's world transform, and Host.Labels holds the text drawn on
 * screen.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

public class PlacingTests : GameTest
{
    /// <summary>
    /// Only direct children tagged "snappoint" count. Their local positions are returned in child
    /// order.
    /// </summary>
    private static List<Vector3> Points(string prefab) => Enumerable.Range(0, World.Prefab(prefab).transform.childCount)
        .Select(World.Prefab(prefab).transform.GetChild).Where(c => c.CompareTag("snappoint")).Select(c => c.localPosition).ToList();

    private static float Angle(Player p) => p.GetPlacementGhost().transform.rotation.eulerAngles.y;

    private static Vector3 Ghost(Player p) => p.GetPlacementGhost().transform.position;

    // A builder of workbenches (no snap points), the hammer out for a frame, then the wheel steps.
    private static Player Turn(params int[] steps)
    {
        Player p = Builder(wood: 10, piece: "piece_workbench");
        Host.Frame();
        // Each wheel value is held for exactly one frame, so each entry is one step.
        foreach (int s in steps) { p.m_inputWheel = s; Host.Frame(); }
        return p;
    }

    /// <summary>
    /// The tolerance is 1 mm, and a failure message shows the actual position to 3 decimals.
    /// </summary>
    private static void Near(Vector3 want, Vector3 got) => Assert.True(Vector3.Distance(want, got) < 0.001f, got.ToString("0.000"));

    [Fact]
    public void PiecesWithoutPointsGetTenAndOthersKeepTheirs()
    {
        var chest = Points("piece_chest_wood");
        // The 10 points are the 8 corners of a box at x ±0.6, y 0 or 0.8 and z ±0.3, plus the
        // bottom centre and the top centre.
        Assert.Equal(10, chest.Count);
        foreach (float x in new[] { -0.6f, 0.6f }) foreach (float y in new[] { 0f, 0.8f }) foreach (float z in new[] { -0.3f, 0.3f })
            Assert.Contains(chest, v => Vector3.Distance(v, new Vector3(x, y, z)) < 0.001f);
        Assert.Contains(chest, v => Vector3.Distance(v, Vector3.zero) < 0.001f);
        Assert.Contains(chest, v => Vector3.Distance(v, new Vector3(0, 0.8f, 0)) < 0.001f);
        Assert.Equal(4, Points("wood_wall").Count);
    }

    [Fact]
    public void ListedTinyAndShipPiecesGetNoPoints()
    {
        Assert.Empty(Points("piece_workbench")); // " PIECE_workbench ,, other "
        Assert.Empty(Points("piece_walltorch")); // 0.2 m at most
        Assert.Empty(Points("Raft"));
        // The fire pit is neither listed nor tiny, so it gets the 10 points.
        Assert.Equal(10, Points("fire_pit").Count);
    }

    [Fact]
    public void SnapReachIsTheSettingOrTheGames()
    {
        World.Place("wood_wall", Vector3.zero);
        Player p = Builder();
        // Aimed 0.7 m past the wall's snap point at x 2, the ghost is still pulled onto it, so the
        // configured reach exceeds 0.7 m.
        p.m_aimPoint = new Vector3(2.7f, 0, 0);
        Host.Frame();
        Near(new Vector3(2, 0, 0), Ghost(p));
        // A reach of 0 leaves the aim unsnapped at 0.7 m, yet at 0.43 m it still snaps. So zero
        // falls back to the game's own 0.5 m.
        Set("2 - Snapping", "SnapDistance", 0f);
        Host.Frame();
        Near(p.m_aimPoint, Ghost(p));
        p.m_aimPoint = new Vector3(2.43f, 0, 0);  // within the game's own 0.5 m
        Host.Frame();
        Near(new Vector3(2, 0, 0), Ghost(p));
    }

    [Fact]
    public void EachWheelStepTurnsByTheStep()
    {
        Player p = Turn(1);
        // One step is 11.25°, which is 32 steps to a full turn; two steps give 22.5°.
        Assert.Equal(11.25f, Angle(p), 3);
        p.m_inputWheel = 1;
        Host.Frame();
        Assert.Equal(22.5f, Angle(p), 3);
    }

    [Fact]
    public void StepsWrapAroundAndFollowTheKeyAndSetting()
    {
        // One step back from 0 wraps to 360 − 11.25 = 348.75°.
        Assert.Equal(348.75f, Angle(Turn(-1)), 3);
        Assert.Contains("348.75°", Host.Labels);
        // Holding Left Alt turns 1° a step.
        Host.Hold(KeyCode.LeftAlt);
        Assert.Equal(1f, Angle(Turn(1)), 3);
        Host.ReleaseAll();
        // With MoreAngles off, a step is 22.5°, which is 16 to a turn.
        Set("3 - Rotation", "MoreAngles", false);
        Assert.Equal(22.5f, Angle(Turn(1)), 3);
    }

    [Fact]
    public void AngleIsShownAfterATurn()
    {
        Turn(1);
        Assert.Contains("11.25°", Host.Labels);
        // Turn starts a fresh builder each time, so four steps give 4 × 11.25 = 45°, shown without
        // decimals.
        Turn(1, 1, 1, 1);
        Assert.Contains("45°", Host.Labels);
    }

    [Fact]
    public void AngleShowsForOneAndAHalfSeconds()
    {
        Turn(1);
        // The label is still shown after 1.4 s and gone after 1.55 s.
        Host.Run(1.4f);
        Assert.Contains("11.25°", Host.Labels);
        Host.Run(0.15f);
        Assert.Empty(Host.Labels);
    }

    [Fact]
    public void CopyingAPieceTakesItsAngle()
    {
        Player p = Builder(piece: "piece_chest_wood");
        // The hovered wall stands at 45°, and the copy input gives the ghost that angle.
        p.m_hoveringPiece = World.Place("wood_wall", new Vector3(0, 0, 5), 45f).GetComponent<Piece>();
        Host.Frame();
        p.m_inputCopy = true;
        Host.Frame();
        Assert.Equal(45f, Angle(p), 3);
    }

    [Fact]
    public void ArrowsNudgeTheGhostAlongItsOwnAxisUntilPlaced()
    {
        Player p = Turn(1);
        Host.Hold(KeyCode.UpArrow);
        Host.Frame();
        // The nudge follows the ghost's own forward, turned 11.25° by Turn(1), and moves it 5 cm.
        Vector3 moved = Quaternion.Euler(0, 11.25f, 0) * Vector3.forward * 0.05f;
        Near(moved, Ghost(p));
        Assert.Contains("moved 5 cm", Host.Labels);
        Host.Hold(KeyCode.PageUp);
        Host.Frame();
        // Adding PageUp moves the ghost 5 cm up as well. The label's total is √(5² + 5²) ≈ 7.07,
        // shown as 7 cm.
        Assert.Contains("moved 7 cm (+5 up)", Host.Labels);
        Host.ReleaseAll();
        p.m_inputPlace = true;
        Host.Frame();
        var built = new List<Piece>();
        // The built piece stands at the nudged spot, including the 5 cm lift. Afterwards the
        // offset is back to zero and the label is gone.
        Piece.GetAllPiecesInRadius(moved + Vector3.up * 0.05f, 0.001f, built);
        Assert.Single(built);
        Near(Vector3.zero, Ghost(p));
        Assert.DoesNotContain(Host.Labels, l => l.StartsWith("moved"));
    }

    [Fact]
    public void NudgeIgnoresCtrlRepeatsWhenHeldStopsAt3mAndResetsForAnotherPiece()
    {
        Set("7 - Nudge", "NudgeStep", 5f);            // kept at the setting's most, 0.5
        Player p = Turn();
        // With Ctrl held, the arrow does not move the ghost.
        Host.Hold(KeyCode.LeftControl, KeyCode.UpArrow);
        Host.Frame();
        Near(Vector3.zero, Ghost(p));
        Host.ReleaseAll();
        Host.Frame();
        Host.Hold(KeyCode.UpArrow);
        // Held for 0.3 s, the arrow moves one 50 cm step. Two seconds more would go further, but
        // the offset stops at 300 cm.
        Host.Run(0.3f);
        Assert.Contains("moved 50 cm", Host.Labels);
        Host.Run(2f);
        Assert.Contains("moved 300 cm", Host.Labels);
        Host.ReleaseAll();
        // Choosing another piece resets the offset.
        p.SetSelectedPiece(World.PieceOf("piece_chest_wood"));
        Host.Frame();
        Near(Vector3.zero, Ghost(p));
    }
}
