// The game's part for the tests: the example's start, once per test process, with the Metal
// plug-in loaded from a game folder of its own and the cache folder under a HOME of its own.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Game
{
    // A mod bundle, and the converted copy that the cache folder holds for it from the start.
    public const string Original = "bundle t2 original\nmaterial T2 Original\n";
    public const string Converted = "bundle t2 converted\nmaterial T2 Converted\n";

    public static readonly string Home = Folder();
    public static readonly string Cache = Path.Combine(Home, "Library/Caches/CyteNo");
    public static readonly string Started;
    static readonly StringWriter output = new StringWriter();

    static Game()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Console.SetOut(output);
        Directory.CreateDirectory(Cache);
        File.WriteAllText(Path.Combine(Cache, Hash(Original) + ".bundle"), Converted);
        Program.Start(Install(""));
        Started = Take();
    }

    // What the game printed since the last call.
    public static string Take()
    {
        var text = output.ToString();
        output.GetStringBuilder().Clear();
        return text;
    }

    public static string Run(float seconds)
    {
        Host.Run(seconds);
        return Take();
    }

    // A game folder with the plug-in in BepInEx/plugins and the config given.
    public static string Install(string config)
    {
        var folder = Folder();
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx/plugins"));
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx/config"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "BepInEx/plugins/CyteNo.dll"), Path.Combine(folder, "BepInEx/plugins/CyteNo.dll"));
        File.WriteAllText(Path.Combine(folder, "BepInEx/config/CyteNo.cfg"), config);
        return folder;
    }

    // Writes the bundle to a file outside the game's data folder, or into that folder for the
    // game's own content, and loads all of it the way that the example does.
    public static UnityEngine.Object[] Load(string bundle, string how = "file", bool game = false)
    {
        var path = Path.Combine(game ? Application.dataPath : Folder(), Hash(bundle) + ".bundle");
        File.WriteAllText(path, bundle);
        var assets = Program.LoadMod(path, how);
        Program.Place(assets);
        return assets;
    }

    public static Material Material(UnityEngine.Object[] assets, string name) => assets.OfType<Material>().Single(m => m.name == name);

    // Runs the example in a process of its own, in the tests' folder with the config given.
    public static string Example(string home, string config, params string[] args)
    {
        Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "BepInEx/config"));
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "BepInEx/config/CyteNo.cfg"), config);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "assembly_valheim.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["HOME"] = home;
        using var process = Process.Start(start);
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return text;
    }

    public static string Folder() => Directory.CreateTempSubdirectory("cyteno").FullName;

    static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
