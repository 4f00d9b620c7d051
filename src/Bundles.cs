using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace CyteNo;

/// <summary>
/// Finds the materials and shaders that come from the mod's own bundles.
/// </summary>
internal static class Bundles
{
    /// <summary>Mod bundles, remembered by the instance IDs the loader reports.</summary>
    private static readonly HashSet<int> mods = new();
    /// <summary>
    /// Bundle names by ID, used only for logging.
    /// </summary>
    private static readonly Dictionary<int, string> names = new();
    /// <summary>
    /// Bundles whose shaders have been found not to compile here.
    /// </summary>
    private static readonly HashSet<int> noMetal = new();

    /// <summary>Mod shaders and which mod bundle they came from.</summary>
    private static readonly Dictionary<int, int> shaderBundle = new();
    /// <summary>
    /// How many shaders each bundle has supplied, for the log in Broken.
    /// </summary>
    private static readonly Dictionary<int, int> shaderCount = new();

    /// <summary>Materials already attributed, so new ones can be told from old ones.</summary>
    private static readonly HashSet<int> seen = new();

    /// <summary>Objects already walked, so asking about the same prefab again costs nothing.</summary>
    private static readonly HashSet<int> walked = new();

    /// <summary>
    /// Weak tables, so a finished request the game drops can still be collected; an entry lives
    /// only as long as its request.
    /// </summary>
    private static readonly ConditionalWeakTable<AssetBundleCreateRequest, Id> creating = new();
    private static readonly ConditionalWeakTable<AssetBundleRequest, Id> loading = new();

    private class Id
    {
        public int Bundle;
    }

    private static string gameData;

    /// <summary>Set when anything new was attributed, so the sweep reruns.</summary>
    internal static bool NewAssets;

    internal static void Patch(Harmony harmony)
    {
        try
        {
            gameData = Path.GetFullPath(Application.dataPath);
        }
        catch (Exception e)
        {
            // Without it, no bundle loaded from a file is tracked; bundles loaded from
            // memory or streams still are.
            Plugin.Log.LogWarning($"Game data folder unknown, so bundles loaded from files are not tracked: {e.Message}");
        }

        Postfix(harmony, typeof(AssetBundle), "LoadFromMemory_Internal", nameof(BundleLoaded));
        Postfix(harmony, typeof(AssetBundle), "LoadFromStreamInternal", nameof(BundleLoaded));
        Postfix(harmony, typeof(AssetBundle), "LoadFromFile_Internal", nameof(FileBundleLoaded));
        Postfix(harmony, typeof(AssetBundle), "LoadFromMemoryAsync_Internal", nameof(BundleRequested));
        Postfix(harmony, typeof(AssetBundle), "LoadFromStreamAsyncInternal", nameof(BundleRequested));
        Postfix(harmony, typeof(AssetBundle), "LoadFromFileAsync_Internal", nameof(FileBundleRequested));
        Postfix(harmony, typeof(AssetBundleCreateRequest), "get_assetBundle", nameof(BundleReady));

        // These return the asset itself - AssetLoaded is the ordinary case.
        Postfix(harmony, typeof(AssetBundle), "LoadAsset_Internal", nameof(AssetLoaded));
        Postfix(harmony, typeof(AssetBundle), "LoadAssetWithSubAssets_Internal", nameof(AssetsLoaded));

        // Async loads hand back a request; the asset comes out of it afterwards.
        Postfix(harmony, typeof(AssetBundle), "LoadAssetAsync_Internal", nameof(AssetRequested));
        Postfix(harmony, typeof(AssetBundle), "LoadAssetWithSubAssetsAsync_Internal", nameof(AssetRequested));
        Postfix(harmony, typeof(AssetBundleRequest), "GetResult", nameof(AssetReady));
        Postfix(harmony, typeof(AssetBundleRequest), "get_allAssets", nameof(AssetsReady));
    }

    /// <summary>True if this is one of the mod's own materials.</summary>
    internal static bool IsModMaterial(Material m) => m != null && seen.Contains(m.GetInstanceID());

    /// <summary>True if the shader came from one of the mod's bundles.</summary>
    internal static bool FromMod(Shader s) => s != null && shaderBundle.ContainsKey(s.GetInstanceID());

    /// <summary>True for mod shaders whose bundle will not compile here.</summary>
    internal static bool FromNoMetalBundle(Shader s) =>
        s != null && shaderBundle.TryGetValue(s.GetInstanceID(), out var b) && noMetal.Contains(b);

