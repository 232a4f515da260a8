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
            for (int i = 32701; i <= 32706; i++) Assert.NotNull(PrefabsDirectory.instance.directory[i]);
        }
    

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

        [Fact]
        public void AnOlderConfigsClearPaneIsCrinkledOnceAndAPlayersClearStays()
        {
            string folder = Path.Combine(Path.GetTempPath(), "betterstoves-start-" + Guid.NewGuid().ToString("N"));
            string cfg = Path.Combine(folder, "BepInEx", "config", "com.alsatra.sailwind.betterstoves.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            File.WriteAllText(cfg, "[Tiny Stove]\n\nGlass pane = clear\n");
            RunStart(folder);
            string text = File.ReadAllText(cfg);
            Assert.Contains("\nGlass pane = crinkled", text);
            Assert.Contains("\nDefault Glass pane = crinkled", text);

            File.WriteAllText(cfg, text.Replace("\nGlass pane = crinkled", "\nGlass pane = clear"));
            RunStart(folder);
            Assert.Contains("\nGlass pane = clear", File.ReadAllText(cfg));
            Directory.Delete(folder, true);
        }
    }
}
