// The example host: starts the game stand-in with the mod loaded and plays a script, as the
// game and BepInEx would with a player at the keys.
using System;
using System.IO;
using HalHost;
using UnityEngine;

string script = null, root = "game", survivor = "GreenLanternBody";
bool riskOfOptions = true, fast = false;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--script") script = args[++i];
    else if (args[i] == "--game") root = args[++i];
    else if (args[i] == "--without-riskofoptions") riskOfOptions = false;
    else if (args[i] == "--survivor") survivor = args[++i];
    else if (args[i] == "--fast") fast = true; // frames as fast as they compute, not paced to the wall clock
}
var game = new HostGame(root, Path.Combine(AppContext.BaseDirectory, "plugin"), riskOfOptions) { RealTime = !fast, Survivor = survivor };
if (script != null)
{
    foreach (string line in File.ReadAllLines(script))
        if (!game.Command(line)) break;
}
else
{
    while (!Application.QuitRequested) game.Wait(1f);
}
EngineLoop.Reset(); // the game's exit: every object is destroyed, so the plug-ins' OnDestroy runs
return 0;
