// One test a job, numbered as in PLAN.md, through the plug-in as the loader starts it.
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

/// <summary>
/// Every test here drives the one game that Game's static constructor started. Tests run one at a
/// time, so they share its output buffer and cache folder, and each test uses its own name prefix
/// (T2, T3, …) so that its materials never match another test's.
/// </summary>
public class Jobs
{
    [Fact]
    public void StartOnMetalHooksTheBundleLoads()
    {
        // Game.Started holds only what Program.Start printed, because the output was taken and
        // cleared right after it.
        Assert.Contains("Loading [CyteNo 1.0.0]", Game.Started);
        Assert.Contains("Hooked AssetBundle.LoadFromMemory_Internal", Game.Started);
        Assert.Contains("Hooked AssetBundleRequest.get_allAssets", Game.Started);
    }

    [Fact]
    public void MemoryLoadTakesTheConvertedCopy()
    {
        // Game.Original hashes to the name of the cache file written before the start, so a memory
        // load of it is expected to come back as Game.Converted.
        var assets = Game.Load(Game.Original, "memory");
        Assert.Contains("Using converted bundle", Game.Take());
        // The material's name comes from the bundle text, so "T2 Converted" shows that the cached
        // copy was loaded in place of the original bytes.
        Assert.Equal("T2 Converted", assets.OfType<Material>().Single().name);
    }

    [Fact]
    public void ModBundleIsTrackedAndItsFailureLoggedOnce()
    {
        Game.Load("bundle t3 mod\nshader T3/A\napi Direct3D11\npass P\nshader T3/B\napi Direct3D11\npass P\n" +
                  "material T3 A\nuses T3/A\nmaterial T3 B\nuses T3/B\n");
        // Take first collects the tracking line printed during the load, and Run(4) then adds what
        // four seconds of frames printed.
        var log = Game.Take() + Game.Run(4);
        Assert.Contains("Tracking mod bundle t3 mod", log);
        // The bundle has two Direct3D11-only shaders, but exactly one failure line is expected for
        // it.
        Assert.Single(Regex.Matches(log, "Bundle t3 mod #\\d+ has no Metal shaders"));
    }

    [Fact]
    public void PinkModMaterialMovesToAShaderThatDraws()
    {
        var assets = Game.Load("shader T4/Rock\napi Direct3D11\ncolor _Color 1 1 1 1\ntexture _MainTex\npass FORWARD ForwardBase\n" +
                               "image T4 Moss 0.2 0.5 0.1 1\nmaterial T4 Rock\nuses T4/Rock\ncolor _Color 0.5 0.5 0.5 1\ntexture _MainTex T4 Moss\n");
        Assert.Matches("Moved \\d+ materials to a working shader", Game.Run(4));
        var rock = Game.Material(assets, "T4 Rock");
        // After the move, the texture from the bundle's own image and the 0.5 red of _Color must
        // survive on the Standard shader.
        Assert.Equal("Standard", rock.shader.name);
        Assert.Equal("T4 Moss", rock.GetTexture("_MainTex").name);
        Assert.Equal(0.5f, rock.color.r);
    }

    [Fact]
    public void MissingShaderTakesTheGamesMaterialElseAGuess()
    {
        // game: true writes under Application.dataPath, so this copy counts as the game's own and
        // gives a same-named material to copy from.
        var game = Game.Load("material T5 Banner\nuses Standard\ncolor _Color 0.8 0 0 1\n", game: true);
        var mod = Game.Load("material T5 Banner\nuses T5/Gone\nmaterial T5 Spark\nuses T5/Gone\n");
        Assert.Contains("Material T5 Banner: shader missing -> copied the game's material (Standard)", Game.Run(4));
        var banner = Game.Material(mod, "T5 Banner");
        Assert.Same(Game.Material(game, "T5 Banner").shader, banner.shader);
        Assert.Equal(0.8f, banner.color.r);
        // Spark has no game material of its name, so a substitute is guessed for it instead.
        Assert.Equal("Legacy Shaders/Particles/Additive", Game.Material(mod, "T5 Spark").shader.name);
    }

    [Fact]
    public void SubstituteGivesWayToTheGamesOwnShaderAndMaterial()
    {
        var mod = Game.Load("shader T6/Particles Glow\napi Direct3D11\ncolor _TintColor 1 1 1 1\npass P\n" +
                            "material T6 Flame\nuses T6/Particles Glow\nmaterial T6 Smoke\nuses T6/Gone\n");
        Game.Run(4);
        Material flame = Game.Material(mod, "T6 Flame"), smoke = Game.Material(mod, "T6 Smoke");
        // Before the game has such a shader, the glow gets an additive substitute and Smoke, whose
        // shader is missing, gets an alpha-blended one.
        Assert.Equal("Legacy Shaders/Particles/Additive", flame.shader.name);
        Assert.Equal("Legacy Shaders/Particles/Alpha Blended", smoke.shader.name);

        var game = Game.Load("shader T6/Particles Glow\napi Metal\ncolor _TintColor 1 1 1 1\npass P\n" +
                             "material T6 Smoke\nuses T6/Particles Glow\n", game: true);
        // After a scene load and a longer run, both materials must leave their substitutes for the
        // game's Metal shader, Smoke through the game's material of the same name.
        Host.LoadScene();
        Game.Run(25);
        Assert.Same(game.OfType<Shader>().Single(), flame.shader);
        Assert.Same(game.OfType<Shader>().Single(), smoke.shader);
    }

    [Fact]
    public void SnapshotKeyWritesTheReportsAndShowsTheMessage()
    {
        Game.Load("material T7 Lantern\nuses Standard\nprefab T7 Lantern\nrenderer mesh T7 Lantern\n");
        // Deleting audit.txt first lets the last assertion show that the key also writes the
        // audit.
        File.Delete(Path.Combine(Game.Cache, "audit.txt"));
        Host.Press(KeyCode.F8);
        Assert.Contains("[TopLeft] CyteNo: snapshot saved (", Game.Run(0.1f));
        // Expected layout: clone name, renderer type and enabled flag, then the material and its
        // shader with an id after '#', indented four spaces.
        Assert.Matches("T7 Lantern\\(Clone\\)  MeshRenderer  enabled=True\n    T7 Lantern  shader=Standard #",
                       File.ReadAllText(Path.Combine(Game.Cache, "snapshot.txt")));
        Assert.True(File.Exists(Path.Combine(Game.Cache, "audit.txt")));
    }

    [Fact]
    public void AuditAtQuitListsShadersAndWhatOnScreenIsNotKnownToWork()
    {
        Game.Load("bundle t8\nshader T8/Cloth\napi Direct3D11\npass P\nmaterial T8 Cloth\nuses T8/Cloth\nprefab T8 Tent\nrenderer mesh T8 Cloth\n");
        // The audit is read straight after Quit, so it must be written during the quit itself.
        Host.Quit();
        var audit = File.ReadAllText(Path.Combine(Game.Cache, "audit.txt"));
        Assert.StartsWith("Mod bundles: ", audit);
        // Tab-separated: shader name, id, origin, isSupported, test state, then the materials that
        // use it.
        Assert.Matches("T8/Cloth\t#\\d+\tmod\tisSupported=True\tuntested\t1 materials: T8 Cloth", audit);
        Assert.Contains("ON SCREEN\tT8 Tent(Clone)\tMeshRenderer\tT8 Cloth\tT8/Cloth\tuntested", audit);
    }
}
