/*
 * Checks plugin start-up in two ways. In the shared host, it checks that the chainloader attached
 * every part, that the log marks each patch group as armed with nothing failing, and that prefab
 * numbers 32701 to 32706 are filled. In a separate process against a temporary folder, it checks
 * how an older config's glass pane setting is rewritten. RunStart launches the example build with
 * dotnet in a given folder and requires exit code 0. Section cuts one bracketed section out of the
 * config text so assertions cannot match lines from another stove.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Xunit;

namespace BetterStoves.Tests
{
    public class StartTests
    {
        [Fact]
        public void ChainloaderStartArmsEveryPartAndPatchGroup()
        {
            Host.Start();
            // The parts are the MonoBehaviours on the chainloader's manager object, compared by
            // type.
            var parts = Chainloader.ManagerObject.GetComponents<UnityEngine.MonoBehaviour>().Select(b => b.GetType()).ToArray();
            Assert.Contains(typeof(BetterStovesPlugin), parts);
            Assert.Contains(typeof(TinyStovePlugin), parts);
            Assert.Contains(typeof(GalleyRangePlugin), parts);
            Assert.Contains(typeof(CabinStovePlugin), parts);
            Assert.Contains(typeof(HearthStovesPlugin), parts);
            string log = Host.StartLog;
            Assert.Contains("Better Stoves 1.0.20: the Tiny Stove", log);
            foreach (string armed in new[] { "Tiny Stove 1.0.20: armed", "Galley Range 1.0.20: armed", "Cabin Stove 1.0.20: armed",
                "Hearth stoves: armed", "Save watch: armed", "Quiet start: armed" })
                Assert.Contains(armed, log);
            Assert.DoesNotContain("could not", log);
            Assert.DoesNotContain("NO BUNDLE", log);
            // Every number from 32701 to 32706 must hold a prefab after start-up.
            for (int i = 32701; i <= 32706; i++) Assert.NotNull(PrefabsDirectory.instance.directory[i]);
        }
    

        /// <summary>
        /// The working folder decides which BepInEx/config is read and written. Standard output is
        /// read to the end before WaitForExit, so a full pipe cannot stall the child process.
        /// </summary>
        private static string RunStart(string folder)
        {
            var run = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, UseShellExecute = false };
            run.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
            run.ArgumentList.Add("1");
            using (Process p = Process.Start(run))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        // A section's text, from its header to the next one.
        private static string Section(string text, string section)
        {
            // The section must exist. The search for the next header starts just past this header
            // so that it never finds the header itself.
            int at = text.IndexOf("[" + section + "]");
            int end = text.IndexOf("\n[", at + 1);
            // The last section in the file runs to the end of the text.
            return end < 0 ? text.Substring(at) : text.Substring(at, end - at);
        }

        [Fact]
        public void AnOlderConfigsClearPaneIsCrinkledOnceLineByLineAndAPlayersClearStays()
        {
            string folder = Path.Combine(Path.GetTempPath(), "betterstoves-start-" + Guid.NewGuid().ToString("N"));
            string cfg = Path.Combine(folder, "BepInEx", "config", "com.alsatra.sailwind.betterstoves.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            // An older config: the Tiny Stove's value is game with default clear, and the Cabin
            // Stove's value is clear with default game.
            File.WriteAllText(cfg, "[Tiny Stove]\n\nGlass pane = game\nDefault Glass pane = clear\n\n" +
                "[Cabin Stove]\n\nGlass pane = clear\nDefault Glass pane = game\n");
            RunStart(folder);
            string text = File.ReadAllText(cfg);
            // After one start, the Tiny Stove keeps its player value but its default line becomes
            // crinkled. The Cabin Stove's clear value becomes crinkled while its default stays
            // game, so each line is judged on its own.
            Assert.Contains("\nGlass pane = game", Section(text, "Tiny Stove"));
            Assert.Contains("\nDefault Glass pane = crinkled", Section(text, "Tiny Stove"));
            Assert.Contains("\nGlass pane = crinkled", Section(text, "Cabin Stove"));
            Assert.Contains("\nDefault Glass pane = game", Section(text, "Cabin Stove"));

            // The player picks clear on the tiny stove; the cabin stove's section is an older one again, both clear.
            string cabin = Section(text, "Cabin Stove");
            // The cabin section is swapped first. After that, the only "\nGlass pane = game" left
            // is the Tiny Stove's, and the leading newline keeps "Default Glass pane" lines out of
            // the replace.
            text = text.Replace(cabin, "[Cabin Stove]\n\nGlass pane = clear\nDefault Glass pane = clear\n\n")
                .Replace("\nGlass pane = game", "\nGlass pane = clear");
            File.WriteAllText(cfg, text);
            RunStart(folder);
            text = File.ReadAllText(cfg);
            // Once the Tiny Stove's default reads crinkled, a clear value is taken as the player's
            // choice and kept. The reset cabin section, clear on both lines, is crinkled again on
            // both.
            Assert.Contains("\nGlass pane = clear", Section(text, "Tiny Stove"));
            Assert.Contains("\nGlass pane = crinkled", Section(text, "Cabin Stove"));
            Assert.Contains("\nDefault Glass pane = crinkled", Section(text, "Cabin Stove"));
            Directory.Delete(folder, true);
        }
    }
}