    /// <summary>
    /// Records that a shader will not compile on this machine and that its bundle cannot
    /// supply it.
    /// </summary>
    internal static void Broken(Shader s)
    {
        // noMetal.Add returns false for a bundle already recorded, so each bundle is logged once
        // however many of its shaders fail.
        if (s == null || !shaderBundle.TryGetValue(s.GetInstanceID(), out var b) || !noMetal.Add(b))
        {
            return;
        }

        // n stays 0 if none of the bundle's shaders were counted; the name stays null if the
        // bundle was never registered.
        shaderCount.TryGetValue(b, out var n);
        names.TryGetValue(b, out var bundle);
        Plugin.Log.LogInfo($"Bundle {bundle} #{b} has no Metal shaders ({s.name} failed); treating its {n} shaders as broken");
    }

    internal static string Describe() =>
        $"Mod bundles: {mods.Count} tracked, {noMetal.Count} without Metal; {shaderBundle.Count} shaders and {seen.Count} materials attributed to them";

    // ---------------------------------------------------------------- collection

    private static void Postfix(Harmony harmony, Type type, string target, string postfix)
    {
        try
        {
            // DeclaredMethod so overloads the type itself does not implement are
            // not matched through a base class.
            var original = AccessTools.DeclaredMethod(type, target);
            // A missing method is only logged, so the remaining hooks still go in.
            if (original == null)
            {
                Plugin.Log.LogWarning($"Not found: {type.Name}.{target}");
                return;
            }

            harmony.Patch(original,
                postfix: new HarmonyMethod(typeof(Bundles), postfix));
            Plugin.Log.LogDebug($"Hooked {type.Name}.{target}");
        }
        catch (Exception e)
        {
            // A failing hook is logged and skipped rather than stopping the plugin from loading.
            Plugin.Log.LogError(e);
        }
    }

    /// <summary>
    /// True for bundle files that lie outside the game's own data folder and outside
    /// StreamingAssets.
    /// </summary>
    private static bool IsModFile(object[] args)
    {
        // Anything without a usable first argument counts as not a mod file, so the bundle goes
        // untracked rather than throwing.
        if (gameData == null || args == null || args.Length == 0 || !(args[0] is string path) || path.Length == 0)
        {
            return false;
        }

        var full = Path.GetFullPath(path);
        // A path counts as a mod file only if it lies outside the data folder and has no
        // StreamingAssets in it. Both tests ignore case, for macOS's case-insensitive file names.
        return !full.StartsWith(gameData, StringComparison.OrdinalIgnoreCase) &&
               full.IndexOf("StreamingAssets", StringComparison.OrdinalIgnoreCase) < 0;
    }

    private static void Register(AssetBundle bundle)
    {
        if (bundle == null)
        {
            return;
        }

        var id = bundle.GetInstanceID();
        // A duplicate ID means the bundle is already tracked; its name is kept from the first
        // time.
        if (!mods.Add(id))
        {
            return;
        }

        names[id] = bundle.name;
        Plugin.Log.LogDebug($"Tracking mod bundle {bundle.name} #{id}");
    }

    private static void BundleLoaded(AssetBundle __result)
    {
        try { Register(__result); }
        catch (Exception e) { Plugin.Log.LogError(e); }
    }

    private static void FileBundleLoaded(object[] __args, AssetBundle __result)
    {
        // Only file bundles that pass IsModFile are registered. Memory and stream bundles are
        // registered regardless of where they come from.
        try { if (__result != null && IsModFile(__args)) Register(__result); }
        catch (Exception e) { Plugin.Log.LogError(e); }
    }

    private static void BundleRequested(AssetBundleCreateRequest __result)
    {
        try { if (__result != null) Remember(creating, __result, 0); }
        catch (Exception e) { Plugin.Log.LogError(e); }
    }

    private static void FileBundleRequested(object[] __args, AssetBundleCreateRequest __result)
    {
        try { if (__result != null && IsModFile(__args)) Remember(creating, __result, 0); }
        catch (Exception e) { Plugin.Log.LogError(e); }
    }

    private static void BundleReady(AssetBundleCreateRequest __instance, AssetBundle __result)
    {
        // Only requests remembered when they were created are registered. File requests from
        // inside the game data folder or StreamingAssets were never remembered, so the game's own
        // bundles are skipped here.
        try { if (__result != null && creating.TryGetValue(__instance, out var id)) Register(__result); }
        catch (Exception e) { Plugin.Log.LogError(e); }
    }

