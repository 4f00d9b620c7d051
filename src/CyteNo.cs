/*
 * Swaps mod asset bundles for converted copies from the cache folder and sweeps the scene for
 * materials to move to a working shader, but only on Metal. Harmony prefixes on AssetBundle's
 * stream and memory loaders hash the incoming bytes and, when a file with that hash exists, hand
 * Unity the cached bytes instead. Update drives two things each frame: the snapshot key or trigger
 * file, and a timer that starts Fallback.Sweep as a coroutine. The sweep repeats with a back-off
 * that grows while nothing is found. Scene loads and new bundle assets cut that wait short.
 * Diagnostics go to snapshot.txt and audit.txt in the same cache folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace CyteNo
{
    [BepInPlugin("CyteNo", "CyteNo", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        /// <summary>
        /// Set once in Awake and read by Lookup, HasConvertedBundles and Snapshot, so Awake must
        /// run before any of them.
        /// </summary>
        internal static string CacheDir;

        /// <summary>
        /// Real-time seconds since startup at which the next sweep may begin; the first sweep waits
        /// at least 5 s.
        /// </summary>
        private float nextSweep = 5f;
        /// <summary>
        /// Wait between sweeps in seconds: it resets to 10 after a sweep that moved something and
        /// doubles up to 60 otherwise.
        /// </summary>
        private float interval = 10f;
        private Coroutine sweep;
        /// <summary>
        /// Frame count of the sweep's latest step, which Update uses to decide whether a sweep has
        /// stalled.
        /// </summary>
        private int lastStep;
        private bool sweeping;
        /// <summary>
        /// Set by the sceneLoaded event and consumed in Update.
        /// </summary>
        private bool sceneLoaded;

        void Awake()
        {
            Log = Logger;
            // If HOME is unset, the empty prefix leaves a relative path "Library/Caches/CyteNo".
            CacheDir = Path.Combine(
                Environment.GetEnvironmentVariable("HOME") ?? "",
                "Library/Caches/CyteNo");

            var enabled = Config.Bind("General", "Enabled", true,
                "Turn the plugin off without uninstalling it").Value;
            logEachMaterial = Config.Bind("Diagnostics", "LogEachMaterial", false,
                "Write a line to the BepInEx log for every material moved to another shader").Value;
            var key = Config.Bind("Diagnostics", "SnapshotKey", KeyCode.F8,
                "Writes snapshot.txt and audit.txt in ~/Library/Caches/CyteNo, " +
                "listing what is on screen and the shader each material really uses").Value;

            var api = SystemInfo.graphicsDeviceType;

            if (!enabled || api != GraphicsDeviceType.Metal)
            {
                Log.LogInfo(enabled
                    ? $"Graphics API is {api}, not Metal, so mod shaders already work here: staying idle"
                    : "Turned off in the config");
                // Disabling the behaviour stops Unity calling Update, and OnApplicationQuit checks
                // the same flag, so nothing below is set up.
                base.enabled = false;
                return;
            }

            try { Directory.CreateDirectory(CacheDir); }
            catch (Exception e) { Log.LogWarning("Could not create the cache folder: " + e.Message); }

            var harmony = new Harmony("CyteNo");

            // Hooks are only installed when at least one converted bundle exists, so loads pay no
            // hashing cost otherwise.
            if (HasConvertedBundles())
            {
                Patch(harmony, "LoadFromStreamInternal", nameof(StreamPrefix));
                Patch(harmony, "LoadFromStreamAsyncInternal", nameof(StreamPrefix));
                Patch(harmony, "LoadFromMemory_Internal", nameof(MemoryPrefix));
                Patch(harmony, "LoadFromMemoryAsync_Internal", nameof(MemoryPrefix));
            }
            else
            {
                Log.LogDebug("No converted bundles in the cache folder, so mod bundles load unchanged");
            }

            Bundles.Patch(harmony);

            Snapshot.Init(key);

            Log.LogDebug("Cache folder: " + CacheDir);

            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        }

        /// <summary>
        /// Read by Detail; set in Awake from the LogEachMaterial setting.
        /// </summary>
        private static bool logEachMaterial;

        internal static void Detail(string message)
        {
            if (logEachMaterial) Log.LogInfo(message);
            else Log.LogDebug(message);
        }

        static bool HasConvertedBundles()
        {
            try
            {
                return Directory.Exists(CacheDir) && Directory.GetFiles(CacheDir, "*.bundle").Length > 0;
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not look for converted bundles: " + e.Message);
                // On an error the hooks are installed anyway, so a working cache is not skipped.
                return true;
            }
        }

        void Update()
        {
            Snapshot.Update();

            if (sweeping)
            {
                // A sweep in progress blocks new ones until it has gone 600 frames without a step.
                if (Time.frameCount - lastStep < 600) return;

                // The sweep has not advanced for 600 frames, so it is treated as stuck
                // and stopped.
                if (sweep != null) StopCoroutine(sweep);
                sweeping = false;
            }

            // A scene change or an asset bundle arriving means new materials can show
            // up, so check soon rather than waiting out the current back-off.
            if (sceneLoaded || Bundles.NewAssets)
            {
                // Min keeps an earlier deadline. For example, at 100 s with nextSweep at 140, a
                // scene load moves it to 102 and a bundle alone to 103.
                nextSweep = Mathf.Min(nextSweep, Time.realtimeSinceStartup + (sceneLoaded ? 2f : 3f));
                interval = 10f;
                sceneLoaded = false;
                Bundles.NewAssets = false;
            }

            if (Time.realtimeSinceStartup < nextSweep) return;
            // When nextSweep has passed, a sweep starts here. This includes the frame a stuck
            // sweep was stopped, since its deadline was already reached when it began.
            sweep = StartCoroutine(RunSweep());
        }

        // Runs the sweep one step per frame and times the work it does.
        IEnumerator RunSweep()
        {
            // StartCoroutine runs this far at once, so sweeping is true before the next Update.
            sweeping = true;
            lastStep = Time.frameCount;
            try
            {
                // Runs only around MoveNext, so it counts work time and not the frames spent
                // waiting between steps.
                var busy = new System.Diagnostics.Stopwatch();
                int frames = 0;
                // Fallback's counters are cumulative, so they are taken before the sweep and the
                // differences are logged after it.
                int probes = Fallback.Probes, alphaProbes = Fallback.AlphaProbes;
                long probeMs = Fallback.ProbeTime.ElapsedMilliseconds, alphaMs = Fallback.AlphaTime.ElapsedMilliseconds;

                var steps = Fallback.Sweep();
                while (true)
                {
                    busy.Start();
                    bool more;
                    // A throwing step ends the sweep as if it had finished, so the interval and
                    // logs below are still updated.
                    try { more = steps.MoveNext(); }
                    catch (Exception e)
                    {
                        Log.LogError(e);
                        more = false;
                    }
                    busy.Stop();
                    frames++;
                    lastStep = Time.frameCount;
                    if (!more) break;
                    yield return null;
                }

                var moved = Fallback.LastMoved;
                // With nothing moved the wait grows 10, 20, 40, 60, 60 seconds.
                interval = moved > 0 ? 10f : Mathf.Min(interval * 2f, 60f);
                nextSweep = Time.realtimeSinceStartup + interval;

                if (moved > 0)
                    Log.LogInfo($"Moved {moved} materials to a working shader ({busy.ElapsedMilliseconds} ms of work over {frames} frames)");
                else
                    Log.LogDebug($"Sweep: nothing to move ({busy.ElapsedMilliseconds} ms of work over {frames} frames)");
                if (Fallback.Probes > probes || Fallback.AlphaProbes > alphaProbes)
                    Log.LogInfo($"Test-drew {Fallback.Probes - probes} shaders ({Fallback.ProbeTime.ElapsedMilliseconds - probeMs} ms) " +
                                $"and {Fallback.AlphaProbes - alphaProbes} see-through setups ({Fallback.AlphaTime.ElapsedMilliseconds - alphaMs} ms)");
            }
            finally
            {
                // Cleared even after an exception so the next sweep can start.
                sweeping = false;
            }
        }

        void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            sceneLoaded = true;
        }

        void OnApplicationQuit()
        {
            // Skips the audit when Awake disabled the plugin.
            if (!enabled) return;
            try { Fallback.Audit(Path.Combine(CacheDir, "audit.txt")); }
            catch (Exception e) { Log.LogError(e); }
        }

        private static void Patch(Harmony harmony, string target, string prefix)
        {
            // AccessTools finds the method by name, private members included. A name missing from
            // this Unity version is logged and skipped, not fatal.
            var original = AccessTools.Method(typeof(AssetBundle), target);
            if (original == null) { Log.LogWarning("Not found: AssetBundle." + target); return; }
            // Harmony binds prefix parameters by name, so StreamPrefix and MemoryPrefix must keep
            // the names stream and binary.
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(Plugin), prefix));
            Log.LogDebug("Hooked AssetBundle." + target);
        }

        // Returns the converted copy when there is one, null when the original
        // should load untouched.
        internal static byte[] Lookup(byte[] original)
        {
            // The key is the 64-character lowercase hex SHA-256 of the whole bundle, so a
            // converted copy matches only byte-identical input.
            string key;
            using (var sha = SHA256.Create())
                key = BitConverter.ToString(sha.ComputeHash(original))
                                  .Replace("-", "").ToLowerInvariant();

            var path = Path.Combine(CacheDir, key + ".bundle");
            if (!File.Exists(path))
            {
                // Only the first 12 hex characters are logged, enough to tell bundles apart.
                Log.LogDebug("No converted copy for bundle " + key.Substring(0, 12));
                return null;
            }

            Log.LogInfo("Using converted bundle " + key.Substring(0, 12));
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// Returns void, so the original loader always runs, with either the original stream or the
        /// cached copy.
        /// </summary>
        static void StreamPrefix(ref Stream stream)
        {
            try
            {
                // A non-seekable stream can't be rewound after hashing, so it is left alone.
                if (stream == null || !stream.CanRead || !stream.CanSeek) return;

                // Only the bytes from the current position onward are hashed, matching what the
                // loader would read.
                long start = stream.Position;
                var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                // Rewinding leaves the stream where the loader expects it when no converted copy
                // is found.
                stream.Position = start;

                var bytes = Lookup(buffer.ToArray());
                // Replaces the caller's stream through the ref parameter. The original stream
                // object is not closed here.
                if (bytes != null) stream = new MemoryStream(bytes, writable: false);
            }
            catch (Exception e) { Log.LogError(e); }
        }

        static void MemoryPrefix(ref byte[] binary)
        {
            try
            {
                if (binary == null) return;
                var bytes = Lookup(binary);
                // Swaps the array the loader receives.
                if (bytes != null) binary = bytes;
            }
            catch (Exception e) { Log.LogError(e); }
        }
    }

    // The snapshot key, or a file named "snapshot" in the cache folder, writes every
    // renderer that is visible or close by, plus the shader state of its materials,
    // to snapshot.txt in the cache folder.
    static class Snapshot
    {
        const float Radius = 40f;
        /// <summary>
        /// Caps the listed renderers; the rest are counted but not written.
        /// </summary>
        const int MaxRenderers = 3000;

        static KeyCode key = KeyCode.F8;
        /// <summary>
        /// Built on first use by KeyCheck and then reused every frame.
        /// </summary>
        static Func<bool> pressed;
        /// <summary>
        /// Real-time seconds of the next check for the trigger file.
        /// </summary>
        static float nextFileCheck;

        internal static void Init(KeyCode snapshotKey)
        {
            key = snapshotKey;
            // Cleared so the check is rebuilt for the new key.
            pressed = null;
        }

        internal static void Update()
        {
            try
            {
                bool take = KeyDown();

                // A file named "snapshot" in the cache folder takes a snapshot too;
                // it is looked for every two seconds.
                if (!take && Time.realtimeSinceStartup >= nextFileCheck)
                {
                    // The file is only looked for when the key was not pressed.
                    nextFileCheck = Time.realtimeSinceStartup + 2f;
                    var trigger = Path.Combine(Plugin.CacheDir, "snapshot");
                    // Deleting the file first makes each file trigger a single snapshot.
                    if (File.Exists(trigger)) { File.Delete(trigger); take = true; }
                }

                if (take) Write();
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }

        static bool KeyDown()
        {
            // KeyCode.None turns the key off; the trigger file still works.
            if (key == KeyCode.None) return false;
            if (pressed == null) pressed = KeyCheck();
            try { return pressed(); }
            catch (Exception e)
            {
                // A key read that throws is turned off for the rest of the session.
                Plugin.Log.LogWarning($"Snapshot key {key} disabled: {e.Message}");
                pressed = () => false;
                return false;
            }
        }

        // Tries the legacy input manager first, then the Input System package
        // through reflection.
        static Func<bool> KeyCheck()
        {
            // The probe call is made first because the legacy Input class throws when only the
            // Input System is active, which drops through to the reflection path.
            try { Input.GetKeyDown(key); return () => Input.GetKeyDown(key); }
            catch (Exception) { }

            try
            {
                var type = Type.GetType("UnityEngine.InputSystem.Keyboard, Unity.InputSystem", true);
                var current = type.GetProperty("current", BindingFlags.Public | BindingFlags.Static);
                var name = key.ToString();
                // The property name is built from the KeyCode name with a lowercase first letter,
                // e.g. F8 gives "f8Key". An unknown name leaves control null, and the next line's
                // throw is caught below.
                var control = type.GetProperty(char.ToLowerInvariant(name[0]) + name.Substring(1) + "Key",
                                               BindingFlags.Public | BindingFlags.Instance);
                var down = control.PropertyType.GetProperty("wasPressedThisFrame",
                                                            BindingFlags.Public | BindingFlags.Instance);
                if (current == null || down == null) throw new MissingMemberException("Keyboard." + name);
                return () =>
                {
                    var kb = current.GetValue(null, null);
                    // Keyboard.current is read every call because it can be null, for example with
                    // no keyboard, and then the key counts as not pressed.
                    return kb != null && (bool)down.GetValue(control.GetValue(kb, null), null);
                };
            }
            catch (Exception) { }

            Plugin.Log.LogWarning($"Snapshot key {key} is not available; create a file named \"snapshot\" in {Plugin.CacheDir} instead");
            return () => false;
        }

        static void Write()
        {
            var path = Path.Combine(Plugin.CacheDir, "snapshot.txt");
            var cam = Camera.main;
            // Without a camera, distances are measured from the world origin and only visible
            // renderers are kept.
            var origin = cam != null ? cam.transform.position : Vector3.zero;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"CyteNo {Version()} snapshot at {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine(cam != null ? $"Camera {cam.name} at {origin}" : "No main camera, listing visible renderers only");
            sb.AppendLine(Bundles.Describe());

            // Renderers are kept if visible or, with a camera, within 40 m, and sorted nearest
            // first.
            var all = UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None)
                .Where(r => r != null)
                .Select(r => new KeyValuePair<Renderer, float>(r, Vector3.Distance(origin, r.bounds.center)))
                .Where(p => p.Key.isVisible || (cam != null && p.Value <= Radius))
                .OrderBy(p => p.Value)
                .ToList();

            // For example, 3500 matches give count 3000 and the header notes that the nearest 3000
            // are listed.
            int count = Math.Min(all.Count, MaxRenderers);
            sb.AppendLine($"{all.Count} renderers visible or within {Radius} m" +
                          (all.Count > count ? $", nearest {count} listed" : ""));
            sb.AppendLine();

            foreach (var pair in all.Take(count))
            {
                // A renderer that throws gets an error line, and the rest are still written.
                try { Append(sb, pair.Key, pair.Value); }
                catch (Exception e) { sb.AppendLine("    (could not read this renderer: " + e.Message + ")"); }
            }

            File.WriteAllText(path, sb.ToString());
            Plugin.Log.LogInfo($"Saved a snapshot of {count} renderers to {path}");

            // The audit is refreshed with each snapshot as well as at quit.
            try { Fallback.Audit(Path.Combine(Plugin.CacheDir, "audit.txt")); }
            catch (Exception e) { Plugin.Log.LogError(e); }

            Show($"CyteNo: snapshot saved ({count} objects)");
        }

        static void Append(System.Text.StringBuilder sb, Renderer r, float distance)
        {
            // Distance is right-aligned to 7 characters with one decimal.
            var line = $"{distance,7:0.0} m  {PathOf(r.transform)}  {r.GetType().Name}  enabled={r.enabled}";
            if (r is ParticleSystemRenderer)
            {
                var ps = r.GetComponent<ParticleSystem>();
                if (ps != null) line += $"  playing={ps.isPlaying} particles={ps.particleCount}";
            }
            sb.AppendLine(line);

            // sharedMaterials is read so the listing does not create per-renderer material copies.
            foreach (var m in r.sharedMaterials)
                sb.AppendLine("    " + Describe(m));
        }

        static string Describe(Material mat)
        {
            if (mat == null) return "(no material)";
            var sb = new System.Text.StringBuilder(mat.name);

            var sh = mat.shader;
            if (sh == null) return sb.Append("  shader=(none)").ToString();

            // Includes the instance ID so two shaders with the same name can be told apart.
            sb.Append($"  shader={sh.name} #{sh.GetInstanceID()} {Fallback.State(sh)}");
            if (Bundles.FromMod(sh)) sb.Append(" mod copy");

            // Appended only when Fallback returns a previous shader for this material.
            var original = Fallback.OriginalShader(mat);
            if (original != null) sb.Append("  was " + original);

            sb.Append($"  queue={mat.renderQueue}");
            var keywords = mat.shaderKeywords;
            if (keywords != null && keywords.Length > 0) sb.Append("  kw=" + string.Join(" ", keywords));

            // Blend factors are written only when both properties exist.
            if (mat.HasProperty("_SrcBlend") && mat.HasProperty("_DstBlend"))
                sb.Append($"  blend={mat.GetFloat("_SrcBlend")}/{mat.GetFloat("_DstBlend")}");
            if (mat.HasProperty("_Color")) sb.Append($"  color={mat.GetColor("_Color")}");
            if (mat.HasProperty("_TintColor")) sb.Append($"  tint={mat.GetColor("_TintColor")}");
            if (mat.HasProperty("_MainTex"))
            {
                var tex = mat.GetTexture("_MainTex");
                sb.Append("  tex=" + (tex != null ? tex.name : "none"));
            }
            return sb.ToString();
        }

        static string PathOf(Transform t)
        {
            // Walks up to the root, prefixing each parent, e.g. Root/Arm/Hand.
            string path = t.name;
            while ((t = t.parent) != null) path = t.name + "/" + path;
            return path;
        }

        static string Version()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(typeof(Plugin), typeof(BepInPlugin));
            // Reads the version from the plugin's own attribute, e.g. "1.0.0".
            return info != null ? info.Version.ToString() : "?";
        }

        // Calling the message display by reflection keeps the plugin independent of
        // the game's assembly at compile time.
        static void Show(string text)
        {
            try
            {
                // Looks up the HUD type by name among loaded assemblies; any failure just means no
                // message is shown.
                var hudType = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => a.GetName().Name == "assembly_valheim")
                    .Select(a => a.GetType("MessageHud")).FirstOrDefault(t => t != null);
                if (hudType == null) return;

                // Accepts the instance as either a static property or a static field.
                object hud = hudType.GetProperty("instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
                          ?.GetValue(null, null)
                          ?? hudType.GetField("instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
                          ?.GetValue(null);
                if (hud == null) return;

                // Matched by shape, not by exact signature: an enum first, a string second and any
                // further parameters after them.
                var show = hudType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == "ShowMessage"
                        && m.GetParameters().Length >= 2
                        && m.GetParameters()[0].ParameterType.IsEnum
                        && m.GetParameters()[1].ParameterType == typeof(string));
                if (show == null) return;

                var ps = show.GetParameters();
                var args = new object[ps.Length];
                // Enum.Parse throws if the enum has no TopLeft member; the catch below logs that
                // at debug level.
                args[0] = Enum.Parse(ps[0].ParameterType, "TopLeft");
                args[1] = text;
                for (int i = 2; i < ps.Length; i++)
                {
                    var type = ps[i].ParameterType;
                    // Extra parameters take their declared defaults, a zero value for value types
                    // without one, and enum defaults are converted from their stored number to the
                    // enum type.
                    object value = ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
                    if (value == null && type.IsValueType) value = Activator.CreateInstance(type);
                    else if (value != null && type.IsEnum && !type.IsInstanceOfType(value))
                        value = Enum.ToObject(type, value);
                    args[i] = value;
                }
                show.Invoke(hud, args);
            }
            catch (Exception e) { Plugin.Log.LogDebug("Could not show the snapshot message: " + e.Message); }
        }
    }
}
