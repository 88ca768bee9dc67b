// Stand-in for the game: the running game session, camera, environment, platform users and server lists.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Splatform
{
    public struct Platform : IEquatable<Platform>
    {
        public readonly string m_name;
        public Platform(string name) { m_name = name ?? ""; }
        public bool Equals(Platform other) => (m_name ?? "") == (other.m_name ?? "");
        public override bool Equals(object obj) => obj is Platform other && Equals(other);
        public override int GetHashCode() => (m_name ?? "").GetHashCode();
        public static bool operator ==(Platform a, Platform b) => a.Equals(b);
        public static bool operator !=(Platform a, Platform b) => !a.Equals(b);
        public override string ToString() => m_name ?? "";
    }

    public struct PlatformUserID : IEquatable<PlatformUserID>
    {
        const ulong FilterKey = 11400714819323198485UL;
        public Platform m_platform;
        public string m_userID;

        public PlatformUserID(Platform platform, string userID) { m_platform = platform; m_userID = userID ?? ""; }
        public PlatformUserID(Platform platform, ulong userID, bool filter)
        {
            m_platform = platform;
            m_userID = (filter ? userID * FilterKey : userID).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // The filtered form hides an account number (top byte 0 or 1) behind a reversible multiplication.
        public static PlatformUserID FilterPlatformUserID(PlatformUserID user)
            => ulong.TryParse(user.m_userID, out ulong number) && !IsPlatformUserIDNumberFiltered(user) ? new PlatformUserID(user.m_platform, number, true) : user;

        public static bool IsPlatformUserIDNumberFiltered(PlatformUserID user) => ulong.TryParse(user.m_userID, out ulong number) && number >> 56 > 1;

        public static bool TryParse(string text, out PlatformUserID user)
        {
            int split = text == null ? -1 : text.IndexOf('_');
            if (split <= 0 || split == text.Length - 1) { user = default; return false; }
            user = new PlatformUserID(new Platform(text.Substring(0, split)), text.Substring(split + 1));
            return true;
        }

        public bool Equals(PlatformUserID other) => m_platform == other.m_platform && m_userID == other.m_userID;
        public override bool Equals(object obj) => obj is PlatformUserID other && Equals(other);
        public override int GetHashCode() => m_platform.GetHashCode() ^ (m_userID ?? "").GetHashCode();
        public override string ToString() => m_platform + "_" + m_userID;
    }
}

public class UserInfo
{
    public static UserInfo s_localUser;
    public string Name = "";
    public Splatform.PlatformUserID UserId;

    // Two copies on one machine tell their users apart by this environment value (the host may set it).
    public static UserInfo GetLocalUser() => s_localUser ??= new UserInfo { Name = Environment.UserName, UserId = new Splatform.PlatformUserID(new Splatform.Platform("Steam"), Environment.GetEnvironmentVariable("CYRIBEX_USER_ID") ?? "76561190000000001") };
    public string GetDisplayName() => Name;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_skillReductionRate = 1f;
    public static int m_worldLevel;
    public static bool s_paused;
    public static PlayerProfile m_profile;
    public GameObject m_playerPrefab;
    public string m_StartLocation = "StartTemple";
    public bool m_requestRespawn;
    public float m_respawnWait;
    public bool m_firstSpawn = true;
    public bool m_shuttingDown;
    public int m_worldLevelGearBaseAC = 38;
    public int m_worldLevelGearBaseDamage = 24;
    public HashSet<int> PortalPrefabHash = new HashSet<int> { "portal_wood".GetStableHashCode(), "portal_stone".GetStableHashCode() };

    public static bool IsPaused() => s_paused;
    public static void Pause() => s_paused = true;
    public static void Unpause() => s_paused = false;
    public static void SetProfile(PlayerProfile profile) => m_profile = profile;

    public void Awake()
    {
        instance = this;
        m_profile ??= new PlayerProfile("player", FileHelpers.FileSource.Local) { m_playerName = "Player" };
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() => m_profile;

    public void Start()
    {
        if (Player.m_localPlayer == null) SpawnPlayer(m_profile.HaveCustomSpawnPoint() ? m_profile.GetCustomSpawnPoint() : m_profile.GetHomePoint());
    }

    public void Update() => UpdateRespawn(Time.deltaTime);

    public bool WaitingForRespawn() => m_requestRespawn;

    public void Logout()
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        SavePlayerProfile(true);
        ZNet.instance?.SaveWorld(true);
        new GameObject("SceneLoader").AddComponent<SceneLoader>().sceneName = "start";
    }

    public void RequestRespawn(float delay)
    {
        m_requestRespawn = true;
        m_respawnWait = delay;
    }

    public void UpdateRespawn(float dt)
    {
        if (!m_requestRespawn) return;
        m_respawnWait -= dt;
        if (m_respawnWait > 0f) return;
        m_requestRespawn = false;
        SpawnPlayer(m_profile.HaveCustomSpawnPoint() ? m_profile.GetCustomSpawnPoint() : m_profile.GetHomePoint());
    }

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        if (Player.m_localPlayer != null && !Player.m_localPlayer.IsDead()) return Player.m_localPlayer;
        bool respawn = Player.m_localPlayer != null;
        if (respawn)
        {
            m_profile.SavePlayerData(Player.m_localPlayer);
            Player.m_localPlayer.m_nview.Destroy();
        }
        GameObject go = m_playerPrefab != null ? UnityEngine.Object.Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity) : new GameObject("Player");
        if (go.GetComponent<ZNetView>() == null) go.AddComponent<ZNetView>();
        Player player = go.GetComponent<Player>() ?? go.AddComponent<Player>();
        if (ZNet.instance != null) ZNet.instance.SetCharacterID(player.GetZDOID());
        player.SetLocalPlayer();
        m_profile.LoadPlayerData(player);
        if (respawn) player.SetHealth(player.GetMaxHealth());
        player.OnSpawned(m_firstSpawn);
        m_firstSpawn = false;
        return player;
    }

    public void SavePlayerProfile(bool setLogoutPoint)
    {
        if (Player.m_localPlayer != null)
        {
            m_profile.SavePlayerData(Player.m_localPlayer);
            if (Minimap.instance != null) Minimap.instance.SaveMapData();
            if (setLogoutPoint) m_profile.SetLogoutPoint(Player.m_localPlayer.transform.position);
        }
        m_profile.Save();
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 8f;
    public float m_zoomSens = 10f;

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }
    public void LateUpdate() => UpdateCamera(Time.deltaTime);

    public void UpdateCamera(float dt)
    {
        if (Player.m_localPlayer == null) return;
        float wheel = ZInput.GetMouseScrollWheel();
        if (wheel != 0f) m_distance -= wheel / 200f * m_zoomSens;
        if (ZInput.GetMouseScrollWheel() < 0f && m_distance < m_minDistance) m_distance = m_minDistance;
        m_distance = Mathf.Clamp(m_distance, m_minDistance, m_maxDistance);
        Transform target = Player.m_localPlayer.transform;
        transform.position = target.position - target.forward * m_distance + Vector3.up * 2f;
        transform.rotation = target.rotation;
    }
}

