/*
 * Tests the optimizer's catalog self-checks and Engine.Inspect, which reads the current-user
 * registry to report each catalog entry's state.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace EmberOptimizer.Tests
{
    public class EngineTests
    {
        [Fact]
        public void CatalogChecks_PassForTheBuiltInCatalog()
        {
            List<string> lines = Program.CatalogChecks();

            // The built-in catalog yields three check lines, each prefixed "PASS: ".
            Assert.Equal(3, lines.Count);
            Assert.All(lines, x => Assert.StartsWith("PASS: ", x));
        }

        [Fact]
        public void Inspect_ReadsEachEntryAgainstTheCurrentUserRegistry()
        {
            List<Tweak> catalog = Catalog.All();
            Tweak setting = catalog.First(x => x.Id == "game-mode");
            Tweak guide = catalog.First(x => x.Kind == "Guide");
            // A catalog entry pointed elsewhere no longer matches the catalog, so it is not inspected.
            Tweak moved = Catalog.All().First(x => x.Id == "game-mode");
            // This copy shares the id of a real entry but points at another key.
            moved.Path = "Software\\EmberTests";
            // This writes to the real current-user key of the game-mode entry, so its earlier
            // value is saved first and restored in finally.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(setting.Path))
            {
                object original = key.GetValue(setting.ValueName);
                try
                {
                    key.SetValue(setting.ValueName, 1, RegistryValueKind.DWord);
                    // A value of 1 reads as Active, a Guide entry reports Guide whatever the
                    // registry holds, and the moved copy reports Unknown.
                    Assert.Equal(new[] { "Active", "Guide", "Unknown" }, Engine.Inspect(new List<Tweak> { setting, guide, moved }).Select(x => x.State));

                    key.SetValue(setting.ValueName, 0, RegistryValueKind.DWord);
                    Assert.Equal("Available", Engine.Inspect(new List<Tweak> { setting })[0].State);
                }
                finally
                {
                    // If no value existed before, it is deleted rather than left set.
                    if (original == null) key.DeleteValue(setting.ValueName, false);
                    else key.SetValue(setting.ValueName, original);
                }
            }
        }
    }
}
