// Stand-in for the Unity engine (assembly UnityEngine), not Unity itself: asset bundles. A bundle's
// bytes are UTF-8 text in the format that README.md describes, and every load makes new objects
// from them. Each load goes through the internal method of the name that CyteNo hooks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        Object[] assets;

        public static AssetBundle LoadFromFile(string path) => LoadFromFile_Internal(path);
        public static AssetBundle LoadFromMemory(byte[] binary) => LoadFromMemory_Internal(binary);
        public static AssetBundle LoadFromStream(Stream stream) => LoadFromStreamInternal(stream);
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => LoadFromFileAsync_Internal(path);
        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary) => LoadFromMemoryAsync_Internal(binary);
        public static AssetBundleCreateRequest LoadFromStreamAsync(Stream stream) => LoadFromStreamAsyncInternal(stream);

        public Object LoadAsset(string name) => LoadAsset_Internal(name, typeof(Object));
        public Object[] LoadAllAssets() => LoadAssetWithSubAssets_Internal("", typeof(Object));
        public AssetBundleRequest LoadAssetAsync(string name) => LoadAssetAsync_Internal(name, typeof(Object));
        public AssetBundleRequest LoadAllAssetsAsync() => LoadAssetWithSubAssetsAsync_Internal("", typeof(Object));

        /// <summary>
        /// A missing or unreadable file throws from File.ReadAllBytes here. Unity's LoadFromFile
        /// logs an error and returns null instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static AssetBundle LoadFromFile_Internal(string path) => Read(File.ReadAllBytes(path));

        [MethodImpl(MethodImplOptions.NoInlining)]
        static AssetBundle LoadFromMemory_Internal(byte[] binary) => Read(binary);

        [MethodImpl(MethodImplOptions.NoInlining)]
        static AssetBundle LoadFromStreamInternal(Stream stream) => Read(Bytes(stream));

        /// <summary>
        /// The request already holds the finished bundle when it is returned. Unity loads it over
        /// later frames, though reading assetBundle early makes the load finish at once.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static AssetBundleCreateRequest LoadFromFileAsync_Internal(string path) => new AssetBundleCreateRequest(Read(File.ReadAllBytes(path)));

        [MethodImpl(MethodImplOptions.NoInlining)]
        static AssetBundleCreateRequest LoadFromMemoryAsync_Internal(byte[] binary) => new AssetBundleCreateRequest(Read(binary));

        [MethodImpl(MethodImplOptions.NoInlining)]
        static AssetBundleCreateRequest LoadFromStreamAsyncInternal(Stream stream) => new AssetBundleCreateRequest(Read(Bytes(stream)));

        [MethodImpl(MethodImplOptions.NoInlining)]
        Object LoadAsset_Internal(string name, Type type) => Find(name, type).FirstOrDefault();

        [MethodImpl(MethodImplOptions.NoInlining)]
        Object[] LoadAssetWithSubAssets_Internal(string name, Type type) => Find(name, type);

        [MethodImpl(MethodImplOptions.NoInlining)]
        AssetBundleRequest LoadAssetAsync_Internal(string name, Type type) => new AssetBundleRequest(Find(name, type).Take(1).ToArray());

        [MethodImpl(MethodImplOptions.NoInlining)]
        AssetBundleRequest LoadAssetWithSubAssetsAsync_Internal(string name, Type type) => new AssetBundleRequest(Find(name, type));

        // An empty name stands for every asset.
        Object[] Find(string name, Type type) =>
            assets.Where(a => type.IsInstanceOfType(a) && (name.Length == 0 || a.name == name)).ToArray();

        /// <summary>
        /// The whole stream is copied at once and isn't read again, and it need not be seekable.
        /// Unity needs a readable, seekable stream and reads from it for as long as the bundle
        /// stays loaded.
        /// </summary>
        static byte[] Bytes(Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }

        // One line a statement: a word, then its arguments. Names may hold spaces; names that the
        // bundle refers to are looked up once all of it is read.
        static AssetBundle Read(byte[] bytes)
        {
            // Each call makes a new bundle and new assets, so the same bundle can load again while
            // the first copy is still loaded. Unity refuses a second load of a bundle that is
            // already loaded, logs an error and returns null.
            var bundle = new AssetBundle();
            var assets = new List<Object>();
            var links = new List<Action>();
            Shader shader = null;
            Material material = null;
            GameObject root = null, current = null;
            int number = 0;
            foreach (var raw in Encoding.UTF8.GetString(bytes).Split('\n'))
            {
                number++;
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                int space = line.IndexOf(' ');
                string word = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1).Trim();
                var args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    switch (word)
                    {
                        case "bundle": bundle.name = rest; break;
                        case "shader": assets.Add(shader = new Shader { name = rest }); material = null; break;
                        case "api": foreach (var api in args) shader.apis.Add(Enum.Parse<GraphicsDeviceType>(api)); break;
                        case "pass": shader.passes.Add((args[0], args.Length > 1 ? args[1] : "")); break;
                        case "blend": shader.blend = new[] { args[0], args[1] }; break;
                        case "material": assets.Add(material = new Material(Shader.Error) { name = rest }); shader = null; break;
                        case "uses":
                            var m = material;
                            links.Add(() => m.shader = assets.OfType<Shader>().FirstOrDefault(s => s.name == rest)
                                ?? Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == rest) ?? Shader.Error);
                            break;
                        case "float":
                            if (material != null) material.SetFloat(args[0], Number(args[1]));
                            else shader.properties[args[0]] = Number(args[1]);
                            break;
                        case "color":
                            if (material != null) material.SetColor(args[0], Rgba(args, 1));
                            else shader.properties[args[0]] = Rgba(args, 1);
                            break;
                        case "texture":
                            var target = material;
                            var image = string.Join(" ", args.Skip(1));
                            if (target != null) links.Add(() => target.SetTexture(args[0], assets.OfType<Texture>().FirstOrDefault(t => t.name == image)));
                            else shader.properties[args[0]] = null;
                            break;
                        case "keywords":
                            foreach (var keyword in args)
                                if (material != null) material.EnableKeyword(keyword);
                                else shader.keywords.Add(keyword);
                            break;
                        case "queue":
                            if (material != null) material.renderQueue = int.Parse(args[0]);
                            else shader.queue = int.Parse(args[0]);
                            break;
                        case "image":
                            assets.Add(new Texture2D(1, 1, TextureFormat.RGBA32, false)
                                { name = string.Join(" ", args.SkipLast(4)), color = Rgba(args, args.Length - 4) });
                            break;
                        case "prefab":
                            assets.Add(root = current = new GameObject(rest) { inScene = false });
                            break;
                        case "child":
                            current = new GameObject(rest) { inScene = false };
                            current.transform.parent = root.transform;
                            break;
                        case "inactive": current.activeSelf = false; break;
                        case "renderer":
                            var renderer = args[0] == "particles" ? current.AddComponent<ParticleSystemRenderer>() : (Renderer)current.AddComponent<MeshRenderer>();
                            if (args[0] == "particles") current.AddComponent<ParticleSystem>();
                            var names = rest.Substring(args[0].Length).Split(',').Select(n => n.Trim()).ToArray();
                            links.Add(() => renderer.sharedMaterials = names.Select(n => assets.OfType<Material>().FirstOrDefault(x => x.name == n)).ToArray());
                            break;
                        default: throw new FormatException("unknown statement " + word);
                    }
                }
                catch (Exception e)
                {
                    throw new FormatException($"Bundle line {number}: {line}: {e.Message}", e);
                }
            }
            bundle.assets = assets.ToArray();
            foreach (var link in links) link();
            return bundle;
        }

        static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        static Color Rgba(string[] args, int from) =>
            new Color(Number(args[from]), Number(args[from + 1]), Number(args[from + 2]), Number(args[from + 3]));
    }

    public sealed class AssetBundleCreateRequest
    {
        readonly AssetBundle bundle;
        internal AssetBundleCreateRequest(AssetBundle bundle) { this.bundle = bundle; }

        public AssetBundle assetBundle
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => bundle;
        }
    }

    public sealed class AssetBundleRequest
    {
        readonly Object[] result;
        internal AssetBundleRequest(Object[] result) { this.result = result; }

        public Object asset => GetResult();

        public Object[] allAssets
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        Object GetResult() => result.FirstOrDefault();
    }
}
