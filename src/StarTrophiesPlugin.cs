/*
 * A BepInEx plugin built on Jotunn. Once vanilla prefabs are available, it clones every eligible
 * trophy into a 1★ and a 2★ item with scaled value, size and quality. It then caps the trophy drop
 * chance for non-boss creatures. Awake binds the config, applies Harmony patches and subscribes
 * the prefab handler. The handler unsubscribes itself, and two static flags make trophy creation
 * and the chance cap each run at most once per process. The cap edits CharacterDrop lists on the
 * creature prefabs in place.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BepInEx.Configuration;

namespace StarTrophies
{
    /// <summary>
    /// BepInDependency on Jotunn's GUID makes BepInEx load Jotunn before this plugin, so
    /// PrefabManager and ItemManager exist when Awake runs.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class StarTrophiesPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony ID, so UnpatchSelf removes only the patches registered under
        /// this ID.
        /// </summary>
        public const string PluginGUID = "com.startrophies.valheim";
        public const string PluginName = "StarTrophies";
        public const string PluginVersion = "2.1.4";

        /// <summary>
        /// The 1★/2★ pairs below are packed into two-element arrays in CreateStarTrophies and
        /// indexed by star (0 for 1★, 1 for 2★).
        /// </summary>
        public static ConfigEntry<float> ConfigValueMul1;
        public static ConfigEntry<float> ConfigValueMul2;
        public static ConfigEntry<float> ConfigScale1;
        public static ConfigEntry<float> ConfigScale2;
        public static ConfigEntry<float> ConfigCommonTrophyChanceCap;
        public static ConfigEntry<string> ConfigDebugDumpTrophies;
        public static ConfigEntry<bool> ConfigDebugDropTable;

        // Префиксы названий звездных трофеев
        public static readonly string[] NamePrefix = new[] { "★ ", "★★ " };
        /// <summary>
        /// Static, so once set they stay set for the process lifetime, even across plugin
        /// instances.
        /// </summary>
        private static bool _dropChancesReduced = false;
        private static bool _trophiesCreated = false;

        // Известные не-Starable трофеи
        public static readonly HashSet<string> KnownNonStarableTrophies = new HashSet<string>
        {
            "TrophyAbomination",
            "TrophyGolem",
            "TrophySerpent",
            "TrophyWraith",
            "TrophyLox",
            "TrophyDeathsquito"
        };

        private Harmony _harmony;

        // Проверка, нужно ли подробно логировать дроп/рендер этого трофея (отладка)
        public static bool IsDebugDumpTrophy(string trophyName)
        {
            // The null check covers calls made before BindConfig has run. An empty value turns the
            // dump off entirely.
            if (ConfigDebugDumpTrophies == null || string.IsNullOrEmpty(ConfigDebugDumpTrophies.Value)) return false;
            // Entries are trimmed and compared case-insensitively, so "TrophyBoar, trophyneck"
            // matches both TrophyBoar and TrophyNeck.
            foreach (string part in ConfigDebugDumpTrophies.Value.Split(','))
                if (part.Trim().Equals(trophyName, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private void Awake()
        {
            // Binding must come first: the prefab handler registered below reads these static
            // entries and would hit null otherwise.
            BindConfig();

            _harmony = new Harmony(PluginGUID);
            // PatchAll applies every Harmony-attributed patch class in this assembly.
            _harmony.PatchAll();

            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
        }

        private void OnDestroy()
        {
            // Removing the handler is harmless if it has already unsubscribed itself after firing.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            _harmony?.UnpatchSelf();
        }

        private void BindConfig()
        {
            // The same key in two sections is allowed, because an entry is identified by section
            // plus key.
            ConfigValueMul1 = Config.Bind("1 Star", "ValueMultiplier", 2f, "Множитель цены для 1★ трофеев");
            ConfigValueMul2 = Config.Bind("2 Stars", "ValueMultiplier", 4f, "Множитель цены для 2★ трофеев");
            ConfigScale1 = Config.Bind("1 Star", "SizeMultiplier", 1.15f, "Множитель размера модели на стойке/в мире для 1★");
            ConfigScale2 = Config.Bind("2 Stars", "SizeMultiplier", 1.40f, "Множитель размера модели на стойке/в мире для 2★");
            // A value of 0.05 caps a vanilla 10% trophy at 5%, while a 3% trophy is left as it is.
            ConfigCommonTrophyChanceCap = Config.Bind("General", "CommonTrophyDropChanceCap", 0.05f,
                "Максимальный шанс выпадения трофея у обычных существ (0.05 = 5%). Понижает только те трофеи, у которых ванильный шанс выше этого значения — уже редкие трофеи, боссов и гарантированные (100%) трофеи не трогает.");
            ConfigDebugDumpTrophies = Config.Bind("Debug", "DumpTrophies", "",
                "Через запятую: для этих трофеев в лог пишется подробный разбор рендеров, материалов, шейдеров и LevelEffects моба. Оставьте пустым, чтобы отключить.");
            ConfigDebugDropTable = Config.Bind("Debug", "LogDropTable", false,
                "Писать в лог таблицу трофеев: шанс до/после, множитель звёзд, псевдослучайный дроп.");
        }

        // Создаём 1★ и 2★ копии всех трофеев, которые можно сделать звездными
        public static void CreateStarTrophies()
        {
            var trophies = new List<GameObject>();
            // Jotunn's prefab cache is the primary source. Only Trophy-type items not listed in
            // KnownNonStarableTrophies are kept.
            var prefabs = PrefabManager.Cache.GetPrefabs(typeof(GameObject));
            if (prefabs != null)
            {
                foreach (var kvp in prefabs)
                {
                    var go = kvp.Value as GameObject;
                    if (go == null) continue;
                    var itemDrop = go.GetComponent<ItemDrop>();
                    if (itemDrop == null || itemDrop.m_itemData == null) continue;
                    if (itemDrop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy &&
                        !KnownNonStarableTrophies.Contains(go.name))
                        trophies.Add(go);
                }
            }

            // Запасной вариант: берём трофеи из ObjectDB
            if (trophies.Count == 0 && ObjectDB.instance != null && ObjectDB.instance.m_items != null)
            {
                // This ObjectDB scan runs only when the cache produced no trophies at all.
                foreach (var go in ObjectDB.instance.m_items)
                {
                    if (go == null) continue;
                    var itemDrop = go.GetComponent<ItemDrop>();
                    if (itemDrop == null || itemDrop.m_itemData == null) continue;
                    if (itemDrop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy &&
                        !KnownNonStarableTrophies.Contains(go.name))
                        trophies.Add(go);
                }
            }

            // With nothing to clone, the method returns before logging, and nothing is registered.
            if (trophies.Count == 0) return;

            float[] valueMul = { ConfigValueMul1.Value, ConfigValueMul2.Value };
            float[] scaleMul = { ConfigScale1.Value, ConfigScale2.Value };
            int speciesCount = 0;

            foreach (var trophy in trophies)
            {
                var baseItem = trophy.GetComponent<ItemDrop>();
                string nameToken = baseItem.m_itemData.m_shared.m_name;
                // If translation yields nothing, the raw token is used without its leading "$".
                // For example, "$item_trophy_boar" becomes "item_trophy_boar".
                string displayName = LocalizationManager.Instance.TryTranslate(nameToken);
                if (string.IsNullOrEmpty(displayName))
                    displayName = nameToken.StartsWith("$") ? nameToken.Substring(1) : nameToken;

                for (int star = 0; star < 2; star++)
                {
                    // For example, TrophyBoar yields TrophyBoar_Star1 and TrophyBoar_Star2.
                    string cloneName = string.Format("{0}_Star{1}", trophy.name, star + 1);
                    // Skipping an existing clone makes repeated calls idempotent. speciesCount
                    // still increments, so the log counts processed species, not newly created
                    // items.
                    if (PrefabManager.Instance.GetPrefab(cloneName) != null) continue;

                    var clone = PrefabManager.Instance.CreateClonedPrefab(cloneName, trophy);
                    if (clone == null) continue;
                    var cloneItem = clone.GetComponent<ItemDrop>();
                    if (cloneItem == null || cloneItem.m_itemData == null) continue;

                    // The clone's drop prefab must point at itself; otherwise dropping the item
                    // would spawn the vanilla trophy.
                    cloneItem.m_itemData.m_dropPrefab = clone;
                    // With a base scale of 1 and the defaults, 1★ becomes 1.15 and 2★ becomes
                    // 1.40.
                    clone.transform.localScale = trophy.transform.localScale * scaleMul[star];

                    // Отдельная копия общих данных, чтобы не менять ванильный трофей
                    var shared = SharedDataCopy.ShallowCopy<ItemDrop.ItemData.SharedData>(baseItem.m_itemData.m_shared);
                    // This gives names such as "★ Boar trophy" and "★★ Boar trophy".
                    shared.m_name = NamePrefix[star] + displayName;
                    // A base value of 10 becomes 20 for 1★ and 40 for 2★ with the default
                    // multipliers, rounded to the nearest integer.
                    shared.m_value = Mathf.RoundToInt(shared.m_value * valueMul[star]);
                    shared.m_maxQuality = 3;
                    // With the defaults, 1★ gets (1.15−1)/1 = 0.15 and 2★ gets (1.40−1)/2 = 0.20.
                    shared.m_scaleByQuality = (scaleMul[star] - 1f) / (star + 1f);
                    // 1★ items carry quality 2 and 2★ items carry quality 3, which equals the
                    // m_maxQuality set above.
                    cloneItem.m_itemData.m_quality = star + 2;
                    // All the edits above went to the separate shared object, and it is swapped
                    // into the clone only here.
                    cloneItem.m_itemData.m_shared = shared;

                    NativeStarColorizer.ApplyNativeStarColor(trophy, clone, star);
                    ItemManager.Instance.AddItem(new CustomItem(clone, true));
                }
                speciesCount++;
            }

            Jotunn.Logger.LogInfo(string.Format("[StarTrophies] Нативные звездные трофеи успешно созданы для {0} видов ({1} предметов).",
                                                speciesCount, speciesCount * 2));
        }

        // Понижаем шанс дропа трофеев у обычных существ: только шансы выше порога,
        // боссов и гарантированные (100%) трофеи не трогаем.
        private static void ReduceCommonTrophyDropChances()
        {
            float cap = ConfigCommonTrophyChanceCap.Value;
            int changedEntries = 0, changedCreatures = 0;
            // The same prefab can surface from all three sources below. The seen set processes it
            // once, so counts and report rows are not duplicated.
            var seen = new HashSet<GameObject>();
            var report = new SortedDictionary<string, string>(); // trophy → одна строка таблицы
            int levelMulCount = 0;
            var drops = PrefabManager.Cache.GetPrefabs(typeof(GameObject));
            if (drops != null)
                foreach (var kvp in drops)
                    AddDropEntries(kvp.Value as GameObject, cap, ref changedEntries, seen, report, ref levelMulCount, ref changedCreatures);
            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
                foreach (var go in ZNetScene.instance.m_prefabs)
                    AddDropEntries(go, cap, ref changedEntries, seen, report, ref levelMulCount, ref changedCreatures);
            // FindObjectsOfTypeAll also returns inactive and asset objects, catching droppers
            // missing from the cache and from ZNetScene.
            foreach (var cd in Resources.FindObjectsOfTypeAll<CharacterDrop>())
                if (cd != null) AddDropEntries(cd.gameObject, cap, ref changedEntries, seen, report, ref levelMulCount, ref changedCreatures);

            Jotunn.Logger.LogInfo($"[StarTrophies] Шанс дропа трофеев понижен до {cap:P0} у {changedEntries} записей " +
                                  $"({changedCreatures} видов существ). Боссы, гарантированные (100%) и уже редкие трофеи не тронуты.");
            if (ConfigDebugDropTable.Value)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"[StarTrophies][DROPS] Трофеи обычных мобов: {report.Count}, из них с m_levelMultiplier=true: {levelMulCount}.");
                foreach (var row in report) sb.AppendLine("  " + row.Key + ": " + row.Value);
                Jotunn.Logger.LogInfo(sb.ToString());
            }
        }

        private static void AddDropEntries(GameObject prefab, float cap, ref int changedEntries, HashSet<GameObject> seen,
                                           SortedDictionary<string, string> report, ref int levelMulCount, ref int changedCreatures)
        {
            // HashSet.Add returns false for a prefab that was already visited, which ends the call
            // early.
            if (prefab == null || !seen.Add(prefab)) return;
            var cd = prefab.GetComponent<CharacterDrop>();
            if (cd == null || cd.m_drops == null) return;
            var ch = prefab.GetComponent<Character>();
            // Boss prefabs are skipped entirely, so their trophy chances stay vanilla and they get
            // no report rows.
            if (ch != null && ch.m_boss) return;
            bool changedCreature = false;
            var list = cd.m_drops;
            for (int i = 0; i < list.Count; i++)
            {
                var d = list[i];
                if (d.m_prefab == null) continue;
                var item = d.m_prefab.GetComponent<ItemDrop>();
                bool isTrophy = item != null && item.m_itemData != null && item.m_itemData.m_shared != null &&
                                item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
                if (!isTrophy) continue;
                float before = d.m_chance;
                // A chance of 1 or more counts as guaranteed. With cap 0.05, an entry at 0.10
                // drops to 0.05, while entries at 0.02 or 1.0 stay unchanged.
                bool guaranteed = d.m_chance >= 1f;
                if (d.m_chance > cap && !guaranteed)
                {
                    d.m_chance = cap;
                    // Writing the entry back keeps the change whether the list holds value-type or
                    // reference-type entries.
                    list[i] = d;
                    changedEntries++;
                    changedCreature = true;
                }
                // Rows are keyed "trophy ← creature" and sorted by that string. The first
                // occurrence of a pair fills the row.
                string key = item.name + " ← " + prefab.name;
                if (!report.ContainsKey(key))
                {
                    if (d.m_levelMultiplier) levelMulCount++;
                    float c = d.m_chance;
                    bool pseudo = c <= 0.30f;
                    bool noAmount = d.m_levelMultiplierNotAmount;
                    // The projected star chances are the capped chance times 2 and times 4. For
                    // example, c = 0.05 shows 1★ 10% and 2★ 20%, and either figure above 0.30 is
                    // tagged as non-pseudo.
                    string mult = d.m_levelMultiplier
                        ? $"1★ {c * 2f:P0}{(c * 2f > 0.30f ? " (без псевдо)" : "")}, 2★ {c * 4f:P0}{(c * 4f > 0.30f ? " (без псевдо)" : "")}, " + (noAmount ? "кол-во не меняется" : "кол-во ×2/×4")
                        : "звёзды не влияют";
                    report[key] = $"{before:P1} → {c:P1}{(guaranteed ? " (гарантированный, не тронут)" : "")}, levelMultiplier={d.m_levelMultiplier}, notAmount={noAmount}, dontScale={d.m_dontScale}, " +
                                  $"псевдо={(pseudo ? "да" : "нет")}; {mult}";
                }
            }
            // A creature counts once, however many of its trophy entries were lowered.
            if (changedCreature) changedCreatures++;
        }

        private static void OnVanillaPrefabsAvailable()
        {
            // The handler unsubscribes on its first call, so it does not run again from this
            // subscription.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;
            if (_trophiesCreated) return;
            CreateStarTrophies();
            _trophiesCreated = true;
            // The cap has its own flag, separate from the trophy flag, and runs right after the
            // clones are created.
            if (!_dropChancesReduced)
            {
                ReduceCommonTrophyDropChances();
                _dropChancesReduced = true;
            }
        }
    }
}