public class EnvSetup
{
    public string m_name = "Clear";
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;
    public List<EnvSetup> m_environments = new List<EnvSetup> { new EnvSetup() };
    public string m_forceEnv = "";
    public double m_totalSeconds;

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }
    public void Update() => m_totalSeconds += Time.deltaTime;

    public int GetDay() => (int)((m_totalSeconds + m_dayLengthSec * 0.15) / m_dayLengthSec);
    public float GetDayFraction() => (float)((m_totalSeconds + m_dayLengthSec * 0.15) % m_dayLengthSec / m_dayLengthSec);
    public void SetForceEnvironment(string env) => m_forceEnv = env;
    public EnvSetup GetCurrentEnvironment() => m_environments.Find(e => e.m_name == m_forceEnv) ?? m_environments[0];
}

public class Feedback : MonoBehaviour
{
    public static Feedback m_instance;
    public void Awake() { m_instance = this; }
    public void OnDestroy() { if (m_instance == this) m_instance = null; }
    public static bool IsVisible() => m_instance != null;
}

public class DLCMan : MonoBehaviour
{
    public static DLCMan instance;
    public HashSet<string> m_installed = new HashSet<string>();
    public void Awake() { instance = this; }
    public bool IsDLCInstalled(string name) => string.IsNullOrEmpty(name) || m_installed.Contains(name);
}

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 10f;
    public ZNetView m_nview;
    public Piece m_piece;
    public List<long> m_permitted = new List<long>();
    public void Awake() { m_allAreas.Add(this); m_nview = GetComponent<ZNetView>(); m_piece = GetComponent<Piece>(); }
    public bool IsPermitted(long playerID) => m_permitted.Contains(playerID);
    public void OnDestroy() => m_allAreas.Remove(this);
    public bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled");
    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;
}

