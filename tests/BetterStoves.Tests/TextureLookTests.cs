/*
 * Checks that picture files in the configured folder replace the cabin stove's wood texture and
 * the pipe texture on all five stoves. On fetches a named piece's shared material from a prefab in
 * the directory. The test confirms the untouched state, writes two small PNG files, points the
 * "Picture folder" setting at that folder, runs frames, and reads back pixels. The setting goes
 * back to "textures" in finally.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace BetterStoves.Tests
{
    public class TextureLookTests
    {
        /// <summary>
        /// Base64 PNG bytes, written to disk as picture files by the test.
        /// </summary>
        private const string Red2x2 = "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAEElEQVR4nGP4z8AARAwQCgAf7gP9i18U1AAAAABJRU5ErkJggg==";
        private const string Blue2x2 = "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAD0lEQVR4nGNgYPgPRmAKABf2A/1+6zfzAAAAAElFTkSuQmCC";

        private static Material On(int index, string piece)
        {
            // The search includes inactive children, and First throws if no piece has the name.
            Transform t = PrefabsDirectory.instance.directory[index].GetComponentsInChildren<Transform>(true).First(c => c.name == piece);
            return t.GetComponent<MeshRenderer>().sharedMaterial;
        }

        [Fact]
        public void PicturesInTheFolderReplaceTheWoodTextureAndThePipeMaterials()
        {
            Host.Start();
            Texture2D wood = (Texture2D)On(32704, "cabin_wood").mainTexture;
            string[] pipes = { "stove_pipe", "range_pipe", "cabin_pipe", "camboose_pipe", "galley_pipe" };
            // The stove numbers pair with the pipe names by position.
            int[] stoves = { 32701, 32702, 32704, 32705, 32706 };
            // The default folder is empty: every texture stays as made.
            Assert.Equal(256, wood.width);
            // This same Texture2D object is read again later, so the picture is loaded into the
            // existing texture, which must also become readable for GetPixels to work.
            Assert.False(wood.isReadable);
            for (int i = 0; i < pipes.Length; i++) Assert.Null(On(stoves[i], pipes[i]).mainTexture);

            string folder = Path.Combine(Host.Folder, "looks");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "WoodTexture.png"), Convert.FromBase64String(Red2x2));
            // The file names choose what is replaced, and one bs_pipe picture covers all five
            // pipes.
            File.WriteAllBytes(Path.Combine(folder, "bs_pipe.png"), Convert.FromBase64String(Blue2x2));
            // Binding the same section and key hands back the plugin's existing entry.
            var setting = BetterStovesPlugin.Cfg.Bind("Texture look", "Picture folder", "textures", "");
            try
            {
                setting.Value = folder;
                // 200 frames give the new folder time to be read and applied.
                EngineLoop.Run(200);
                Assert.True(wood.GetPixels().All(c => c.r == 1f && c.g == 0f && c.b == 0f));
                for (int i = 0; i < pipes.Length; i++)
                    Assert.True(((Texture2D)On(stoves[i], pipes[i]).mainTexture).GetPixels().All(c => c.b == 1f && c.r == 0f), pipes[i]);
            }
            finally { setting.Value = "textures"; }
        }
    }
}
