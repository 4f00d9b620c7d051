// The rules that the jobs rest on, related cases grouped.
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public class Rules
{
    [Fact]
    public void OtherGraphicsApiOrTurnedOffStaysIdle()
    {
        // Two more plug-in instances start here, each from its own game folder: one under
        // OpenGLCore, and one under Metal with Enabled = false. The device type is set back to
        // Metal before the second start and stays so for later tests.
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.OpenGLCore;
        Loader.Start(Game.Install(""));
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Metal;
        Loader.Start(Game.Install("[General]\nEnabled = false\n"));
        var log = Game.Take();
        Assert.Contains("Graphics API is OpenGLCore, not Metal, so mod shaders already work here: staying idle", log);
        Assert.Contains("Turned off in the config", log);
        Assert.DoesNotContain("Hooked", log);
        // Exactly two disabled plug-in components are expected: the two idle ones started above.
        Assert.Equal(2, Object.FindObjectsByType<BaseUnityPlugin>(FindObjectsSortMode.None).Count(p => !p.enabled));
    }

    [Fact]
    public void ConvertedCopyServesSeekableStreamsAndOnlyBundlesThatHaveOne()
    {
        // An async stream load of the original text must still yield the converted material.
        Assert.Single(Game.Load(Game.Original, "stream-async").OfType<Material>(), m => m.name == "T2 Converted");

        // GZipStream cannot seek, so a bundle read through it is expected to load as is, under its
        // original name.
        var zipped = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after disposing the compressor, which flushes
        // the gzip data into it.
        using (var zip = new GZipStream(zipped, CompressionLevel.Fastest, true)) zip.Write(Encoding.UTF8.GetBytes(Game.Original));
        // Rewound so that the decompressing stream reads from the start.
        zipped.Position = 0;
        Assert.Equal("t2 original", AssetBundle.LoadFromStream(new GZipStream(zipped, CompressionMode.Decompress)).name);

        // This text hashes to no file in the cache, so the bundle loads unchanged, and the log is
        // expected to say so without an error.
        Assert.Equal("t2 other", AssetBundle.LoadFromMemory(Encoding.UTF8.GetBytes("bundle t2 other\n")).name);
        var log = Game.Take();
        Assert.Contains("No converted copy for bundle", log);
        Assert.DoesNotContain("[Error", log);
    }

    [Fact]
    public void BundlesInTheDataFolderOrStreamingAssetsAreNotMods()
    {
        Game.Load("bundle t10 data\n", game: true);
        // The StreamingAssets folder sits in a fresh temp folder outside the data folder, so only
        // its name can keep this bundle from counting as a mod.
        var streaming = Path.Combine(Game.Folder(), "StreamingAssets");
        Directory.CreateDirectory(streaming);
        File.WriteAllText(Path.Combine(streaming, "t10.bundle"), "bundle t10 streaming\n");
        AssetBundle.LoadFromFileAsync(Path.Combine(streaming, "t10.bundle")).assetBundle.LoadAllAssets();
        // The "t10" prefix covers both bundles.
        Assert.DoesNotContain("Tracking mod bundle t10", Game.Take());
    }

    [Fact]
    public void AsyncLoadsAndInactiveChildrenAreAttributedToTheirBundle()
    {
        var request = AssetBundle.LoadFromMemoryAsync(Encoding.UTF8.GetBytes(
            "bundle t11 async\nshader T11/A\napi Direct3D11\npass P\nmaterial T11 A\nuses T11/A\n"));
        Assert.NotNull(request.assetBundle.LoadAssetAsync("T11 A").asset);
        var path = Path.Combine(Game.Folder(), "t11.bundle");
        File.WriteAllText(path, "bundle t11 prefab\nshader T11/B\napi Direct3D11\npass P\nmaterial T11 B\nuses T11/B\n" +
                                "prefab T11 Post\nchild T11 Lamp\ninactive\nrenderer mesh T11 B\n");
        // Only the prefab is loaded, and its material is reached only through the renderer on an
        // inactive child, yet the failure must still be put down to this bundle.
        Assert.NotNull(AssetBundle.LoadFromFile(path).LoadAsset("T11 Post"));
        var log = Game.Run(4);
        Assert.Matches("Bundle t11 async #\\d+ has no Metal shaders", log);
        Assert.Matches("Bundle t11 prefab #\\d+ has no Metal shaders", log);
    }

    [Fact]
    public void SubstituteIsChosenFromTheShaderName()
    {
        // The expected shaders line up with these names in order: Particles and Smoke give Alpha
        // Blended, Distort gives Additive, Double Sided gives Standard TwoSided, a Legacy Shaders
        // name gives Legacy Diffuse, and anything else gives Standard.
        var names = new[] { "T12/Particles Smoke", "T12/Heat Distort", "T12/Double Sided Cloth", "Legacy Shaders/T12 Bumped", "T12/Rock" };
        var assets = Game.Load(string.Concat(names.Select(n => $"shader {n}\napi Direct3D11\ncolor _TintColor 1 1 1 1\npass P\nmaterial {n}\nuses {n}\n")));
        Game.Run(4);
        Assert.Equal(new[] { "Legacy Shaders/Particles/Alpha Blended", "Legacy Shaders/Particles/Additive", "Standard TwoSided", "Legacy Shaders/Diffuse", "Standard" },
                     assets.OfType<Material>().Select(m => m.shader.name));
        // Heat Distort's tint alpha goes from 1 to 0 on the additive substitute.
        Assert.Equal(0f, Game.Material(assets, "T12/Heat Distort").GetColor("_TintColor").a);
    }

    [Fact]
    public void BlendedAndCutoutMaterialsKeepTheirKindOfBlending()
    {
        const string blendable = "api Direct3D11\ncolor _Color 1 1 1 1\nfloat _SrcBlend 1\nfloat _DstBlend 0\npass FORWARD ForwardBase\n";
        // In Unity's BlendMode values, Glass sets 5/10 (SrcAlpha, OneMinusSrcAlpha), Fade keeps 1
        // and sets 10 (One, OneMinusSrcAlpha), and Hedge is a cutout through _ALPHATEST_ON.
        var assets = Game.Load(
            "shader T13/Double Sided Glass\n" + blendable + "material T13 Glass\nuses T13/Double Sided Glass\nfloat _SrcBlend 5\nfloat _DstBlend 10\n" +
            "shader T13/Fade\n" + blendable + "material T13 Fade\nuses T13/Fade\nfloat _DstBlend 10\n" +
            "shader T13/Hedge\napi Direct3D11\npass P\nmaterial T13 Hedge\nuses T13/Hedge\nkeywords _ALPHATEST_ON\n");
        Game.Run(4);
        // The two-sided substitute cannot see through, and Standard can.
        Assert.Equal("Standard", Game.Material(assets, "T13 Glass").shader.name);
        // Premultiplied, which the Standard of this engine draws opaque.
        Assert.Equal("Legacy Shaders/Particles/Alpha Blended", Game.Material(assets, "T13 Fade").shader.name);
        var hedge = Game.Material(assets, "T13 Hedge");
        Assert.Equal("Standard", hedge.shader.name);
        // 2450 is Unity's AlphaTest render queue, so the cutout stays a cutout on Standard.
        Assert.Equal(2450, hedge.renderQueue);
    }

    [Fact]
    public void ModCopyOfStandardThatShowsItsFallbackMovesToTheGames()
    {
        var assets = Game.Load("shader Standard\napi Metal\ncolor _Color 1 1 1 1\nfloat _SrcBlend 1\nfloat _DstBlend 0\npass FORWARD ForwardBase\n" +
                               "material T14 Sail\nuses Standard\n");
        Assert.Matches("Shader Standard #\\d+ shows its fallback shader instead of itself", Game.Run(4));
        var sail = Game.Material(assets, "T14 Sail");
        Assert.Equal("Standard", sail.shader.name);
        // The name still reads Standard, but it must be a different object from the mod's own
        // copy.
        Assert.NotSame(assets.OfType<Shader>().Single(), sail.shader);
    }

    [Fact]
    public void GamesWorkingCopyIsPreferredOverAModsWorkingCopy()
    {
        var broken = Game.Load("shader T15/Water\napi Direct3D11\npass P\nmaterial T15 Pond\nuses T15/Water\n");
        Game.Load("shader T15/Water\napi Metal\npass P\n");
        var game = Game.Load("shader T15/Water\napi Metal\npass P\n", game: true);
        Game.Run(25);
        // Of the three T15/Water shaders, the game's Metal one must win over the mod's Metal copy
        // loaded before it.
        Assert.Same(game.OfType<Shader>().Single(), Game.Material(broken, "T15 Pond").shader);
    }

    [Fact]
    public void TriggerFileTakesOneSnapshot()
    {
        var trigger = Path.Combine(Game.Cache, "snapshot");
        File.WriteAllText(trigger, "");
        // Exactly one snapshot in 2.5 seconds, and the trigger file is gone afterwards, so it does
        // not fire again.
        Assert.Single(Regex.Matches(Game.Run(2.5f), "snapshot saved"));
        Assert.False(File.Exists(trigger));
    }

    [Fact]
    public void SnapshotKeyNoneTurnsTheKeyOff()
    {
        // A fresh HOME keeps this check apart from Game.Cache, which the in-process game uses.
        var home = Game.Folder();
        var output = Game.Example(home, "[Diagnostics]\nSnapshotKey = None\n", "--seconds", "2", "--press", "1");
        Assert.Contains("Loading [CyteNo 1.0.0]", output);
        Assert.DoesNotContain("snapshot saved", output);
        Assert.False(File.Exists(Path.Combine(home, "Library/Caches/CyteNo/snapshot.txt")));
    }

    [Fact]
    public void NewModAssetsAreSweptThreeSecondsAfterTheyLoad()
    {
        const string pink = "shader T16/{0}\napi Direct3D11\npass P\nmaterial T16 {0}\nuses T16/{0}\n";
        Game.Load(string.Format(pink, "A"));
        // After 3.2 seconds, A has been swept and cannot affect the timing that follows.
        Game.Run(3.2f);
        var b = Game.Material(Game.Load(string.Format(pink, "B")), "T16 B");
        // At 2.8 seconds after loading, B still has its own shader. By 3.2 seconds it has
        // Standard, so the sweep falls between those two times.
        Game.Run(2.8f);
        Assert.Equal("T16/B", b.shader.name);
        Game.Run(0.4f);
        Assert.Equal("Standard", b.shader.name);
    }
}
