using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

/// Some choices the plug-in makes once per run, so these tests run a second game, from fresh copies
/// of the game and the plug-in, set up before those choices are made.
public class SecondGameTests
{
    private class FreshCopies : AssemblyLoadContext
    {
        protected override Assembly Load(AssemblyName name) =>
            name.Name is "Stubs" or "BuildTweaks" ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
    }

    private readonly FreshCopies _game = new FreshCopies();
    private readonly Assembly _stubs;

    public SecondGameTests() { _stubs = _game.LoadFromAssemblyName(new AssemblyName("Stubs")); }

    private dynamic Call(string type, string method, params object[] args) => _stubs.GetType(type).GetMethod(method).Invoke(null, args);
    private object New(string type, params object[] args) => Activator.CreateInstance(_stubs.GetType(type), args);

    private dynamic Start()
    {
        Call("BepInEx.Bootstrap.Chainloader", "LoadPlugin", _game.LoadFromAssemblyName(new AssemblyName("BuildTweaks")).GetType("BuildTweaks.Plugin"));
        Call("StandIn.World", "Build");
        return Call("StandIn.World", "SpawnPlayer", New("UnityEngine.Vector3"), "Builder", 100L, 10);
    }

    [Fact]
    public void BuildCountIsHiddenWhenTheOtherPluginIsLoaded()
    {
        dynamic loaded = _stubs.GetType("BepInEx.Bootstrap.Chainloader").GetProperty("PluginInfos").GetValue(null);
        loaded["Azumatt.AzuCraftyBoxes"] = (dynamic)Activator.CreateInstance(_stubs.GetType("BepInEx.PluginInfo"), true);
        dynamic p = Start();
        p.SetSelectedPiece(Call("StandIn.World", "PieceOf", "wood_wall"));
        Call("StandIn.Host", "Frame", 1f / 30f);
        dynamic hud = _stubs.GetType("Hud").GetField("instance").GetValue(null);
        Assert.Equal("Wood wall", (string)hud.m_buildSelection.text);
    }

    [Fact]
    public void FiresWarm3mWhenTheCampfireHasNoHeatArea()
    {
        Start();
        Call("UnityEngine.Object", "Destroy", Call("StandIn.World", "Prefab", "fire_pit").transform.Find("_enabled").Find("heat").gameObject);
        Call("StandIn.World", "Place", "piece_walltorch", New("UnityEngine.Vector3"), 0f, 100L);
        object heat = Enum.ToObject(_stubs.GetType("EffectArea+Type"), 1);
        bool Warm(float x) => Call("EffectArea", "IsPointInsideArea", New("UnityEngine.Vector3", x, 0.5f, 0f), heat, 0f) != null;
        Assert.True(Warm(2.9f));
        Assert.False(Warm(3.1f));
    }
}
