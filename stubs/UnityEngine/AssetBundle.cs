// Stand-in for Unity's AssetBundle, not the real UnityEngine: reads the plug-in's placeholder bundle, a text listing of assets (prefab/child/sprite/audio/shader lines), and builds each listed asset on first load.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private static GameObject _prefabHolder;
        private readonly Dictionary<string, string[]> _entries = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string[]> _children = new List<string[]>();
        private readonly Dictionary<string, Object> _loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        private AssetBundle()
        {
        }

        // Returns null for data that is not a listing, as Unity does for data that is not a bundle.
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var bundle = new AssetBundle { name = "bundle" };
            string text = Encoding.UTF8.GetString(binary);
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                switch (parts[0])
                {
                    case "prefab":
                    case "sprite":
                    case "audio":
                    case "shader":
                        if (parts.Length < 2)
                        {
                            return null;
                        }
                        bundle._entries[parts[1]] = parts;
                        break;
                    case "child":
                        if (parts.Length < 3)
                        {
                            return null;
                        }
                        bundle._children.Add(parts);
                        break;
                    default:
                        Debug.LogError("AssetBundle.LoadFromMemory: not a bundle listing (line '" + line + "')");
                        return null;
                }
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!_loaded.TryGetValue(name, out Object asset))
            {
                if (!_entries.TryGetValue(name, out string[] entry))
                {
                    return null;
                }
                asset = Build(entry);
                _loaded[name] = asset;
            }
            return asset as T;
        }

        private Object Build(string[] entry)
        {
            string assetName = entry[1];
            switch (entry[0])
            {
                case "sprite":
                    // Sprites and audio clips come back as bare named objects with no texture or
                    // sample data, where a Unity bundle holds the imported asset.
                    return new Sprite { name = assetName };
                case "audio":
                    return new AudioClip { name = assetName };
                case "shader":
                    // A Unity bundle carries the shader itself, but this stub returns whatever
                    // Shader.Find gives for the listed name, null included.
                    return Shader.Find(assetName);
            }
            if (_prefabHolder == null)
            {
                _prefabHolder = new GameObject("AssetBundlePrefabs", false, 0);
            }
            // Parented under the inactive holder before any component is added, so no Awake runs on the prefab.
            var root = new GameObject(assetName, true, 0);
            root.transform.SetParentSilently(_prefabHolder.transform, false);
            AddListedComponents(root, entry, 2);
            foreach (string[] child in _children)
            {
                string[] path = child[1].Split('/');
                if (!string.Equals(path[0], assetName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                Transform parent = path.Length == 1 ? root.transform : root.transform.Find(string.Join("/", path, 1, path.Length - 1));
                if (parent == null)
                {
                    Debug.LogError("AssetBundle: no '" + child[1] + "' for child '" + child[2] + "'");
                    continue;
                }
                var go = new GameObject(child[2], true, 0);
                go.transform.SetParentSilently(parent, false);
                AddListedComponents(go, child, 3);
            }
            return root;
        }

        private static void AddListedComponents(GameObject go, string[] parts, int first)
        {
            for (int i = first; i < parts.Length; i++)
            {
                switch (parts[i])
                {
                    case "MeshFilter":
                        // Every listed MeshFilter gets a unit cube mesh rather than a mesh stored
                        // in the bundle.
                        go.AddComponent<MeshFilter>().sharedMesh = Mesh.CreateUnitCube();
                        break;
                    case "MeshRenderer":
                        go.AddComponent<MeshRenderer>();
                        break;
                    case "ItemDrop":
                        // A game type: UnityEngine cannot reference Valheim, so it is found by name.
                        Type type = Type.GetType("ItemDrop, Valheim");
                        if (type == null)
                        {
                            Debug.LogError("AssetBundle: script ItemDrop not found for " + go.name);
                            break;
                        }
                        go.AddComponent(type);
                        break;
                    default:
                        Debug.LogError("AssetBundle: unknown component '" + parts[i] + "' on " + go.name);
                        break;
                }
            }
        }
    }
}
