// The start: the plug-in loaded as BepInEx loads it, the title screen, then a world whose weather
// changes from clear to rain, storm and snow, day into night; then the player leaves and the game
// quits. The plug-in's log is printed as BepInEx's console prints it.
using System;
using Example;

var host = StandInHost.Load(args.Length > 0 ? args[0] : StandInHost.TempRoot());
host.ShowTitle();
host.Frames(60);
host.EnterWorld();
host.Stand(0f, 0f);
host.Frames(30);
host.WorldTime(300);
foreach (var weather in new[] { "Clear", "Rain", "ThunderStorm", "Snow" })
    host.Turn(weather, 150);
host.Weather("Clear");        // shown now, as the game's debug switch does
host.Frames(60);
host.Weather(null);
host.WorldTime(1200 * 3.9);   // night
host.Frames(90);
host.LeaveWorld();
host.Frames(10);
host.Quit();
Console.WriteLine($"[example] {StandInHost.Log.Count} log lines; the world was left and the plug-in unloaded.");
