/*
 * Gives a star-trophy clone the tint the game gives a creature of the same star level.
 * FindLevelEffects looks through every loaded CharacterDrop for a non-boss creature that drops the
 * vanilla trophy and has a LevelEffects setup at index star. ApplyNativeStarColor then writes that
 * setup's hue, saturation and value into fresh copies of the clone's materials. For trophies on
 * the plug-in's debug list, DumpTrophy logs the renderers and the creature's setups on the 1★
 * call.
 */
using System.Linq;
using UnityEngine;

namespace StarTrophies
{
    public static class NativeStarColorizer
    {
        // Красим клон так же, как игра красит моба с этим числом звёзд (star: 0 — 1★, 1 — 2★)
        public static void ApplyNativeStarColor(GameObject trophy, GameObject clone, int star)
        {
            var levelEffects = FindLevelEffects(trophy, star);
            // Отладочный разбор — один раз на трофей, при создании 1★
            if (star == 0 && StarTrophiesPlugin.IsDebugDumpTrophy(trophy.name))
                DumpTrophy(trophy, levelEffects);
            // With no matching creature, the clone keeps the vanilla trophy's shared materials and
            // look.
            if (levelEffects == null) return;

            // Index star is in range because FindLevelEffects returns only setups with Count >
            // star; for star 1 that means at least two entries.
            var setup = levelEffects.m_levelSetups[star];
            foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
            {
                // Свои копии материалов, чтобы ванильный трофей сохранил свой вид
                var materials = renderer.sharedMaterials.ToArray();
                for (int i = 0; i < materials.Length; i++)
                {
                    // Null slots stay null, so the array keeps its length and slot order.
                    if (materials[i] == null) continue;
                    materials[i] = new Material(materials[i]);
                    materials[i].SetFloat("_Hue", setup.m_hue);
                    materials[i].SetFloat("_Saturation", setup.m_saturation);
                    materials[i].SetFloat("_Value", setup.m_value);
                }
                // Assigning the array back is what attaches the copies; ToArray made a separate
                // array, so editing it alone would leave the renderer unchanged.
                renderer.sharedMaterials = materials;
            }
        }

        // LevelEffects обычного (не босса) моба, у которого трофей в дропе и есть настройка этой звезды
        private static LevelEffects FindLevelEffects(GameObject trophy, int star)
        {
            foreach (var cd in Resources.FindObjectsOfTypeAll<CharacterDrop>())
            {
                // Drop entries are compared by prefab reference, not by name, and the first
                // creature that passes every check supplies the colour.
                if (cd == null || cd.m_drops == null || !cd.m_drops.Any(d => d.m_prefab == trophy)) continue;
                var ch = cd.gameObject.GetComponent<Character>();
                // A creature without a Character component is not treated as a boss.
                if (ch != null && ch.m_boss) continue;
                var effects = cd.gameObject.GetComponentsInChildren<LevelEffects>(true).FirstOrDefault();
                if (effects != null && effects.m_levelSetups != null && effects.m_levelSetups.Count > star) return effects;
            }
            return null;
        }

        private static void DumpTrophy(GameObject trophy, LevelEffects levelEffects)
        {
            string prefix = "[StarTrophies][DUMP] " + trophy.name + ": ";
            foreach (var renderer in trophy.GetComponentsInChildren<Renderer>(true))
                foreach (var material in renderer.sharedMaterials.Where(m => m != null))
                    Jotunn.Logger.LogInfo(prefix + $"рендер {renderer.name}, материал {material.name}, шейдер {material.shader?.name}");
            if (levelEffects == null)
                Jotunn.Logger.LogInfo(prefix + "LevelEffects моба не найден");
            else
                for (int i = 0; i < levelEffects.m_levelSetups.Count; i++)
                {
                    var s = levelEffects.m_levelSetups[i];
                    Jotunn.Logger.LogInfo(prefix + $"моб {levelEffects.name}, LevelEffects {i + 1}★: hue={s.m_hue}, saturation={s.m_saturation}, value={s.m_value}");
                }
        }
    }
}
