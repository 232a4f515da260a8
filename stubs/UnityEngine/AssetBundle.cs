// Stand-in for Unity's engine (UnityEngine): AssetBundle, reading the placeholder bundles - text files of
//   model <asset path>            a model; its GameObject is named after the file name
//   piece <name> [x y z]          a child of the last model with an empty readable mesh and a renderer
//   picture <asset path> [w h]    a blank white texture (4x4 by default)
// with '#' starting a comment line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly List<KeyValuePair<string, Object>> _assets = new List<KeyValuePair<string, Object>>();

        /// <summary>
        /// Loading the same file twice gives a second bundle here, unlike Unity, which logs an
        /// error and returns null while a bundle with the same files is still loaded.
        /// </summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) { Debug.LogError("Unable to open archive file: " + path); return null; }
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            GameObject model = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                float[] n;
                try { n = w.Skip(2).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray(); }
                catch (FormatException) { return Fail(path); }
                if (w[0] == "model" && w.Length == 2)
                {
                    model = Asset(Path.GetFileNameWithoutExtension(w[1]));
                    bundle._assets.Add(new KeyValuePair<string, Object>(w[1].ToLowerInvariant(), model));
                }
                else if (w[0] == "piece" && model != null && (n.Length == 0 || n.Length == 3))
                {
                    GameObject piece = Asset(w[1]);
                    piece.transform.SetParentQuiet(model.transform);
                    if (n.Length == 3) piece.transform.localPosition = new Vector3(n[0], n[1], n[2]);
                    piece.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = w[1] };
                    piece.AddComponent<MeshRenderer>();
                }
                else if (w[0] == "picture" && w[1].ToLowerInvariant().EndsWith(".png") && (n.Length == 0 || n.Length == 2))
                {
                    var tex = new Texture2D(n.Length == 2 ? (int)n[0] : 4, n.Length == 2 ? (int)n[1] : 4) { name = Path.GetFileNameWithoutExtension(w[1]) };
                    bundle._assets.Add(new KeyValuePair<string, Object>(w[1].ToLowerInvariant(), tex));
                }
                else return Fail(path);
            }
            return bundle;
        }

        private static AssetBundle Fail(string path)
        {
            Debug.LogError("Unable to read header from archive file: " + path);
            return null;
        }

        private static GameObject Asset(string name) { return new GameObject(name, true) { isAsset = true }; }

        public string[] GetAllAssetNames() { return _assets.Select(a => a.Key).ToArray(); }

        public T LoadAsset<T>(string name) where T : Object { return (T)LoadAsset(name, typeof(T)); }
        public Object LoadAsset(string name, Type type)
        {
            string key = name.ToLowerInvariant();
            foreach (var a in _assets)
                if ((a.Key == key || Path.GetFileNameWithoutExtension(a.Key) == key) && type.IsInstanceOfType(a.Value) && a.Value != null) return a.Value;
            return null;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (var a in _assets) DestroyImmediate(a.Value);
            _assets.Clear();
            DestroyImmediate(this);
        }
    }
}
