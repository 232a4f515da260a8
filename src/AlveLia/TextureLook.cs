using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace AlveLia {

    /// <summary>
    /// Lets a player give the mod's own textures another look without touching the code. A made
    /// or bundled texture is known by its signature (its name and the arguments it was made
    /// with, "GrimeTexture_512_1777"), a flat material by its tag ("bs_pipe"). A picture in the
    /// folder named after a signature replaces that texture's pixels; one named after a tag
    /// becomes that material's main texture.
    /// </summary>
    internal static class TextureLook {
        private const float LookEvery = 3f;

        private static ConfigEntry<string> _folder;
        private static Action<string> _log;
        private static string _owner;
        private static string _seen;
        private static float _nextLook;
        private static readonly Dictionary<string, string> _pictures = new Dictionary<string, string>();
        private static readonly Dictionary<string, Texture2D> _tagTextures = new Dictionary<string, Texture2D>();
        private static readonly List<KeyValuePair<string, Texture2D>> _sigs = new List<KeyValuePair<string, Texture2D>>();
        private static readonly List<KeyValuePair<string, Material>> _tags = new List<KeyValuePair<string, Material>>();
        private static int _sigsDone, _tagsDone;

        /// <summary>The folder the pictures are read from, beside the plug-in.</summary>
        internal static ConfigEntry<string> Bind(ConfigFile cfg) {
            return cfg.Bind("Texture look", "Picture folder", "textures",
                "A folder beside the plug-in holding .png or .jpg pictures. One named after a texture's "
                + "signature (WoodTexture.png, GrimeTexture_512_1777.png) replaces that texture; one named "
                + "after a material's tag (bs_pipe.png) becomes that material's texture.");
        }

        /// <summary>Starts the runner on the given object and says what the folder holds.</summary>
        internal static void Start(ConfigEntry<string> folder, GameObject host, Action<string> log, string owner, bool verbose) {
            _folder = folder;
            _log = log;
            _owner = owner;
            ReadFolder();
            host.AddComponent<TextureLookRunner>();
        }

        /// <summary>The texture to use for a made one: the given one, its pixels replaced by its picture if there is one.</summary>
        internal static Texture2D Sig(Texture2D tex, string name, params object[] args) {
            StringBuilder sig = new StringBuilder(name);
            foreach (object a in args) sig.Append('_').Append(Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture));
            string key = sig.ToString().Replace('|', '_');
            _sigs.Add(new KeyValuePair<string, Texture2D>(key, tex));
            if (_folder == null) return tex;
            ApplySig(key, tex);
            _sigsDone = _sigs.Count;
            return tex;
        }

        /// <summary>Registers a flat material under its tag; the next look gives it its picture.</summary>
        internal static void TagMat(Material mat, string tag) {
            if (mat != null) _tags.Add(new KeyValuePair<string, Material>(tag, mat));
        }

        /// <summary>Each frame: at most every few seconds, the pictures for what came since the last look, or for all of it when the folder setting changed.</summary>
        internal static void Tick() {
            if (_folder == null || Time.unscaledTime < _nextLook) return;
            _nextLook = Time.unscaledTime + LookEvery;
            if (FolderPath() != _seen) {
                ReadFolder();
                _sigsDone = 0;
                _tagsDone = 0;
            }
            for (; _sigsDone < _sigs.Count; _sigsDone++)
                if (_sigs[_sigsDone].Value != null) ApplySig(_sigs[_sigsDone].Key, _sigs[_sigsDone].Value);
            for (; _tagsDone < _tags.Count; _tagsDone++) {
                Material mat = _tags[_tagsDone].Value;
                Texture2D pic = TagTexture(_tags[_tagsDone].Key);
                if (mat != null && pic != null) mat.mainTexture = pic;
            }
        }

        private static string FolderPath() {
            string dir = Path.GetDirectoryName(typeof(TextureLook).Assembly.Location) ?? "";
            return string.IsNullOrEmpty(_folder.Value) ? "" : Path.Combine(dir, _folder.Value);
        }

        private static void ReadFolder() {
            _seen = FolderPath();
            _pictures.Clear();
            _tagTextures.Clear();
            if (_seen.Length > 0 && Directory.Exists(_seen))
                foreach (string file in Directory.GetFiles(_seen)) {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext == ".png" || ext == ".jpg" || ext == ".jpeg")
                        _pictures[Path.GetFileNameWithoutExtension(file).ToLowerInvariant()] = file;
                }
            _log(_owner + " texture look: " + (_pictures.Count == 0 ? "no pictures"
                : _pictures.Count + " picture(s) (" + string.Join(", ", new List<string>(_pictures.Keys).ToArray()) + ")")
                + " in " + (_seen.Length > 0 ? _seen : "no folder") + ".");
        }

        private static void ApplySig(string key, Texture2D tex) {
            string file;
            if (!_pictures.TryGetValue(key.ToLowerInvariant(), out file)) return;
            if (!tex.LoadImage(File.ReadAllBytes(file))) _log(_owner + " texture look: " + file + " is no picture.");
        }

        private static Texture2D TagTexture(string tag) {
            Texture2D tex;
            if (_tagTextures.TryGetValue(tag, out tex)) return tex;
            string file;
            if (_pictures.TryGetValue(tag.ToLowerInvariant(), out file)) {
                tex = new Texture2D(2, 2);
                tex.name = tag;
                if (!tex.LoadImage(File.ReadAllBytes(file))) { _log(_owner + " texture look: " + file + " is no picture."); tex = null; }
            }
            _tagTextures[tag] = tex;
            return tex;
        }
    }
}