public class LocationProxy : MonoBehaviour
{
}

public enum ServerJoinDataType { None, Dedicated }

public struct ServerJoinData : IEquatable<ServerJoinData>
{
    public static readonly ServerJoinData None = default;
    public ServerJoinDataType m_type;
    public string m_host;
    public ushort m_port;

    public ServerJoinData(string host, ushort port) { m_type = ServerJoinDataType.Dedicated; m_host = host; m_port = port; }

    public bool IsValid => m_type != ServerJoinDataType.None && !string.IsNullOrEmpty(m_host);
    public bool Equals(ServerJoinData other) => m_type == other.m_type && m_host == other.m_host && m_port == other.m_port;
    public override bool Equals(object obj) => obj is ServerJoinData other && Equals(other);
    public override int GetHashCode() => (m_host ?? "").GetHashCode() ^ m_port ^ (int)m_type;
    public static bool operator ==(ServerJoinData a, ServerJoinData b) => a.Equals(b);
    public static bool operator !=(ServerJoinData a, ServerJoinData b) => !a.Equals(b);
    public override string ToString() => m_host + ":" + m_port;
}

public struct ServerNameAtTimePoint
{
    public string m_name;
    public DateTime m_timePoint;
    public ServerNameAtTimePoint(string name, DateTime timePoint) { m_name = name; m_timePoint = timePoint; }
}

public class ServerMatchmakingData
{
    public string m_serverName = "";
    public string m_gameVersion = "";
    public uint m_networkVersion;
    public bool m_isPasswordProtected;
    public bool m_isCrossplay;
    public bool m_online;
}

public static class MultiBackendMatchmaking
{
    public static Dictionary<ServerJoinData, ServerMatchmakingData> s_data = new Dictionary<ServerJoinData, ServerMatchmakingData>();

    /// <summary>
    /// The newerThan argument is ignored, and nothing is fetched from any matchmaking backend. The
    /// only data is what SetServerName put in s_data. An unknown server gets a fresh entry named by
    /// its host:port text, with every flag false and a network version of 0.
    /// </summary>
    public static ServerMatchmakingData GetServerMatchmakingData(ServerJoinData joinData, DateTime newerThan)
        => s_data.TryGetValue(joinData, out ServerMatchmakingData data) ? data : new ServerMatchmakingData { m_serverName = joinData.ToString() };

    public static void SetServerName(ServerJoinData joinData, ServerNameAtTimePoint name)
    {
        if (!s_data.TryGetValue(joinData, out ServerMatchmakingData data)) s_data[joinData] = data = new ServerMatchmakingData();
        data.m_serverName = name.m_name;
    }
}

