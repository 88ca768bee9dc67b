// Stand-in for the game: the map (Minimap) with its pins and explored cells.
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Awake sizes both explored BitArrays to textureSize squared and starts in Small mode. The Map
/// button switches between Small and Large, and Escape drops Large back to Small. Explore ignores
/// cells outside the grid and sets bit y*size+x, so (3,2) at size 256 is bit 515. GetMapData writes
/// the size, every explored bit, every others bit, the count of saved pins, each saved pin, then
/// ZNet's public-position flag. It compresses all of that into an outer package that starts with
/// the integer 8.
/// </summary>
public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public enum PinType { Icon0, Icon1, Icon2, Death = 4, Shout = 7, Player = 10, Ping = 12 }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public Splatform.PlatformUserID m_author;
    }

    public static Minimap instance;
    public GameObject m_smallRoot;
    public GameObject m_largeRoot;
    public RectTransform m_smallMarker;
    public RectTransform m_largeMarker;
    public RectTransform m_windMarker;
    public TMP_Text m_biomeNameSmall;
    public int m_textureSize = 256;
    public BitArray m_explored;
    public BitArray m_exploredOthers;
    public List<PinData> m_pins = new List<PinData>();
    public MapMode m_mode = MapMode.Small;

    public void Awake()
    {
        instance = this;
        m_smallRoot = GuiParts.Add<Image>(transform, "small").gameObject;
        m_largeRoot = GuiParts.Panel(transform, "large");
        m_smallMarker = GuiParts.Add<RectTransform>(m_smallRoot.transform, "player_marker");
        m_largeMarker = GuiParts.Add<RectTransform>(m_largeRoot.transform, "player_marker");
        m_windMarker = GuiParts.Add<RectTransform>(m_smallRoot.transform, "WindIndicator");
        m_biomeNameSmall = GuiParts.Add<TextMeshProUGUI>(m_smallRoot.transform, "biome");
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
        SetMapMode(MapMode.Small);
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public void Update()
    {
        if (TextInput.IsVisible()) return;
        if (ZInput.GetButtonDown("Map")) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        else if (m_mode == MapMode.Large && ZInput.GetKeyDown(KeyCode.Escape, true)) SetMapMode(MapMode.Small);
    }

    public static bool IsOpen() => instance != null && instance.m_largeRoot.activeSelf;

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
        m_largeRoot.SetActive(mode == MapMode.Large);
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name ?? "", m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_icon = GetSprite(type) };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) { m_pins.Remove(pin); }

    public Sprite GetSprite(PinType type) => null;

    public void Explore(int x, int y) { if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize) m_explored[y * m_textureSize + x] = true; }

    public byte[] GetMapData()
    {
        var data = new ZPackage();
        data.Write(m_textureSize);
        for (int i = 0; i < m_explored.Length; i++) data.Write(m_explored[i]);
        for (int i = 0; i < m_exploredOthers.Length; i++) data.Write(m_exploredOthers[i]);
        int count = 0;
        foreach (PinData pin in m_pins) if (pin.m_save) count++;
        data.Write(count);
        foreach (PinData pin in m_pins)
        {
            if (!pin.m_save) continue;
            data.Write(pin.m_name);
            data.Write(pin.m_pos);
            data.Write((int)pin.m_type);
            data.Write(pin.m_checked);
            data.Write(pin.m_ownerID);
            data.Write(pin.m_author.ToString());
        }
        data.Write(ZNet.instance.IsReferencePositionPublic());
        var outer = new ZPackage();
        outer.Write(8);
        outer.WriteCompressed(data);
        return outer.GetArray();
    }

    public byte[] m_savedMapData;

    public void SaveMapData() { if (ZNet.instance != null) m_savedMapData = GetMapData(); }
}
