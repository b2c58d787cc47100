/*
 * Tests for fires: a periodic scan refills burnt-out fires near the player to their maximum fuel,
 * built fires and hand-held torches get a player-only heat area as wide as the campfire's own, and
 * settings in "4 - Fires" switch each part off. Fire sets a fire's fuel through the same RPC a
 * refuel uses, and Fuel reads the value back from the networked object's data. Scan advances the
 * host clock far enough that a scan must have run. Warm asks whether any heat area holds a point.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

public class FiresTests : GameTest
{
    private const EffectArea.Type Heat = EffectArea.Type.Heat;

    /// The radius of the campfire prefab's own heat area, in world size.
    private static float CampfireRadius =>
        World.Prefab("fire_pit").GetComponentsInChildren<EffectArea>(true)[0].GetComponent<SphereCollider>().bounds.extents.x;

    private static ZDO Zdo(GameObject fire) => fire.GetComponent<ZNetView>().GetZDO();
    private static float Fuel(GameObject fire) => Zdo(fire).GetFloat(ZDOVars.s_fuel);

    /// <summary>
    /// The fuel goes through "RPC_SetFuelAmount" on the ZNetView, so it lands in the fire's stored
    /// data the way a real refuel would. Fuel then reads it back from s_fuel.
    /// </summary>
    private static GameObject Fire(Vector3 pos, float fuel, string prefab = "piece_walltorch")
    {
        GameObject go = World.Place(prefab, pos);
        go.GetComponent<ZNetView>().InvokeRPC("RPC_SetFuelAmount", fuel);
        return go;
    }

    // A scan may be due up to 7 s from now; one more frame for the float sum of the frame times.
    private static void Scan() { Host.Run(7f); Host.Frame(); }

    /// <summary>
    /// A null result means no heat area of any fire or torch contains the point.
    /// </summary>
    private static bool Warm(Vector3 p) => EffectArea.IsPointInsideArea(p, Heat) != null;

    [Fact]
    public void BurntOutWallTorchInRangeIsFilledToItsMaximum()
    {
        Builder();
        // 40 m out is still inside the scan's reach, while the torch at 60 m in the next test
        // stays empty, so the reach lies between the two.
        GameObject torch = Fire(new Vector3(40, 0, 0), 0f);
        Scan();
        Assert.InRange(Fuel(torch), 4f - 0.2f, 4f); // maximum 4, minus what it burnt since
        Assert.True(torch.GetComponent<Fireplace>().IsBurning());
    }

    [Fact]
    public void TurnedOffOutOfRangeAndFuelledFiresAreLeftAndAutoLightOffFillsNone()
    {
        Builder();
        GameObject off = Fire(new Vector3(5, 0, 0), 0f);
        // A state of 0 marks the torch as switched off, and the scan leaves switched-off fires
        // empty.
        Zdo(off).Set(ZDOVars.s_state, 0);
        GameObject pit = Fire(new Vector3(-5, 0, 0), 0f, "fire_pit"); // can't be turned off: state ignored
        Zdo(pit).Set(ZDOVars.s_state, 0);
        GameObject far = Fire(new Vector3(60, 0, 0), 0f);
        // Only fires at zero fuel are refilled: this one keeps its 2, less what it burns.
        GameObject fuelled = Fire(new Vector3(0, 0, 5), 2f);
        Scan();
        Assert.Equal(0f, Fuel(off));
        // The fire pit's maximum is 10. It is filled even though its state was set to 0.
        Assert.InRange(Fuel(pit), 10f - 0.2f, 10f);
        Assert.Equal(0f, Fuel(far));
        Assert.InRange(Fuel(fuelled), 2f - 0.2f, 2f);

        // With AutoLight off, even an empty torch 3 m away stays at 0 through a full scan.
        Set("4 - Fires", "AutoLight", false);
        GameObject near = Fire(new Vector3(3, 0, 0), 0f);
        Scan();
        Assert.Equal(0f, Fuel(near));
    }

    [Fact]
    public void BuiltFireGetsAPlayerOnlyHeatAreaOfTheCampfiresRadius()
    {
        GameObject torch = World.Place("piece_walltorch", new Vector3(10, 0, 0));
        EffectArea area = Assert.Single(torch.GetComponentsInChildren<EffectArea>(true));
        Assert.Equal(Heat, area.m_type);
        Assert.True(area.m_playerOnly);
        // The area is a child of the enabled object, so the heat turns on and off with the flame;
        // the end of this test relies on that.
        Assert.Same(torch.GetComponent<Fireplace>().m_enabledObject.transform, area.transform.parent);
        Assert.True(area.GetComponent<SphereCollider>().isTrigger);
        Vector3 c = area.transform.position;
        float r = CampfireRadius;
        // Points 0.1 m inside and outside CampfireRadius from the area's centre show that the
        // sphere's edge matches the campfire's radius.
        Assert.True(Warm(c + Vector3.right * (r - 0.1f)));
        Assert.False(Warm(c + Vector3.right * (r + 0.1f)));

        // Burnt out, its enabled object goes out and the heat with it.
        torch.GetComponent<ZNetView>().InvokeRPC("RPC_SetFuelAmount", 0f);
        // One frame is enough for the burnt-out torch to switch its enabled object off.
        Host.Frame();
        Assert.False(Warm(c));
    }

    [Fact]
    public void HeatRadiusIsLearnedFromTheCampfireAndKeptWhateverTheFiresScale()
    {
        // The stand-in's campfire is not 3 m, so the learned radius is told apart from the fallback.
        Assert.NotEqual(3f, CampfireRadius, 2);
        var big = new GameObject("Scaled");
        // The parent doubles everything, and the torch keeps its local transform under it. The
        // world extent matches the campfire's radius to 3 decimals only if the sphere's local
        // radius allows for that scale.
        big.transform.localScale = Vector3.one * 2f;
        GameObject torch = Object.Instantiate(World.Prefab("piece_walltorch"), big.transform, false);
        SphereCollider sphere = torch.GetComponentsInChildren<EffectArea>(true)[0].GetComponent<SphereCollider>();
        Assert.Equal(CampfireRadius, sphere.bounds.extents.x, 3);
    }

    [Fact]
    public void FireWithAHeatAreaGetsNoSecondAndWarmthOffAddsNone()
    {
        GameObject pit = World.Place("fire_pit", new Vector3(10, 0, 0));
        // The pit already carries its own heat area, and exactly one is found, so none was added.
        Assert.Single(pit.GetComponentsInChildren<EffectArea>(true));

        Set("4 - Fires", "LightsWarmYou", false);
        GameObject torch = World.Place("piece_walltorch", new Vector3(-10, 0, 0));
        // With LightsWarmYou off, a newly placed torch carries no heat area at all.
        Assert.Empty(torch.GetComponentsInChildren<EffectArea>(true));
    }

    [Fact]
    public void TorchInHandWarmsUntilPutAway()
    {
        Player p = Builder(); // hammer in the right hand, so the torch goes to the left
        p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Torch"), 1);
        ItemDrop.ItemData torch = p.GetInventory().GetAllItems().Last();
        p.EquipItem(torch);
        Host.Frame();
        // The area is looked for 1 m above the player's feet.
        EffectArea area = EffectArea.IsPointInsideArea(p.transform.position + Vector3.up, Heat);
        Assert.NotNull(area);
        Assert.True(area.m_playerOnly);
        float r = CampfireRadius;
        Assert.True(Warm(area.transform.position + Vector3.forward * (r - 0.1f)));
        Assert.False(Warm(area.transform.position + Vector3.forward * (r + 0.1f)));

        // Unequipping takes the heat away within one frame.
        p.UnequipItem(torch);
        Host.Frame();
        Assert.False(Warm(p.transform.position + Vector3.up));
    }

    [Fact]
    public void TorchInRightHandWarmsOnlyWhileTheSettingIsOn()
    {
        Player p = Builder();
        // With the right hand emptied, the torch goes there; the next assertion confirms it.
        p.UnequipItem(p.GetRightItem());
        p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Torch"), 1);
        p.EquipItem(p.GetInventory().GetAllItems().Last());
        Assert.Equal(ItemDrop.ItemData.ItemType.Torch, p.GetRightItem().m_shared.m_itemType);
        Host.Frame();
        Assert.True(Warm(p.transform.position + Vector3.up));

        // Switching the setting off removes the heat from a torch already held, within one frame
        // and without equipping it again.
        Set("4 - Fires", "TorchInHandWarmsYou", false);
        Host.Frame();
        Assert.False(Warm(p.transform.position + Vector3.up));
    }
}
