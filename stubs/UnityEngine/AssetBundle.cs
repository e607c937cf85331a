// Stand-in for the Unity engine's AssetBundle (UnityEngine), for building and running WeatherOverhaul off the
// engine. The real bundle is engine art; the placeholder is UTF-8 text naming its assets, one a line:
//     shader <name>                 a blank, supported Shader of that name
//     texture <name>                a blank 4x4 Texture2D of that name
//     compute <name> <kernel>...    a ComputeShader of that name with those kernels, in that order
//     audio <name>                  a silent one-second AudioClip of that name
// Blank lines and lines starting with # are skipped. Anything else makes LoadFromMemory fail (null), as a
// damaged bundle does.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly List<Object> assets = new();

        private AssetBundle()
        {
        }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null || binary.Length == 0)
                return null;
            string text;
            try
            {
                text = new UTF8Encoding(false, true).GetString(binary);
            }
            catch (ArgumentException)
            {
                return null;
            }
            var bundle = new AssetBundle();
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    continue;
                var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                    return null;
                var name = parts[1];
                switch (parts[0])
                {
                    case "shader":
                        bundle.assets.Add(new Shader(name));
                        break;
                    case "texture":
                        bundle.assets.Add(new Texture2D(4, 4, TextureFormat.RGBA32, false, true) { name = name });
                        break;
                    case "compute":
                        bundle.assets.Add(new ComputeShader(name, parts[2..]));
                        break;
                    case "audio":
                        bundle.assets.Add(AudioClip.Create(name, 44100, 1, 44100, false));
                        break;
                    default:
                        return null;
                }
            }
            return bundle;
        }

        public string[] GetAllAssetNames()
        {
            var names = new string[assets.Count];
            for (var i = 0; i < assets.Count; i++)
                names[i] = assets[i].name;
            return names;
        }

        public bool Contains(string name) => Find(name, typeof(Object)) != null;

        // By the asset's name, or by a path or file name ending in it (assets/x/Name.ext), ignoring case.
        private Object Find(string name, Type type)
        {
            foreach (var asset in assets)
            {
                if (asset == null || !type.IsInstanceOfType(asset))
                    continue;
                var have = asset.name;
                if (string.Equals(have, name, StringComparison.OrdinalIgnoreCase))
                    return asset;
                var file = name.Substring(name.LastIndexOf('/') + 1);
                var dot = file.LastIndexOf('.');
                if (dot > 0)
                    file = file.Substring(0, dot);
                if (string.Equals(have, file, StringComparison.OrdinalIgnoreCase)
                    || have.EndsWith("/" + file, StringComparison.OrdinalIgnoreCase))
                    return asset;
            }
            return null;
        }

        public T LoadAsset<T>(string name) where T : Object => (T)Find(name, typeof(T));

        public Object LoadAsset(string name, Type type) => Find(name, type);

        public T[] LoadAllAssets<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var asset in assets)
                if (asset is T t && t != null)
                    list.Add(t);
            return list.ToArray();
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (var asset in assets)
                    if (asset != null)
                        DestroyImmediate(asset);
            assets.Clear();
            DestroyImmediate(this);
        }
    }
}
