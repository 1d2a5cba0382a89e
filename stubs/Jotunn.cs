// Small working replacement for the Jotunn modding library, written from the plug-in's calls:
// the prefab cache and clones, translations, item registration, its event and its logger.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        /// <summary>
        /// Writes straight to the console with a fixed [Info] tag, where Jotunn passes the message
        /// to a BepInEx log source.
        /// </summary>
        public static void LogInfo(object data)
        {
            Console.WriteLine("[Info] " + data);
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        /// <summary>
        /// fixReference is ignored here, while Jotunn, when it is true, swaps mock references in
        /// the prefab for the game's real assets on registration.
        /// </summary>
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
        }

        public GameObject ItemPrefab { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        // Вызывает стартовая программа, когда префабы игры загружены.
        internal static void RaiseVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
        }

        public GameObject GetPrefab(string name)
        {
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (go.name == name) return go;
            return null;
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            var clone = Object.Instantiate(prefab);
            clone.name = name;
            return clone;
        }

        // Снимок объектов каждого типа, сделанный при первом запросе.
        public static class Cache
        {
            private static readonly Dictionary<Type, Dictionary<string, Object>> Prefabs =
                new Dictionary<Type, Dictionary<string, Object>>();

            public static Dictionary<string, Object> GetPrefabs(Type type)
            {
                if (!Prefabs.TryGetValue(type, out var byName))
                {
                    Prefabs[type] = byName = new Dictionary<string, Object>();
                    foreach (var obj in Object.FindAll(type)) byName.TryAdd(obj.name, obj);
                }
                return byName;
            }
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        internal readonly Dictionary<string, string> Translations = new Dictionary<string, string>();

        public string TryTranslate(string word)
        {
            return Translations.TryGetValue(word, out string text) ? text : "";
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public bool AddItem(CustomItem customItem)
        {
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            ZNetScene.instance.m_prefabs.Add(customItem.ItemPrefab);
            return true;
        }
    }
}
