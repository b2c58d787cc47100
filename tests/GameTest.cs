using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using StandIn;
using UnityEngine;
using Xunit;

// The game and the plug-in keep static state, so tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// The host, shared by every test: the loader loads the plug-in once, then the game's scene starts.
/// Each test starts with the settings at their defaults and the world as the scene built it.
public abstract class GameTest
{
    protected static System.Collections.Generic.List<string> LoadLog;
    protected static readonly BaseUnityPlugin Mod = Load();

    private static BaseUnityPlugin Load()
    {
        BaseUnityPlugin mod = Chainloader.LoadPlugin(typeof(BuildTweaks.Plugin));
        // Read when the prefab list wakes, so it is set before the scene starts.
        mod.Config.TryGetEntry("2 - Snapping", "NoSnapPieces", out BepInEx.Configuration.ConfigEntry<string> skip);
        skip.Value = " PIECE_workbench ,, other ";
        LoadLog = ManualLogSource.Lines.ToList();
        World.Build();
        return mod;
    }

    protected GameTest()
    {
        foreach (var e in Mod.Config.Values) e.BoxedValue = e.DefaultValue;
        World.Clear();
        ManualLogSource.Lines.Clear();
    }

    protected static void Set<T>(string section, string key, T value)
    {
        Assert.True(Mod.Config.TryGetEntry(section, key, out BepInEx.Configuration.ConfigEntry<T> e));
        e.Value = value;
    }

    protected static Player Builder(int wood = 0, string piece = "wood_wall")
    {
        Player p = World.SpawnPlayer(Vector3.zero, wood: wood);
        p.SetSelectedPiece(piece == null ? null : World.PieceOf(piece));
        return p;
    }

    protected static int Count(Player p, string item) => p.GetInventory().CountItems(item);
    protected static bool Logged(string part) => ManualLogSource.Lines.Any(l => l.Contains(part));
}
