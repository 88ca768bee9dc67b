// Stand-in for the game: production stations, creature drops, special status effects and small world pieces.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 10;
    public int m_fuelPerProduct = 4;
    public float m_secPerProduct = 10f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class CookingStation : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "Cooking station";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class Fermenter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public string m_name = "Fermentation barrel";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();
}

public class SE_Stats : StatusEffect
{
    public float m_healthUpFront;
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    public float m_staminaUpFront;
    public float m_staminaOverTime;
    public float m_staminaOverTimeDuration;
    public float m_eitrUpFront;
    public float m_eitrOverTime;
    public float m_eitrOverTimeDuration;
}

public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;
}

public class SE_Cozy : SE_Stats
{
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    /// <summary>
    /// The baseParent and scale arguments are ignored here, unlike the game's EffectList, which
    /// parents and scales what it creates. Each instance is left unparented at its prefab's own
    /// scale, and a null prefab leaves a null slot at the same index of the returned array.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f)
    {
        GameObject[] made = new GameObject[m_effectPrefabs.Length];
        for (int i = 0; i < made.Length; i++)
            if (m_effectPrefabs[i] != null) made[i] = UnityEngine.Object.Instantiate(m_effectPrefabs[i], basePos, baseRot);
        return made;
    }
}

public class Bed : MonoBehaviour
{
    public ZNetView m_nview;
    public void Awake() => m_nview = GetComponent<ZNetView>();
    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;
}

public class TeleportWorld : MonoBehaviour
{
}

public class Ship : MonoBehaviour
{
}

public class Vagon : MonoBehaviour
{
}

// Key-value preferences of the game, kept in a text file under the save folder.
public static class PlatformPrefs
{
    static Dictionary<string, string> s_values;

    static string FilePath => Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "prefs.txt");

    static Dictionary<string, string> Values
    {
        get
        {
            if (s_values != null) return s_values;
            s_values = new Dictionary<string, string>();
            if (File.Exists(FilePath))
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) s_values[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            return s_values;
        }
    }

    public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out string v) ? v : defaultValue;
    public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out string v) && int.TryParse(v, out int i) ? i : defaultValue;
    public static bool GetBool(string key, bool defaultValue = false) => GetInt(key, defaultValue ? 1 : 0) != 0;
    internal static void SetString(string key, string value) => Values[key] = value;
    public static void SetInt(string key, int value) => Values[key] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        List<string> lines = new List<string>();
        foreach (KeyValuePair<string, string> entry in Values) lines.Add(entry.Key + "=" + entry.Value);
        File.WriteAllLines(FilePath, lines);
    }
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    public World m_world;
    public WorldGenerator(World world) { m_world = world; instance = this; }
    public float GetHeight(Vector3 point) => Ground(point);

    // The stand-in world's ground: 50 at the spawn (the origin), sinking under the water level of 30 beyond 400.
    public static float Ground(Vector3 point) => 50f - new Vector2(point.x, point.z).magnitude / 20f;
}

public enum UGCType { CharacterName }

public static class CensorShittyWords
{
    public static HashSet<string> s_blocked = new HashSet<string>();

    public static string FilterUGC(string text, UGCType type, long playerID = 0L)
    {
        if (string.IsNullOrEmpty(text)) return text;
        foreach (string word in s_blocked) text = text.Replace(word, new string('*', word.Length));
        return text;
    }
}

public static class CheatUtils
{
    public static bool HasCheatedProperties(ItemDrop.ItemData item)
        => item.m_quality > item.m_shared.m_maxQuality || item.m_stack > item.m_shared.m_maxStackSize;
}

public static class ZPlayFabMatchmaking
{
    public static bool IsJoinCode(string text)
    {
        if (text == null || text.Length != 6) return false;
        foreach (char c in text) if (!char.IsDigit(c)) return false;
        return true;
    }
}

public static class ServerJoinDataUtils
{
    public static void GetAddressAndPortFromString(string text, out string address, out ushort port)
    {
        port = 2456;
        address = text;
        int colon = text.LastIndexOf(':');
        if (colon > 0 && text.IndexOf(':') == colon && ushort.TryParse(text.Substring(colon + 1), out ushort parsed)) { address = text.Substring(0, colon); port = parsed; }
    }
}
