// Plain stand-in for the game's own types that the plug-in uses: items, the item database,
// the network scene's prefab list, creatures, their drops and their star colours.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_quality = 1;

        public enum ItemType
        {
            None,
            Material,
            Trophy
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public int m_value;
            public int m_maxQuality = 1;
            public float m_scaleByQuality;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
}

public class Character : MonoBehaviour
{
    public bool m_boss;
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    [Serializable]
    public struct Drop
    {
        public GameObject m_prefab;
        public float m_chance;
        public bool m_levelMultiplier;
        public bool m_levelMultiplierNotAmount;
        public bool m_dontScale;
    }
}

public class LevelEffects : MonoBehaviour
{
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();

    [Serializable]
    public class LevelSetup
    {
        public float m_hue;
        public float m_saturation;
        public float m_value;
    }
}