    private static void AssetLoaded(AssetBundle __instance, UnityEngine.Object __result)
    {
        try { if (IsMod(__instance, out var b)) Mark(__result, b); }
        catch (Exception e) { Plugin.Log.LogError(e); }
    }

    private static void AssetsLoaded(AssetBundle __instance, UnityEngine.Object[] __result)
    {
        try { if (IsMod(__instance, out var b)) Mark(__result, b); }
        catch (Exception e) { Plugin.Log.LogError(e); }
    }

    private static void AssetRequested(AssetBundle __instance, AssetBundleRequest __result)
    {
        try { if (__result != null && IsMod(__instance, out var b)) Remember(loading, __result, b); }
        catch (Exception e) { Plugin.Log.LogError(e); }
    }

    private static void AssetReady(AssetBundleRequest __instance, UnityEngine.Object __result)
    {
        try { if (__instance != null && loading.TryGetValue(__instance, out var id)) Mark(__result, id.Bundle); }
        catch (Exception e) { Plugin.Log.LogError(e); }
    }

    private static void AssetsReady(AssetBundleRequest __instance, UnityEngine.Object[] __result)
    {
        try { if (__instance != null && loading.TryGetValue(__instance, out var id)) Mark(__result, id.Bundle); }
        catch (Exception e) { Plugin.Log.LogError(e); }
    }

    private static bool IsMod(AssetBundle bundle, out int id)
    {
        // A null bundle gives 0, which is never treated as a mod bundle.
        id = bundle == null ? 0 : bundle.GetInstanceID();
        return id != 0 && mods.Contains(id);
    }

    /// <summary>
    /// ConditionalWeakTable allows one value per key, so replacing needs a remove.
    /// </summary>
    private static void Remember<T>(ConditionalWeakTable<T, Id> table, T key, int bundle) where T : class
    {
        // Remove first: Add throws if the key is already present, for instance when the same
        // request object is reported twice.
        table.Remove(key);
        table.Add(key, new Id { Bundle = bundle });
    }

    private static void Mark(object asset, int bundle)
    {
        // A destroyed Unity object is not a C# null but compares equal to null through Unity's
        // operator, so both checks are needed.
        if (asset == null || asset is UnityEngine.Object o && o == null)
        {
            return;
        }

        switch (asset)
        {
            // Arrays are marked item by item through the same checks, so null entries are skipped.
            case UnityEngine.Object[] many:
                foreach (var item in many)
                {
                    Mark(item, bundle);
                }
                return;

            case GameObject g:
                // Walk a hierarchy once. Later loads of the same prefab return at once, even if a
                // different bundle reports it.
                if (!walked.Add(g.GetInstanceID()))
                {
                    return;
                }
                // true includes inactive children, whose materials would otherwise be missed until
                // they were switched on.
                foreach (var r in g.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (var m in r.sharedMaterials)
                    {
                        MarkMaterial(m, bundle);
                    }
                }
                return;

            case Component c:
                // A component is taken to its GameObject, so the whole hierarchy is walked and the
                // walked guard applies.
                Mark(c.gameObject, bundle);
                return;

            case Material m:
                MarkMaterial(m, bundle);
                return;

            case Shader s:
                Attribute(s, bundle);
                return;
        }
    }

    private static void MarkMaterial(Material m, int bundle)
    {
        // seen doubles as the dedupe set. A material is attributed only the first time, and its
        // shader is looked at only then.
        if (m == null || !seen.Add(m.GetInstanceID()))
        {
            return;
        }

        // Any new material asks the sweep to run again, even if its shader is already known.
        NewAssets = true;
        Attribute(m.shader, bundle);
    }

    private static void Attribute(Shader s, int bundle)
    {
        if (s == null)
        {
            return;
        }

        var id = s.GetInstanceID();
        // The first bundle to supply a shader keeps it. A shader met again through another bundle
        // is neither moved nor counted twice.
        if (shaderBundle.ContainsKey(id))
        {
            return;
        }

        // Unity's stand-in for a shader that failed to compile. Not the mod's.
        if (s.name == "Hidden/InternalErrorShader")
        {
            return;
        }

        shaderBundle[id] = bundle;
        // Per-bundle tally: the third new shader from bundle 42 takes its count from 2 to 3.
        shaderCount.TryGetValue(bundle, out var n);
        shaderCount[bundle] = n + 1;
        NewAssets = true;
    }
}
