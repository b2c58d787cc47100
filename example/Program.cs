// The start: the host's part, on the stand-in. The mod loader loads the plug-in (its Awake binds the
// settings and applies the patches), the game's scene starts, and the game runs for a few seconds
// with a player holding the hammer; the log shows what the plug-in did.
using BepInEx.Bootstrap;
using StandIn;
using UnityEngine;

Chainloader.LoadPlugin(typeof(BuildTweaks.Plugin));
World.Build();
Player player = World.SpawnPlayer(Vector3.zero, wood: 10);
player.SetSelectedPiece(World.PieceOf("wood_wall"));
player.m_aimPoint = new Vector3(0, 0, 3);
Host.Run(5f);
System.Console.WriteLine($"{BepInEx.Logging.ManualLogSource.Lines.Count} log lines; after 5 s of game time the ghost stands at {player.GetPlacementGhost().transform.position}");
