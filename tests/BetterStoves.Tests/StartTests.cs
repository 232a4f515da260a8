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
            string log = Host.Log;
            Assert.Contains("Better Stoves 1.0.20: the Tiny Stove", log);
            foreach (string armed in new[] { "Tiny Stove 1.0.20: armed", "Galley Range 1.0.20: armed", "Cabin Stove 1.0.20: armed",
                "Hearth stoves: armed", "Save watch: armed", "Quiet start: armed" })
                Assert.Contains(armed, log);
            Assert.DoesNotContain("could not", log);
            Assert.DoesNotContain("NO BUNDLE", log);
            for (int i = 32701; i <= 32706; i++) Assert.NotNull(PrefabsDirectory.instance.directory[i]);
        }
    }
}
