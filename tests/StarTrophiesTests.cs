/*
 * Runs the whole plug-in once through the stub host, against the vanilla world file plus one extra
 * boss. The tests then check the printed items, the drops, the log lines and the config file that
 * run leaves behind. World performs that run in a fresh temporary folder with a prewritten config
 * and keeps the captured console text and the final config. xUnit's class fixture shares one World
 * across all tests. Line picks out one printed row by its leading words.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace StarTrophies.Tests
{
    // Один мир на процесс: флаги плагина статические, и событие делает свою работу один раз.
    public class World
    {
        public readonly string Output;
        public readonly string Config;

        public World()
        {
            // The stub ConfigFile resolves BepInEx/config relative to the current directory, so
            // each run gets its own config folder.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            string config = Path.Combine("BepInEx", "config", StarTrophiesPlugin.PluginGUID + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            // 2.5 replaces the default 1★ value multiplier; the dump test expects the odd case and
            // spacing of trophyBOAR to still select TrophyBoar.
            File.WriteAllText(config, "[1 Star]\nValueMultiplier = 2.5\n[Debug]\nLogDropTable = true\nDumpTrophies =  trophyBOAR , TrophySurtling\n");
            // Ванильный мир и босс, у которого шанс трофея ниже 100%
            File.WriteAllText("world.txt", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "vanilla.txt")) +
                "creature|Dragon|1||TrophyEikthyr:0.5:0\n");
            var output = new StringWriter();
            var console = Console.Out;
            // The host and the stub logger both print to Console, so swapping its writer captures
            // all the output.
            Console.SetOut(output);
            Host.Main(new[] { Path.Combine(AppContext.BaseDirectory, "StarTrophies.dll"), "world.txt" });
            Console.SetOut(console);
            Output = output.ToString();
            Config = File.ReadAllText(config);
        }

        public string Line(string start)
        {
            // The " |" suffix stops "item TrophyBoar" from matching "item TrophyBoar_Star1 |", and
            // Single fails on a missing or repeated row.
            return Output.Split('\n').Single(l => l.StartsWith(start + " |")).Trim();
        }
    }

    public class StarTrophiesTests : IClassFixture<World>
    {
        private readonly World _world;

        public StarTrophiesTests(World world)
        {
            _world = world;
        }

        // Правленые значения (2.5 и Debug) видны в остальных тестах
        [Fact]
        public void Load_WritesTheSevenSettings()
        {
            foreach (string setting in new[] { "ValueMultiplier = 2.5", "SizeMultiplier = 1.15", "ValueMultiplier = 4", "SizeMultiplier = 1.4",
                                               "CommonTrophyDropChanceCap = 0.05", "DumpTrophies = trophyBOAR , TrophySurtling", "LogDropTable = True" })
                Assert.Contains(setting, _world.Config);
        }

        [Fact]
        public void StarTrophies_AreClonedOnceAndLeaveTheVanillaOne()
        {
            Assert.Equal("item TrophyBoar | $item_trophy_boar | 5 | 1/1 | 1 | 0 |  | 0/0/0", _world.Line("item TrophyBoar"));
            // 12 comes from 5 × 2.5 = 12.5 rounded to 12, not 13; the 2★ value of 20 is 5 × 4.
            Assert.StartsWith("item TrophyBoar_Star1 | ★ Boar trophy | 12 | 2/3 | 1.15 | 0.15 | TrophyBoar_Star1 |", _world.Line("item TrophyBoar_Star1"));
            Assert.StartsWith("item TrophyBoar_Star2 | ★★ Boar trophy | 20 | 3/3 | 1.4 | 0.2 | TrophyBoar_Star2 |", _world.Line("item TrophyBoar_Star2"));
            Assert.StartsWith("item TrophyDraugr_Star1 | ★ item_trophy_draugr | 25 |", _world.Line("item TrophyDraugr_Star1"));
            Assert.DoesNotContain("TrophyLox_Star", _world.Output);

            int count = ObjectDB.instance.m_items.Count;
            StarTrophiesPlugin.CreateStarTrophies();
            Assert.Equal(count, ObjectDB.instance.m_items.Count);
        }

        [Fact]
        public void StarClones_WearTheCreaturesStarColour()
        {
            Assert.EndsWith("| 0.1/0.2/-0.1", _world.Line("item TrophyBoar_Star1"));
            Assert.EndsWith("| 0.2/0.4/-0.2", _world.Line("item TrophyBoar_Star2"));
            Assert.EndsWith("| 0/0/0", _world.Line("item TrophyBoar"));
            // Surtling has no LevelEffects, so its clone keeps the zero defaults, matching the
            // "not found" dump below.
            Assert.EndsWith("| 0/0/0", _world.Line("item TrophySurtling_Star2"));
        }

        [Fact]
        public void CommonTrophyChances_DropToTheCapOnly()
        {
            // Only common trophies above the cap change: Boar falls to 0.05 and Greydwarf's 0.04
            // is already under the cap. Meat, the guaranteed SeekerBrute trophy and the boss
            // Dragon's 0.5 stay as they were.
            Assert.Equal("drop Boar | TrophyBoar | 0.05", _world.Line("drop Boar | TrophyBoar"));
            Assert.Equal("drop Deer | RawMeat | 0.5", _world.Line("drop Deer | RawMeat"));
            Assert.Equal("drop SeekerBrute | TrophySeekerBrute | 1", _world.Line("drop SeekerBrute | TrophySeekerBrute"));
            Assert.Equal("drop Greydwarf | TrophyGreydwarf | 0.04", _world.Line("drop Greydwarf | TrophyGreydwarf"));
            Assert.Equal("drop Dragon | TrophyEikthyr | 0.5", _world.Line("drop Dragon | TrophyEikthyr"));
        }

        [Fact]
        public void DebugSettings_LogTheDropTableAndTheNamedTrophiesOnce()
        {
            Assert.Contains("  TrophyBoar ← Boar: ", _world.Output);
            Assert.Contains("(гарантированный, не тронут)", _world.Output);
            string[] dump = _world.Output.Split('\n').Where(l => l.Contains("[StarTrophies][DUMP]")).ToArray();
            // Single proves the dump ran only once, although TrophyBoar got two star clones.
            Assert.Single(dump, l => l.Contains("TrophyBoar: рендер TrophyBoar, материал TrophyBoar, шейдер Custom/Creature"));
            Assert.Contains(dump, l => l.Contains("TrophyBoar: моб Boar, LevelEffects 2★: hue=0.2"));
            Assert.Contains(dump, l => l.Contains("TrophySurtling: LevelEffects моба не найден"));
            Assert.DoesNotContain(dump, l => l.Contains("TrophyDeer"));
        }
    }
}
