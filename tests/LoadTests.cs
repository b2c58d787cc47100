using System.Linq;
using System.Reflection;
using HarmonyLib;
using StandIn;
using UnityEngine;
using Xunit;

public class LoadTests : GameTest
{
    [Fact]
    public void PluginLoadsAppliesEveryPatchAndRunsEachFrame()
    {
        Assert.Equal(BuildTweaks.Plugin.NAME, Mod.Logger.SourceName);
        Assert.True(BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(BuildTweaks.Plugin.GUID));
        Assert.Equal(33, Mod.Config.Values.Count());
        Assert.Contains("[Info   :Build Tweaks] Build Tweaks 1.6.0 loaded", LoadLog);

        // Every prefix, postfix and finalizer that src/ declares sits on a method of the game.
        int declared = typeof(BuildTweaks.Plugin).Assembly.GetTypes()
            .Where(t => t.IsDefined(typeof(HarmonyPatch)))
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
            .Count(m => m.IsDefined(typeof(HarmonyPrefix)) || m.IsDefined(typeof(HarmonyPostfix)) || m.IsDefined(typeof(HarmonyFinalizer))
                        || m.Name is "Prefix" or "Postfix");
        var patched = Harmony.GetAllPatchedMethods().ToList();
        var infos = patched.Select(Harmony.GetPatchInfo).ToList();
        int applied = infos.Sum(i => new[] { i.Prefixes, i.Postfixes, i.Finalizers }.Sum(l => l.Count(p => p.owner == BuildTweaks.Plugin.GUID)));
        Assert.Equal(declared, applied);
        Assert.Equal(23, patched.Count);

        // The frames run the plug-in's Update (the search box gets its x) and OnGUI (the angle).
        Player p = Builder();
        Hud.instance.m_pieceSelectionWindow.SetActive(true);
        Host.Run(0.5f); // past the clear filter's half-second wait, whatever ran before
        p.m_inputWheel = 1;
        Host.Frame();
        Assert.Contains("11.25°", Host.Labels);
        Assert.NotNull(Hud.instance.m_pieceSelectionWindow.transform.GetChild(0).Find("BT_ClearFilter"));
    }
}
