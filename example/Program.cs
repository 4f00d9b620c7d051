// The game's part, for trying CyteNo without the game: a short console program, not the game. It
// boots the engine stand-in, has the loader stand-in load the plug-ins in BepInEx/plugins beside
// it, loads the game's content from Data/ and the mod bundles named on its command line, runs
// frames, presses a key and quits. MessageHud is the message display that CyteNo looks up.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

public static class Program
{
    static int placed;

    public static void Main(string[] args)
    {
        float seconds = 30f, world = 10f, press = 25f;
        var key = KeyCode.F8;
        var how = "file";
        var mods = new List<(string path, string how)>();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--api": SystemInfo.graphicsDeviceType = Enum.Parse<GraphicsDeviceType>(args[++i], true); break;
                case "--seconds": seconds = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--world": world = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--press": press = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--key": key = Enum.Parse<KeyCode>(args[++i], true); break;
                case "--load": how = args[++i]; break;
                default: mods.Add((args[i], how)); break;
            }
        }

        Start(AppContext.BaseDirectory);
        foreach (var mod in mods) Place(LoadMod(mod.path, mod.how));
        var plan = new List<(float at, Action act)> { (world, LoadWorld), (press, () => Host.Press(key)) };
        foreach (var (at, act) in plan.Where(p => p.at < seconds).OrderBy(p => p.at))
        {
            Host.Run(at - Time.realtimeSinceStartup);
            act();
        }
        Host.Run(seconds - Time.realtimeSinceStartup);
        Host.Quit();
    }

    // The loader starts first; then the camera is placed and the game's content of the start loads.
    public static void Start(string gameFolder)
    {
        Application.dataPath = Path.Combine(AppContext.BaseDirectory, "Data");
        Loader.Start(gameFolder);
        new GameObject("Main Camera").AddComponent<Camera>();
        Place(AssetBundle.LoadFromFile(Path.Combine(Application.dataPath, "start.bundle")).LoadAllAssets());
    }

    public static void LoadWorld()
    {
        Console.WriteLine("Loading the world scene");
        Place(AssetBundle.LoadFromFile(Path.Combine(Application.dataPath, "world.bundle")).LoadAllAssets());
        Host.LoadScene();
    }

    // The way that mods load their bundles: from the file, from memory or from a stream, at once
    // or async.
    public static UnityEngine.Object[] LoadMod(string path, string how)
    {
        var bundle = how switch
        {
            "file" => AssetBundle.LoadFromFile(path),
            "memory" => AssetBundle.LoadFromMemory(File.ReadAllBytes(path)),
            "stream" => AssetBundle.LoadFromStream(File.OpenRead(path)),
            "file-async" => AssetBundle.LoadFromFileAsync(path).assetBundle,
            "memory-async" => AssetBundle.LoadFromMemoryAsync(File.ReadAllBytes(path)).assetBundle,
            "stream-async" => AssetBundle.LoadFromStreamAsync(File.OpenRead(path)).assetBundle,
            _ => throw new ArgumentException("--load takes file, memory or stream, each with -async or not, not " + how),
        };
        return how.EndsWith("-async") ? bundle.LoadAllAssetsAsync().allAssets : bundle.LoadAllAssets();
    }

    // Each prefab goes into the scene a few metres in front of the camera.
    public static void Place(UnityEngine.Object[] assets)
    {
        foreach (var prefab in assets.OfType<GameObject>())
            UnityEngine.Object.Instantiate(prefab).transform.position = new Vector3(placed++ % 10, 0f, 5f);
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft, Center }

    public static MessageHud instance = new MessageHud();

    public void ShowMessage(MessageType type, string text) => Console.WriteLine($"[{type}] {text}");
}
