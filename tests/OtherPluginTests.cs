using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

/// The plug-in checks once per run whether the plug-in with its own build count is loaded, so this
/// runs a second game, from fresh copies of the game and the plug-in, where that one is loaded first.
public class OtherPluginTests
{
    private class FreshCopies : AssemblyLoadContext
    {
        protected override Assembly Load(AssemblyName name) =>
            name.Name is "Stubs" or "BuildTweaks" ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
    }

    [Fact]
    public void BuildCountIsHiddenWhenTheOtherPluginIsLoaded()
    {
        var game = new FreshCopies();
        Assembly stubs = game.LoadFromAssemblyName(new AssemblyName("Stubs"));
        object Call(string type, string method, params object[] args) => stubs.GetType(type).GetMethod(method).Invoke(null, args);
        dynamic loaded = stubs.GetType("BepInEx.Bootstrap.Chainloader").GetProperty("PluginInfos").GetValue(null);
        loaded["Azumatt.AzuCraftyBoxes"] = (dynamic)Activator.CreateInstance(stubs.GetType("BepInEx.PluginInfo"), true);
        Call("BepInEx.Bootstrap.Chainloader", "LoadPlugin", game.LoadFromAssemblyName(new AssemblyName("BuildTweaks")).GetType("BuildTweaks.Plugin"));
        Call("StandIn.World", "Build");

        dynamic p = Call("StandIn.World", "SpawnPlayer", Activator.CreateInstance(stubs.GetType("UnityEngine.Vector3")), "Builder", 100L, 10);
        p.SetSelectedPiece((dynamic)Call("StandIn.World", "PieceOf", "wood_wall"));
        Call("StandIn.Host", "Frame", 1f / 30f);
        dynamic hud = stubs.GetType("Hud").GetField("instance").GetValue(null);
        Assert.Equal("Wood wall", (string)hud.m_buildSelection.text);
    }
}
