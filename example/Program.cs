// Starts the plug-in from the folder on the command line, spawns one remote player and ticks a
// bounded number of frames, printing what the plug-in logs.
using System;

if (args.Length < 1) { Console.WriteLine("usage: Example <plugin folder>"); return 2; }
var host = Host.Start(args[0], Console.WriteLine);
host.Join(1, 76561190000000001UL);
host.Tick(2);
var remote = host.Spawn(76561190000000002UL);
host.Tick(120);
Console.WriteLine("Remote player " + remote.PlayerId + ": " + remote.PlayerObject.GetComponentsInChildren<UnityEngine.Renderer>(true).Length + " renderers");
return 0;
