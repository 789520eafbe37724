// Starts the mod in the stand-in game the way the game would: both sides up, one player joined,
// a tamed griffon spawned beside them and right-clicked, then a few seconds of ticks.
using System;
using GameStub;
using Vintagestory.API.MathTools;

using var host = new GameHost(AppContext.BaseDirectory);
var player = host.JoinPlayer("player-1", "Lorri", new Vec3d(0.5, 4, 0.5));
var griffon = host.Spawn("lorrivel:griffon-tamed-female", new Vec3d(2.5, 4, 0.5));
Console.WriteLine($"{player.PlayerName} right-clicks {griffon.GetName()} (entity {griffon.EntityId}).");
host.Interact(player, griffon);
host.RunSeconds(3);
Console.WriteLine(griffon.GetInfoText());
