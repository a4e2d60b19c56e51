// Starts the plug-in from the folder on the command line, lays a floor, spawns one remote player,
// walks it for a bounded number of frames and prints what the plug-in logs and the avatar's motion.
using System;

if (args.Length < 1) { Console.WriteLine("usage: Example <plugin folder>"); return 2; }
var host = Host.Start(args[0], Console.WriteLine);
host.Join(1, 76561190000000001UL);
host.Tick(2);
Host.Floor();
var remote = host.Spawn(76561190000000002UL);
host.Tick(60);
host.Walk(remote, new UnityEngine.Vector3(0f, 0f, 1.6f), 120);
var rig = remote.PlayerObject.GetComponentInChildren<WKPmxAvatar.AvatarMotion>(true);
Console.WriteLine("Remote player " + remote.PlayerId + ": " + remote.PlayerObject.GetComponentsInChildren<UnityEngine.Renderer>(true).Length + " renderers; motion: " + (rig == null ? "no avatar" : rig.CurrentState + " (" + rig.NativeStatus + ")"));
return 0;
