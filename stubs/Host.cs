// The start program: plays the game's and the BepInEx loader's part. It builds the game's
// prefabs from a vanilla file, loads the plug-in DLL, adds its [BepInPlugin] class to a new
// GameObject, raises OnVanillaPrefabsAvailable, prints the items and drops, then destroys it.
// Usage: Stubs <plugin.dll> <vanilla.txt>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Host
{
    public static int Main(string[] args)
    {
        LoadVanilla(args[1]);
        // Only the first type carrying [BepInPlugin] is loaded, unlike the BepInEx chainloader,
        // which loads every plug-in class it finds and orders them by dependency.
        var pluginType = Assembly.LoadFrom(Path.GetFullPath(args[0])).GetTypes()
            .First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        var pluginObject = new GameObject("BepInEx_Manager");
        pluginObject.AddComponent(pluginType);
        PrefabManager.RaiseVanillaPrefabsAvailable();
        foreach (var go in ObjectDB.instance.m_items)
        {
            var data = go.GetComponent<ItemDrop>().m_itemData;
            var material = go.GetComponent<Renderer>().sharedMaterials[0];
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "item {0} | {1} | {2} | {3}/{4} | {5:0.##} | {6:0.##} | {7} | {8:0.##}/{9:0.##}/{10:0.##}",
                go.name, data.m_shared.m_name, data.m_shared.m_value, data.m_quality, data.m_shared.m_maxQuality, go.transform.localScale.x,
                data.m_shared.m_scaleByQuality, data.m_dropPrefab?.name, material.GetFloat("_Hue"), material.GetFloat("_Saturation"), material.GetFloat("_Value")));
        }
        foreach (var drops in Resources.FindObjectsOfTypeAll<CharacterDrop>())
            foreach (var drop in drops.m_drops)
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "drop {0} | {1} | {2:0.###}", drops.name, drop.m_prefab.name, drop.m_chance));
        Object.Destroy(pluginObject);
        return 0;
    }

    // Форма файла описана в начале stubs/vanilla.txt
    private static void LoadVanilla(string path)
    {
        var game = new GameObject("_GameMain");
        ObjectDB.instance = game.AddComponent<ObjectDB>();
        ZNetScene.instance = game.AddComponent<ZNetScene>();
        var rows = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#"))
            .Select(l => l.Split('|')).ToList();
        var items = new Dictionary<string, GameObject>();
        foreach (var f in rows.Where(f => f[0] == "item"))
        {
            var go = new GameObject(f[1]);
            var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(f[2]);
            shared.m_name = f[3];
            shared.m_value = int.Parse(f[4]);
            go.AddComponent<Renderer>().sharedMaterials = new[] { new Material(new Shader { name = f[5] }) { name = f[1] } };
            if (f[6].Length > 0) LocalizationManager.Instance.Translations[f[3]] = f[6];
            ObjectDB.instance.m_items.Add(go);
            ZNetScene.instance.m_prefabs.Add(go);
            items[f[1]] = go;
        }
        foreach (var f in rows.Where(f => f[0] == "creature"))
        {
            var go = new GameObject(f[1]);
            go.AddComponent<Character>().m_boss = f[2] == "1";
            if (f[3].Length > 0)
                go.AddComponent<LevelEffects>().m_levelSetups = f[3].Split(';').Select(s => s.Split(',').Select(Parse).ToArray())
                    .Select(v => new LevelEffects.LevelSetup { m_hue = v[0], m_saturation = v[1], m_value = v[2] }).ToList();
            go.AddComponent<CharacterDrop>().m_drops = f[4].Split(',').Select(d => d.Split(':'))
                .Select(d => new CharacterDrop.Drop { m_prefab = items[d[0]], m_chance = Parse(d[1]), m_levelMultiplier = d[2] == "1" }).ToList();
            ZNetScene.instance.m_prefabs.Add(go);
        }
    }

    private static float Parse(string text)
    {
        return float.Parse(text, CultureInfo.InvariantCulture);
    }
}
