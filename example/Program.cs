// The example host: the stand-in world, the plugins loaded as BepInEx loads them, then the player's lines from standard input.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

StandIn.World.Build();
BepInEx.Logging.Logger.Sinks.Add(Console.WriteLine);
NotificationUi.Shown += text => Console.WriteLine("note: " + text);
EngineHost.ClipStarted += (source, clip) => Console.WriteLine("sound: " + clip.name);
Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "GalroLin.dll"), Path.Combine(AppContext.BaseDirectory, "DangerousWaters.dll"));
for (string line = Console.ReadLine(); line != null; line = Console.ReadLine())
{
    string said = StandIn.Player.Do(line);
    if (said.Length > 0)
    {
        Console.WriteLine(said);
    }
}
