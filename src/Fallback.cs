using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace CyteNo
{
    // Evrovio's own shaders look for tints, textures and blend settings by name.  Handing
    // the look to different shaders fixes nothing, so every material keeps its own
    // properties and only the shader underneath changes.
    internal static class Fallback
    {
        // Built when needed and rebuilt at most every few seconds when a name is not found,
        // so that a copy which arrives later still takes over.
        private static Dictionary<string, List<Shader>> byName;
        private static float lastRefresh = -100f;
        private static RenderTexture probeTarget;
        private static RenderTexture alphaTarget;
        private static Texture2D probePixels;
        private static Texture2D alphaPixels;
        private static Texture2D clearTexture;
        private static Mesh quad;
        private static Color? backdrop;
        // Materials serving until Evrovio's own shader arrives, with what each one came from.
        private static readonly Dictionary<Material, StandIn> standIns = new Dictionary<Material, StandIn>();
        // Shaders whose support has already been determined, good or bad — re-rendering a
        // sample each time would be far too slow.
        private static readonly Dictionary<int, bool> works = new Dictionary<int, bool>();
        // Shaders known to be Unity's missing-shader placeholder.  The check itself is a
        // native call, so each shader is asked once and the answer kept.
        private static readonly Dictionary<int, bool> errorShaders = new Dictionary<int, bool>();
        // Materials already changed here, and what each was set up to do before, so that
        // later swaps start from the original setup.
        private static readonly HashSet<Material> touched = new HashSet<Material>();
        private static readonly Dictionary<Material, Setup> originals = new Dictionary<Material, Setup>();
        private static Dictionary<string, Material> named = new Dictionary<string, Material>();
        // Materials of the same name already running the game's own shader, whose properties
        // and shader come straight from the game.  Checked once per material set — walking
        // every material every frame cost more than drawing them.
        private static int namedFrom = -1;
        private static readonly Dictionary<string, bool> alphaTests = new Dictionary<string, bool>();
        internal static int Probes;
        internal static int AlphaProbes;
        internal static readonly Stopwatch ProbeTime = new Stopwatch();
        internal static readonly Stopwatch AlphaTime = new Stopwatch();
        private const double SliceMs = 1;
        private const double TestSliceMs = 10;
        private const string Additive = "Legacy Shaders/Particles/Additive";
        private const string AlphaBlended = "Legacy Shaders/Particles/Alpha Blended";
        // The mod's copies of these shaders are also checked for drawing their fallback
        // instead of themselves.
        private static readonly HashSet<string> selfTested = new HashSet<string>
        {
            "Standard", "Autodesk Interactive", "Particles/Standard Unlit"
        };

        private class StandIn
        {
            public string Original;     // what the prefab asks for
            public bool Twin;           // replaced by the game's own material of the same name
            public Shader Used;         // what the material asked for while it waited
        }

        private class Setup
        {
            public string Shader;
            public string[] Keywords;
            public int Queue;
            public int Src = 1;         // _SrcBlend
            public int Dst;             // _DstBlend
            public Color? Color;
            public Color? Tint;
            public bool HadBlendProps;
            public AlphaMode Mode;
        }

        private enum AlphaMode { None, Cutout, Blend }

        private enum Result { Nothing, Moved, Missing }

        // Splits a sweep over frames; a slice in which shaders were test-drawn may run longer.
        private class Slice
        {
            private readonly Stopwatch watch = Stopwatch.StartNew();
            private int draws = Probes + AlphaProbes;

            /// <summary>
            /// The allowance widens from 1 ms to 10 ms once any shader test ran during this slice,
            /// since a single test can exceed the smaller budget.
            /// </summary>
            internal bool Full => watch.Elapsed.TotalMilliseconds > (Probes + AlphaProbes != draws ? TestSliceMs : SliceMs);

            internal void Next()
            {
                watch.Restart();
                draws = Probes + AlphaProbes;
            }
        }

        internal static int LastMoved;

        internal static IEnumerator Sweep()
        {
            int count = 0;
            Slice slice = new Slice();
            Material[] materials = Resources.FindObjectsOfTypeAll<Material>();
            List<Material> missing = null;
            foreach (Material mat in materials)
            {
                if (slice.Full) { yield return null; slice.Next(); }
                switch (Check(mat))
                {
                    case Result.Moved: count++; break;
                    case Result.Missing: if (missing == null) missing = new List<Material>(); missing.Add(mat); break;
                }
            }

            if (missing != null || standIns.Values.Any(v => v.Twin))
            {
                // Name the game's own copies once per material set rather than each frame.
                if (materials.Length != namedFrom)
                {
                    namedFrom = materials.Length;
                    Dictionary<string, Material> map = new Dictionary<string, Material>();
                    foreach (Material mat in materials)
                    {
                        if (slice.Full) { yield return null; slice.Next(); }
                        AddNamed(map, mat);
                    }
                    named = map;
                }
            }
            if (missing != null)
            {
                foreach (Material mat in missing)
                {
                    if (slice.Full) { yield return null; slice.Next(); }
                    // A missing material may have been destroyed or given a shader between frames,
                    // so it is checked again before fixing.
                    try { if (mat != null && mat.shader != null && IsMissing(mat.shader) && FixMissing(mat)) count++; }
                    catch (Exception e) { Plugin.Log.LogError(e); }
                }
            }
            // Stand-ins are checked every sweep in case the game's own shader or material
            // has arrived.
            foreach (KeyValuePair<Material, StandIn> pair in standIns.ToList())
            {
                if (slice.Full) { yield return null; slice.Next(); }
                try { if (Upgrade(pair.Key, pair.Value)) count++; }
                catch (Exception e) { Plugin.Log.LogError(e); }
            }
            LastMoved = count;
        }

        private static Result Check(Material mat)
        {
            try
            {
                if (mat == null) return Result.Nothing;
                Shader shader = mat.shader;
                if (shader == null) return Result.Nothing;
                // A nameless material has nothing to match a twin or a guess against, so it is not
                // queued.
                if (IsMissing(shader)) return string.IsNullOrEmpty(mat.name) ? Result.Nothing : Result.Missing;
                return FixMaterial(mat, shader) ? Result.Moved : Result.Nothing;
            }
            catch (Exception e) { Plugin.Log.LogError(e); return Result.Nothing; }
        }

        private static void AddNamed(Dictionary<string, Material> map, Material mat)
        {
            try
            {
                // Materials changed here no longer show the game's own setup, so they never serve
                // as a twin.
                if (mat == null || mat.shader == null || touched.Contains(mat)) return;
                if (Bundles.IsModMaterial(mat)) return;
                if (!Works(mat.shader)) return;
                string name = mat.name;
                // The first working material of a name wins; later ones with the same name are
                // ignored.
                if (!map.ContainsKey(name)) map[name] = mat;
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }

        // A material whose shader does not draw here takes a working copy of the same
        // shader, or a substitute until such a copy arrives.
        private static bool FixMaterial(Material mat, Shader shader)
        {
            if (Works(shader)) return false;
            string name = shader.name;
            Shader used = Find(name);
            bool standIn = used == null;
            if (standIn)
            {
                // A game material whose shader itself draws fine is left alone.
                if (!Bundles.IsModMaterial(mat) && Proven(shader)) return false;
                used = FindAny(Substitutes(name, OriginalOf(mat)));
            }
            if (used == null) return false;
            Shader applied = Apply(mat, used);
            if (standIn) standIns[mat] = new StandIn { Original = name, Used = applied };
            Plugin.Detail("Material " + mat.name + ": " + name + " -> " + applied.name + (standIn ? " (until the game loads its own copy)" : ""));
            return true;
        }

        // A material whose shader failed to load is replaced by the game's own material of
        // the same name; failing that, by a substitute guessed from its name.
        private static bool FixMissing(Material mat)
        {
            if (string.IsNullOrEmpty(mat.name)) return false;
            Material twin;
            if (named.TryGetValue(mat.name, out twin) && twin != null)
            {
                // The setup is recorded before the twin's properties overwrite it, so
                // OriginalShader still reports the shader asked for.
                OriginalOf(mat);
                CopyTwin(mat, twin);
                Plugin.Detail("Material " + mat.name + ": shader missing -> copied the game's material (" + twin.shader.name + ")");
                return true;
            }
            Shader shader = FindAny(Guess(mat.name), "Standard");
            if (shader == null) return false;
            Shader used = Apply(mat, shader);
            // Twin is set because the lasting fix for a missing shader is the game's material,
            // which Upgrade waits for by name.
            standIns[mat] = new StandIn { Original = mat.name, Twin = true, Used = used };
            Plugin.Detail("Material " + mat.name + ": shader missing -> " + used.name + " (until the game loads its own copy)");
            return true;
        }

        private static bool Upgrade(Material mat, StandIn info)
        {
            if (mat == null || mat.shader != info.Used)
            {
                standIns.Remove(mat);   // replaced or destroyed meanwhile
                return false;
            }
            if (info.Twin)
            {
                Material twin;
                if (!named.TryGetValue(info.Original, out twin) || twin == null) return false;
                CopyTwin(mat, twin);
            }
            else
            {
                Shader shader = Find(info.Original);
                if (shader == null) return false;
                Apply(mat, shader);
            }
            standIns.Remove(mat);
            Plugin.Detail("Material " + mat.name + ": now using the game's " + mat.shader.name);
            return true;
        }

        private static void CopyTwin(Material mat, Material twin)
        {
            mat.shader = twin.shader;
            mat.CopyPropertiesFromMaterial(twin);
            touched.Add(mat);
        }

        private static Setup OriginalOf(Material mat)
        {
            Setup s;
            // Only the first call records the setup; later swaps reuse it instead of reading
            // values this class already changed.
            if (originals.TryGetValue(mat, out s)) return s;
            string shader = mat.shader.name;
            string low = shader.ToLowerInvariant();
            s = new Setup
            {
                Shader = shader,
                Keywords = mat.shaderKeywords ?? new string[0],
                Queue = mat.renderQueue,
                Color = mat.HasProperty("_Color") ? mat.color : null,
                Tint = mat.HasProperty("_TintColor") ? mat.GetColor("_TintColor") : null,
            };
            if (mat.HasProperty("_SrcBlend") && mat.HasProperty("_DstBlend"))
            {
                s.HadBlendProps = true;
                s.Src = Mathf.RoundToInt(mat.GetFloat("_SrcBlend"));
                s.Dst = Mathf.RoundToInt(mat.GetFloat("_DstBlend"));
            }
            else if (low.Contains("transparent") && !low.Contains("cutout"))
            {
                s.Src = 5; s.Dst = 10;   // the property-less shader's own "transparent" is SrcAlpha/OneMinusSrcAlpha
            }
            bool cutout = s.Keywords.Contains("_ALPHATEST_ON")
                || Has(low, "cutout", "groundcover", "grass", "foliage", "leaf", "leaves", "vegetation")
                || Has(mat.name, "leaf", "leaves", "grass", "foliage");
            // A non-zero destination blend means blending; otherwise the keyword and name hints
            // decide between cutout and opaque.
            s.Mode = s.Dst != 0 ? AlphaMode.Blend : cutout ? AlphaMode.Cutout : AlphaMode.None;
            originals[mat] = s;
            return s;
        }

        // The shader a material asked for while it served its own, whichever path saw it first.
        internal static string OriginalShader(Material mat)
        {
            Setup s;
            return mat != null && originals.TryGetValue(mat, out s) ? s.Shader : null;
        }

        private static Shader Apply(Material mat, Shader target)
        {
            Setup original = OriginalOf(mat);
            // The textures are collected before the shader changes, since the new shader may not
            // expose the same property names.
            List<KeyValuePair<string, Texture>> textures = mat.GetTexturePropertyNames()
                .Select(n => new KeyValuePair<string, Texture>(n, mat.GetTexture(n))).Where(p => p.Value != null).ToList();
            Color color = original.Color ?? Color.white;

            // The blend-capable shader is chosen before the keywords and blend settings are
            // applied, so they go onto the shader actually used.
            target = ForBlending(mat, target, original);
            mat.shader = target;
            mat.shaderKeywords = original.Keywords;
            Configure(mat, original);
            // Render with what the material was set up for, not whatever queue was left lying around.
            if (original.Queue > 2500 && mat.renderQueue <= 2500) mat.renderQueue = original.Queue;

            // Anything that ended up without its textures takes the prefab's own.
            if (mat.HasProperty("_MainTex") && mat.GetTexture("_MainTex") == null)
            {
                // The first non-null texture whose property name suggests a colour map is taken;
                // for example a "_BaseMap" fills "_MainTex".
                var kv = textures.FirstOrDefault(p => Has(p.Key, "albedo", "diffuse", "basecolor", "base", "main", "color", "tex"));
                if (kv.Value != null) mat.SetTexture("_MainTex", kv.Value);
            }
            if (mat.HasProperty("_BumpMap") && mat.GetTexture("_BumpMap") == null)
            {
                var kv = textures.FirstOrDefault(p => Has(p.Key, "normal", "bump"));
                if (kv.Value != null) { mat.SetTexture("_BumpMap", kv.Value); mat.EnableKeyword("_NORMALMAP"); }
            }
            if (mat.HasProperty("_Color")) mat.color = color;
            if (mat.HasProperty("_TintColor"))
            {
                // A distortion that replaces its look is meant to show nothing of it.
                if (target.name != original.Shader && Has(original.Shader, "distort")) mat.SetColor("_TintColor", Color.clear);
                else mat.SetColor("_TintColor", original.Tint ?? color * 0.5f);
            }
            touched.Add(mat);
            return target;
        }

        private static void Configure(Material mat, Setup original)
        {
            // Shaders with their own blend controls keep them; otherwise the material is
            // set up as the same kind of blending it was getting before.
            if (original.HadBlendProps || original.Mode == AlphaMode.None || !IsStandardLike(mat.shader)) return;
            bool cutout = original.Mode == AlphaMode.Cutout;
            // Standard's _Mode is 1 for cutout, 3 for premultiplied (source factor One) and 2 for
            // alpha fade.
            SetFloat(mat, "_Mode", cutout ? 1 : original.Src == 1 ? 3 : 2);
            SetFloat(mat, "_SrcBlend", cutout ? 1 : original.Src);
            SetFloat(mat, "_DstBlend", cutout ? 0 : original.Dst);
            SetFloat(mat, "_ZWrite", cutout ? 1 : 0);
            mat.EnableKeyword(cutout ? "_ALPHATEST_ON" : original.Src == 1 ? "_ALPHAPREMULTIPLY_ON" : "_ALPHABLEND_ON");
            // 2450 is the alpha-test queue and 3000 the transparent queue.
            mat.renderQueue = cutout ? 2450 : 3000;
        }

        private static void SetFloat(Material mat, string name, float value)
        {
            if (mat.HasProperty(name)) mat.SetFloat(name, value);
        }

        // A Standard-like shader that cannot see through is replaced by Standard if that
        // can, and a blended material otherwise by a legacy particle shader.
        private static Shader ForBlending(Material mat, Shader target, Setup original)
        {
            if (original.Mode == AlphaMode.None || !IsStandardLike(target)) return target;
            if (HandlesAlpha(target, mat, original)) return target;
            Shader standard = Find("Standard");
            if (standard != null && standard != target && HandlesAlpha(standard, mat, original)) return standard;
            // Cutouts keep their shader since particle shaders would blend them instead of
            // clipping.
            if (original.Mode == AlphaMode.Cutout) return target;
            return FindAny(LegacyParticles(original)) ?? target;
        }

        private static string[] LegacyParticles(Setup original)
            => new[] { original.Dst == 1 ? Additive : AlphaBlended };

        private static bool IsStandardLike(Shader s)
            => s.name.StartsWith("Standard") || s.name == "Autodesk Interactive" || s.name.StartsWith("Particles/Standard");

        private static bool Has(string s, params string[] words)
        {
            s = s.ToLowerInvariant();
            return words.Any(w => s.Contains(w));
        }

        // Shaders to try in place of one that does not draw, best first.
        private static string[] Substitutes(string name, Setup original)
        {
            string low = name.ToLowerInvariant();
            if (low.Contains("distort")) return new[] { Additive };
            // The mod's renamed copies of the particle shaders come first, then a legacy particle
            // shader.
            if (low.StartsWith("particles/standard surface")) return new[] { "Particles/Standard Surface2" }.Concat(ParticlesFor(low, original)).ToArray();
            if (low.StartsWith("particles/standard unlit")) return new[] { "Particles/Standard Unlit2" }.Concat(ParticlesFor(low, original)).ToArray();
            if (low.Contains("particle") || low.Contains("hovl")) return ParticlesFor(low, original);
            if (low.Contains("unlit") && Has(low, "add", "glow", "blend", "transparent")) return ParticlesFor(low, original);
            if (low.Contains("double") || low.Contains("2-sided") || low.Contains("twosided") || low.Contains("two sided")) return new[] { "Standard TwoSided", "Standard" };
            if (low.StartsWith("legacy shaders/") && !low.Contains("transparent")) return new[] { "Legacy Shaders/Diffuse", "Standard" };
            return new[] { "Standard" };
        }

        private static string[] ParticlesFor(string name, Setup original)
        {
            // A material that itself blended keeps its recorded blend type rather than one guessed
            // from the shader name.
            if (original.HadBlendProps && original.Mode == AlphaMode.Blend) return LegacyParticles(original);
            if (name.Contains("blend")) return new[] { AlphaBlended };
            return new[] { name.Contains("add") || name.Contains("glow") ? Additive : AlphaBlended };
        }

        // A shader for a material whose own shader is gone, judged by the material's name.
        private static string Guess(string name)
        {
            if (Has(name, "spark", "fire", "flame", "glow", "ember", "flare", "light", "magic", "beam", "trail")) return Additive;
            if (Has(name, "smoke", "fog", "dust", "blob", "mist", "steam", "splash", "particle", "cloud")) return AlphaBlended;
            return "Standard";
        }

        internal static bool Works(Shader s) => !Bundles.FromNoMetalBundle(s) && Proven(s);

        private static bool IsMissing(Shader s)
        {
            int id = s.GetInstanceID();
            bool missing;
            // The answer is cached per instance id so the name lookup on the native object runs
            // once per shader.
            if (!errorShaders.TryGetValue(id, out missing)) errorShaders[id] = missing = s.name == "Hidden/InternalErrorShader";
            return missing;
        }

        // Whether the shader really draws here: supported, not the placeholder, not pink,
        // and for the mod's copies of a few shaders, not showing their fallback instead.
        private static bool Proven(Shader s)
        {
            int id = s.GetInstanceID();
            bool result;
            if (works.TryGetValue(id, out result)) return result;
            string name = s.name;
            result = s.isSupported && !IsMissing(s);
            // Hidden shaders are never test-drawn; support and the placeholder check alone decide
            // them.
            if (result && !name.StartsWith("Hidden/"))
            {
                if (DrawsPink(s))
                {
                    result = false;
                    Plugin.Log.LogInfo("Shader " + name + " says it runs on Metal but draws pink");
                }
                else if (selfTested.Contains(name) && Bundles.FromMod(s) && SelfTest(s) == false)
                {
                    result = false;
                    Plugin.Log.LogInfo("Shader " + name + " #" + id + " shows its fallback shader instead of itself");
                }
            }
            works[id] = result;
            // Failing shaders are reported, but missing ones are left out since they hold nothing
            // to mark.
            if (!result && !IsMissing(s)) Bundles.Broken(s);
            return result;
        }

        private static bool DrawsPink(Shader s)
        {
            if (probeTarget == null)
            {
                probeTarget = new RenderTexture(4, 4, 24, RenderTextureFormat.ARGB32);
                probePixels = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            }
            ProbeTime.Start(); Probes++;
            Material probe = new Material(s);
            RenderTexture previous = RenderTexture.active;
            try
            {
                // A shader with no passes cannot be blitted, so it is not judged pink here.
                if (probe.passCount == 0) return false;
                RenderTexture.active = probeTarget;
                GL.Clear(true, true, Color.clear);
                Graphics.Blit(Texture2D.whiteTexture, probeTarget, probe, 0);
                // Blit leaves another render target active, so the target is set again before
                // reading it back.
                RenderTexture.active = probeTarget;
                probePixels.ReadPixels(new Rect(0, 0, 4, 4), 0, 0, false);
                Color c = probePixels.GetPixel(2, 2);
                // Unity draws an unusable shader in magenta, so a centre pixel near (1, 0, 1)
                // marks the shader as pink.
                return c.r > 0.9f && c.g < 0.1f && c.b > 0.9f;
            }
            finally
            {
                // The previously active target is restored even when the probe throws, so the
                // game's rendering is not left drawing into the probe.
                RenderTexture.active = previous;
                UnityEngine.Object.Destroy(probe);
                ProbeTime.Stop();
            }
        }

        // The shader set up for plain alpha blending, which it should see through with.
        private static bool? SelfTest(Shader s)
        {
            Material probe = new Material(s);
            try
            {
                probe.EnableKeyword("_ALPHABLEND_ON");
                SetFloat(probe, "_Mode", 2f);
                SetFloat(probe, "_SrcBlend", 5f);
                SetFloat(probe, "_DstBlend", 10f);
                SetFloat(probe, "_ZWrite", 0f);
                return SeesThrough(probe);
            }
            finally { UnityEngine.Object.Destroy(probe); }
        }

        // Whether the shader, set up as the material was, lets the background through.
        // Answers are kept per shader, blend setup and the keywords the shader declares.
        private static bool HandlesAlpha(Shader shader, Material mat, Setup original)
        {
            // The key holds only the keywords the shader declares, so materials differing in
            // unrelated keywords share one answer.
            string key = shader.GetInstanceID() + "|" + original.Mode + "|" + original.Src + "|" + original.Dst + "|" + original.HadBlendProps
                + "|" + string.Join(" ", Declared(shader, original.Keywords).OrderBy(k => k));
            bool result;
            if (alphaTests.TryGetValue(key, out result)) return result;
            // The probe copies the material so the test runs with its textures and values; the
            // material itself is never altered by the test.
            Material probe = new Material(mat);
            try
            {
                probe.shader = shader;
                foreach (string keyword in original.Keywords) probe.EnableKeyword(keyword);
                Configure(probe, original);
                // An undecidable test counts as seeing through, so a shader is only passed over
                // when it is shown not to blend.
                result = SeesThrough(probe) ?? true;
            }
            finally { UnityEngine.Object.Destroy(probe); }
            alphaTests[key] = result;
            if (!result) Plugin.Detail("Shader " + shader.name + " has no see-through variant for " + mat.name);
            return result;
        }

        private static string[] Declared(Shader shader, string[] keywords)
        {
            try
            {
                // Older runtimes lack keyword spaces; on any failure all keywords are kept, which
                // only makes the cache key finer.
                UnityEngine.Rendering.LocalKeywordSpace space = shader.keywordSpace;
                return keywords.Where(k => space.FindKeyword(k).isValid).ToArray();
            }
            catch (Exception) { return keywords; }
        }

        // Draws the material once fully transparent and once opaque over a known background:
        // it sees through when the transparent drawing leaves the background as it was while
        // the opaque one does not.  Null when this cannot be told.
        private static bool? SeesThrough(Material mat)
        {
            AlphaTime.Start(); AlphaProbes++;
            try
            {
                int pass = MainPass(mat);
                if (pass < 0) return null;
                if (alphaTarget == null)
                {
                    alphaTarget = new RenderTexture(8, 8, 24, RenderTextureFormat.ARGB32);
                    alphaPixels = new Texture2D(8, 8, TextureFormat.RGBA32, false);
                    clearTexture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    // Sixteen texels for the 4x4 texture, all white with zero alpha.
                    clearTexture.SetPixels(Enumerable.Repeat(new Color(1f, 1f, 1f, 0f), 16).ToArray());
                    clearTexture.Apply();
                }
                // The first call draws nothing, so the backdrop is read once from the cleared
                // target and reused by every later test.
                if (backdrop == null) backdrop = DrawAndRead(null, 0);   // what the cleared target shows
                if (backdrop == null) return null;
                Prepare(mat, true);
                Color? transparent = DrawAndRead(mat, pass);
                Prepare(mat, false);
                Color? solid = DrawAndRead(mat, pass);
                // If even the opaque drawing leaves the backdrop as it was, the pass draws nothing
                // visible and transparency cannot be judged, so the answer is null.
                if (transparent == null || solid == null || Near(solid.Value, backdrop.Value)) return null;
                return Near(transparent.Value, backdrop.Value);
            }
            catch (Exception e) { Plugin.Log.LogWarning("See-through test failed: " + e.Message); return null; }
            finally { AlphaTime.Stop(); }
        }

        private static void Prepare(Material mat, bool transparent)
        {
            // Transparent means white with zero alpha; opaque means plain white, so only alpha
            // differs between the two drawings.
            Color unlit = transparent ? new Color(1f, 1f, 1f, 0f) : Color.white;
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", transparent ? clearTexture : Texture2D.whiteTexture);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", unlit);
            if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", unlit);
            // Emission, specular, gloss and metallic are zeroed so light or reflections cannot
            // colour a fully transparent drawing.
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
            if (mat.HasProperty("_SpecColor")) mat.SetColor("_SpecColor", Color.black);
            SetFloat(mat, "_Glossiness", 0f);
            SetFloat(mat, "_GlossMapScale", 0f);
            SetFloat(mat, "_Metallic", 0f);
        }

        private static Color? DrawAndRead(Material mat, int pass)
        {
            RenderTexture previous = RenderTexture.active;
            try
            {
                RenderTexture.active = alphaTarget;
                // The backdrop is a colour no probe setup produces by itself, so a drawn result is
                // told apart from an untouched one.
                GL.Clear(true, true, new Color(0.25f, 0.75f, 0.25f, 1f));
                if (mat != null)
                {
                    GL.PushMatrix();
                    GL.LoadOrtho();
                    bool drawn = mat.SetPass(pass);
                    if (drawn) Graphics.DrawMeshNow(Quad(), Matrix4x4.identity);
                    GL.PopMatrix();
                    if (!drawn) return null;
                }
                alphaPixels.ReadPixels(new Rect(0, 0, 8, 8), 0, 0, false);
                return alphaPixels.GetPixel(4, 4);
            }
            finally { RenderTexture.active = previous; }
        }

        /// <summary>
        /// Summed channel difference below 0.08, for example 0.25/0.75/0.25 against 0.27/0.73/0.26
        /// gives 0.05 and counts as near.
        /// </summary>
        private static bool Near(Color a, Color b) => Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) < 0.08f;

        private static Mesh Quad()
        {
            if (quad != null) return quad;
            quad = new Mesh();
            quad.vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(1f, 1f, 0f), new Vector3(1f, 0f, 0f) };
            quad.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
            quad.normals = Enumerable.Repeat(new Vector3(0f, 0f, -1f), 4).ToArray();
            quad.tangents = Enumerable.Repeat(new Vector4(1f, 0f, 0f, 1f), 4).ToArray();
            quad.colors = Enumerable.Repeat(Color.white, 4).ToArray();
            // The second pair of triangles repeats the first with reversed winding, so the quad
            // draws whichever way the shader culls.
            quad.triangles = new[] { 0, 1, 2, 0, 2, 3, 0, 2, 1, 0, 3, 2 };
            return quad;
        }

        // Works out which pass draws the material's own colour from what the shader itself
        // declares, falling back to the light-independent pass for hand-written shaders.
        private static int MainPass(Material mat)
        {
            int simplest = -1;
            for (int i = 0; i < mat.passCount; i++)
            {
                string name = (mat.GetPassName(i) ?? "").ToUpperInvariant();
                // Passes for shadows, lightmapping, editor picking, deferred or depth output do
                // not show the material's colour and are skipped.
                if (new[] { "SHADOW", "META", "SCENE", "PICKING", "DEFERRED", "DELTA", "MOTION", "DEPTH" }.Any(name.Contains)) continue;
                string mode;
                try { mode = (mat.shader.FindPassTagValue(i, new UnityEngine.Rendering.ShaderTagId("LightMode")).name ?? "").ToUpperInvariant(); }
                catch (Exception) { mode = ""; }
                // A forward base pass is taken at once; otherwise the last pass with no light
                // mode, Always or SRPDefaultUnlit is used, and -1 when none exists.
                if (mode == "FORWARDBASE") return i;
                if (mode == "" || mode == "ALWAYS" || mode == "SRPDEFAULTUNLIT") simplest = i;
            }
            return simplest;
        }

        // ---- lookups ----

        private static Shader Find(string name)
        {
            Shader s = Pick(name);
            // A name not found triggers a rescan at most every 5 seconds, so repeated misses stay
            // cheap.
            if (s == null && Time.realtimeSinceStartup - lastRefresh > 5f) { Refresh(); s = Pick(name); }
            return s;
        }

        private static Shader FindAny(params string[] names)
        {
            foreach (string name in names) { Shader s = Find(name); if (s != null) return s; }
            return null;
        }

        private static Shader Pick(string name)
        {
            List<Shader> list;
            if (byName == null || !byName.TryGetValue(name, out list)) return null;
            // Prefer the game's own copy when it works, then the mod's; copies that fail
            // their test are skipped.
            return list.FirstOrDefault(s => s != null && !Bundles.FromMod(s) && Works(s)) ?? list.FirstOrDefault(s => s != null && Works(s));
        }

        private static void Refresh()
        {
            lastRefresh = Time.realtimeSinceStartup;
            byName = new Dictionary<string, List<Shader>>();
            foreach (Shader s in Resources.FindObjectsOfTypeAll<Shader>())
            {
                if (s == null) continue;
                List<Shader> list;
                if (!byName.TryGetValue(s.name, out list)) byName[s.name] = list = new List<Shader>();
                list.Add(s);
            }
        }

        // Which shader goes where, for diagnosing what misses.
        internal static void Audit(string path)
        {
            Dictionary<Shader, List<string>> usage = new Dictionary<Shader, List<string>>();
            foreach (Material mat in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (mat == null || mat.shader == null) continue;
                List<string> names;
                if (!usage.TryGetValue(mat.shader, out names)) usage[mat.shader] = names = new List<string>();
                names.Add(mat.name);
            }
            var build = new StringBuilder();
            build.AppendLine(Bundles.Describe());
            foreach (var kv in usage.OrderBy(p => p.Key.name))
            {
                Shader s = kv.Key;
                string source = Bundles.FromMod(s) ? "mod" : "game";
                build.AppendLine(s.name + "\t#" + s.GetInstanceID() + "\t" + source
                    + "\tisSupported=" + s.isSupported + "\t" + State(s)
                    + "\t" + kv.Value.Count + " materials: " + string.Join(", ", kv.Value.Take(6)));
            }
            // What is on screen now, so it is clear what is actually missing.
            build.AppendLine();
            // Only renderers in loaded scenes are listed, and only materials whose shader is not
            // known to work.
            foreach (Renderer r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                foreach (Material mat in r.sharedMaterials)
                {
                    if (mat == null || mat.shader == null) continue;
                    string state = State(mat.shader);
                    if (state != "works") build.AppendLine("ON SCREEN\t" + PathOf(r.transform) + "\t" + r.GetType().Name + "\t" + mat.name + "\t" + mat.shader.name + "\t" + state);
                }
            }
            File.WriteAllText(path, build.ToString());
        }

        internal static string State(Shader s)
        {
            if (IsMissing(s)) return "MISSING";
            bool works;
            if (!Fallback.works.TryGetValue(s.GetInstanceID(), out works)) return "untested";
            // A shader that draws but comes from a bundle without Metal code is still reported
            // broken.
            return works ? (Bundles.FromNoMetalBundle(s) ? "BROKEN (mod copy, no Metal)" : "works") : "BROKEN";
        }

        private static string PathOf(Transform t)
        {
            string value = t.name;
            while ((t = t.parent) != null) value = t.name + "/" + value;
            return value;
        }
    }
}