public class ServerListEntryData
{
    public ServerJoinData m_joinData;
    public string m_serverName = "";
    public string m_gameVersion = "";
    public uint m_playerCount;
    public uint m_playerLimit;
    public DateTime m_timeStampUtc = DateTime.UtcNow;

    public ServerListEntryData(ServerJoinData joinData, string serverName) { m_joinData = joinData; m_serverName = serverName; }

    ServerMatchmakingData Data => MultiBackendMatchmaking.s_data.TryGetValue(m_joinData, out ServerMatchmakingData data) ? data : null;
    public bool HasMatchmakingData => Data != null;
    public bool IsOnline => Data != null && Data.m_online;
    public bool IsAvailable => Data != null;
    public bool IsCrossplay => Data != null && Data.m_isCrossplay;
    public bool IsPasswordProtected => Data != null && Data.m_isPasswordProtected;
}

public interface IServerList
{
    string DisplayName { get; }
    bool CanRefresh { get; }
    DateTime LastRefreshTimeUtc { get; }
    event Action ServerListUpdated;
    void Tick();
    void OnClose();
    void Refresh();
    void SetFilter(string filter, bool refresh);
    void GetFilteredList(List<ServerListEntryData> list);
}

// A favourites or recent list of servers, kept in a text file.
public class LocalServerList : IServerList
{
    public string m_name;
    public string m_path;
    public string m_filter = "";
    public List<ServerJoinData> m_servers = new List<ServerJoinData>();
    public DateTime LastRefreshTimeUtc { get; private set; } = DateTime.UtcNow;

    public LocalServerList(string name = "", string path = null)
    {
        m_name = name;
        m_path = path;
        if (path == null || !File.Exists(path)) return;
        foreach (string line in File.ReadAllLines(path))
        {
            int colon = line.LastIndexOf(':');
            if (colon > 0 && ushort.TryParse(line.Substring(colon + 1), out ushort port)) m_servers.Add(new ServerJoinData(line.Substring(0, colon), port));
        }
    }

    public string DisplayName => m_name;
    public bool CanRefresh => true;
    public event Action ServerListUpdated;
    public bool Contains(ServerJoinData server) => m_servers.Contains(server);
    public int Count => m_servers.Count;
    public bool TryGetIndexOf(ServerJoinData server, out int index) => (index = m_servers.IndexOf(server)) >= 0;

    public void Swap(int a, int b)
    {
        (m_servers[a], m_servers[b]) = (m_servers[b], m_servers[a]);
        Save();
    }

    public void Add(ServerJoinData server)
    {
        if (m_servers.Contains(server)) return;
        m_servers.Add(server);
        Save();
    }

    public void Remove(ServerJoinData server)
    {
        if (m_servers.Remove(server)) Save();
    }

    public void Save()
    {
        if (m_path == null) { ServerListUpdated?.Invoke(); return; }
        Directory.CreateDirectory(Path.GetDirectoryName(m_path));
        List<string> lines = new List<string>();
        foreach (ServerJoinData server in m_servers) lines.Add(server.ToString());
        File.WriteAllLines(m_path, lines);
        ServerListUpdated?.Invoke();
    }

    public void Refresh() { LastRefreshTimeUtc = DateTime.UtcNow; ServerListUpdated?.Invoke(); }
    public void Tick() { }
    public void OnClose() { }
    public void SetFilter(string filter, bool refresh) { m_filter = filter ?? ""; if (refresh) Refresh(); }

    public void GetFilteredList(List<ServerListEntryData> list)
    {
        foreach (ServerJoinData server in m_servers)
        {
            string name = MultiBackendMatchmaking.GetServerMatchmakingData(server, default).m_serverName;
            if (m_filter.Length == 0 || name.IndexOf(m_filter, StringComparison.OrdinalIgnoreCase) >= 0) list.Add(new ServerListEntryData(server, name));
        }
    }
}
