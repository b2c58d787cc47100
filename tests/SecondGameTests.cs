using System.Diagnostics;
using BepInEx;
using BepInEx.Bootstrap;
using StandIn;
using UnityEngine;
using Xunit;

/// Some choices the plug-in makes once per run, so these tests start a second game in its own
/// process (this assembly's Main), set up before those choices are made.
public class SecondGameTests
{
    public static void Main(string[] args)
    {
        bool other = args[0] == "other-plugin";
        if (other) Chainloader.PluginInfos["Azumatt.AzuCraftyBoxes"] = new PluginInfo();
        Chainloader.LoadPlugin(typeof(BuildTweaks.Plugin));
        World.Build();
        Player p = World.SpawnPlayer(Vector3.zero, wood: 10);
        if (other)
        {
            p.SetSelectedPiece(World.PieceOf("wood_wall"));
            Host.Frame();
            System.Console.WriteLine("shown: " + Hud.instance.m_buildSelection.text);
            return;
        }
        // The campfire without its heat area, before any fire learns from it.
        Object.Destroy(World.Prefab("fire_pit").transform.Find("_enabled").Find("heat").gameObject);
        World.Place("piece_walltorch", Vector3.zero);
        foreach (float x in new[] { 2.9f, 3.1f })
            System.Console.WriteLine("warm at " + x + ": " + (EffectArea.IsPointInsideArea(new Vector3(x, 0.5f, 0), EffectArea.Type.Heat) != null));
    }

    private static string Run(string scenario)
    {
        var start = new ProcessStartInfo("dotnet", $"\"{typeof(SecondGameTests).Assembly.Location}\" {scenario}") { RedirectStandardOutput = true };
        using Process game = Process.Start(start);
        string output = game.StandardOutput.ReadToEnd();
        game.WaitForExit();
        return output;
    }

    [Fact]
    public void BuildCountIsHiddenWhenTheOtherPluginIsLoaded() => Assert.Contains("shown: Wood wall\n", Run("other-plugin"));

    [Fact]
    public void FiresWarm3mWhenTheCampfireHasNoHeatArea()
    {
        string output = Run("no-campfire-heat");
        Assert.Contains("warm at 2.9: True", output);
        Assert.Contains("warm at 3.1: False", output);
    }
}
