// The start: the host's part and no more. BepInEx's chainloader loads the plug-in (with the two other
// mods it looks for), the game starts with its save manager and prefab directory (which runs PopulateShipItems), and the
// frame loop runs for the given number of frames (default 300, six seconds).
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        string dir = AppContext.BaseDirectory;
        Chainloader.Start(Path.Combine(dir, "BetterStoves.dll"), Path.Combine(dir, "HooksHangMore.dll"),
            Path.Combine(dir, "ConfigurationManager.dll"));
        GameObject game = new GameObject("game");
        game.AddComponent<SaveLoadManager>();
        game.AddComponent<PrefabsDirectory>();
        EngineLoop.Run(args.Length > 0 ? int.Parse(args[0]) : 300);
        foreach (GameObject go in PrefabsDirectory.instance.directory)
            if (go != null && go.GetComponent<SaveablePrefab>().prefabIndex > 32700)
                Console.WriteLine("prefab list: " + go.GetComponent<SaveablePrefab>().prefabIndex + " " + go.name);
    }
}
