// Stand-in for the game: save folders, files, worlds, character profiles and small helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < str.Length; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1) break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public static class Utils
{
    public enum IterativeSearchType { DepthFirst }

    public static string s_saveDataPath;

    public static string GetSaveDataPath(FileHelpers.FileSource fileSource)
    {
        string root = s_saveDataPath ?? Application.persistentDataPath ?? Path.Combine(Path.GetTempPath(), "game-saves");
        return fileSource == FileHelpers.FileSource.Cloud ? Path.Combine(root, "cloud") : root;
    }

    public static long GenerateUID() => ((long)Environment.TickCount << 20) ^ new System.Random().Next(1, int.MaxValue);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (clone >= 0) name = name.Substring(0, clone);
        int space = name.IndexOf(' ');
        return (space >= 0 ? name.Substring(0, space) : name).Trim();
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        for (int i = 0; i < aParent.childCount; i++)
        {
            Transform child = aParent.GetChild(i);
            if (child.name == aName) return child;
            Transform found = FindChild(child, aName, searchType);
            if (found != null) return found;
        }
        return null;
    }

    public static float DistanceXZ(Vector3 a, Vector3 b) { float x = a.x - b.x, z = a.z - b.z; return (float)Math.Sqrt(x * x + z * z); }
}

public static class FileHelpers
{
    public enum FileSource { Local = 2, Cloud = 4, Legacy = 8 }
    public enum FileHelperType { Binary, Stream }

    public struct FileLocation
    {
        public FileSource m_fileSource;
        public string m_path;
        public FileLocation(FileSource fileSource, string path) { m_fileSource = fileSource; m_path = path; }
    }

    /// <summary>
    /// Always false in this stub; the real class reports whether cloud storage is available and
    /// turned on, so code that branches on it never takes the cloud path here.
    /// </summary>
    public static bool CloudStorageSupportedAndEnabled => false;

    public static string GetSourceString(FileSource source) => source switch
    {
        FileSource.Local => "$file_source_local",
        FileSource.Cloud => "$file_source_cloud",
        FileSource.Legacy => "$file_source_legacy",
        _ => "$file_source_unknown"
    };

    /// <summary>
    /// The source argument is ignored, so this always deletes the local file at path, even for a
    /// cloud source that the real class would remove from cloud storage.
    /// </summary>
    public static void Delete(string path, FileSource source) => File.Delete(path);
}

public class FileWriter
{
    public enum WriterStatus { Initialized, Closed, Finished, Failed }

    public string m_path;
    public FileHelpers.FileSource m_fileSource;
    public FileHelpers.FileHelperType m_type;
    public BinaryWriter m_binary;
    public StreamWriter m_stream;
    public MemoryStream m_memory = new MemoryStream();
    public WriterStatus Status = WriterStatus.Initialized;

    public FileWriter(string path, FileHelpers.FileHelperType type = FileHelpers.FileHelperType.Binary, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        m_path = path;
        m_type = type;
        m_fileSource = fileSource;
        if (type == FileHelpers.FileHelperType.Binary) m_binary = new BinaryWriter(m_memory);
        else m_stream = new StreamWriter(m_memory, new UTF8Encoding(false));
    }

    public void Finish()
    {
        try
        {
            m_binary?.Flush();
            m_stream?.Flush();
            string dir = Path.GetDirectoryName(m_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(m_path, m_memory.ToArray());
            Status = WriterStatus.Finished;
        }
        catch
        {
            Status = WriterStatus.Failed;
            throw;
        }
    }
}

public class FileReader : IDisposable
{
    public BinaryReader m_binary;
    public StreamReader m_stream;

    public FileReader(string path, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local, FileHelpers.FileHelperType fileHelperType = FileHelpers.FileHelperType.Binary)
    {
        FileStream file = File.OpenRead(path);
        if (fileHelperType == FileHelpers.FileHelperType.Binary) m_binary = new BinaryReader(file);
        else m_stream = new StreamReader(file);
    }

    public void Dispose()
    {
        m_binary?.Dispose();
        m_stream?.Dispose();
    }
}

public enum SaveDataType { World, Character }

[Flags]
public enum SaveSystemSessionFlags { None = 0, Quitting = 1 }

public class SaveFile
{
    public FileHelpers.FileSource m_source;
    public string PathPrimary;
    public string[] AllPaths;
    public DateTime LastModified => File.Exists(PathPrimary) ? File.GetLastWriteTimeUtc(PathPrimary) : DateTime.MinValue;
    public SaveFile(string path, FileHelpers.FileSource source) { PathPrimary = path; AllPaths = new[] { path }; m_source = source; }
}

public class SaveWithBackups
{
    public SaveFile PrimaryFile;
    public bool IsDeleted;
}

public static class SaveSystem
{
    public static uint s_saveNumber;
    public static SaveSystemSessionFlags s_sessionFlags;
    public static bool s_saving;

    public static string GetCharacterFolderPath(FileHelpers.FileSource source) => Path.Combine(Utils.GetSaveDataPath(source), "characters");
    public static string GetWorldFolderPath(FileHelpers.FileSource source) => Path.Combine(Utils.GetSaveDataPath(source), "worlds");
    public static string MainOKFileName(bool backup) => backup ? "save.old.ok" : "save.ok";
    public static uint GetSaveNumber() => s_saveNumber;
    public static bool HasSessionFlag(SaveSystemSessionFlags flag) => (s_sessionFlags & flag) != 0;

    public static void BeginSave(FileHelpers.FileSource fileSource) => s_saving = true;

    public static void EndSave(bool writeOK)
    {
        s_saving = false;
        if (writeOK) s_saveNumber++;
    }

    public static bool TryGetSaveByName(string name, SaveDataType dataType, out SaveWithBackups save)
    {
        foreach (FileHelpers.FileSource source in new[] { FileHelpers.FileSource.Local, FileHelpers.FileSource.Cloud })
        {
            string path = dataType == SaveDataType.Character
                ? Path.Combine(GetCharacterFolderPath(source), name + ".fch")
                : Path.Combine(GetWorldFolderPath(source), name + ".fwl");
            if (!File.Exists(path)) continue;
            save = new SaveWithBackups { PrimaryFile = new SaveFile(path, source) };
            return true;
        }
        save = null;
        return false;
    }

    public static List<World> GetWorldList()
    {
        List<World> worlds = new List<World>();
        string dir = GetWorldFolderPath(FileHelpers.FileSource.Local);
        if (!Directory.Exists(dir)) return worlds;
        foreach (string file in Directory.GetFiles(dir, "*.fwl"))
        {
            World world = World.LoadWorld(Path.GetFileNameWithoutExtension(file), FileHelpers.FileSource.Local);
            if (world != null) worlds.Add(world);
        }
        return worlds;
    }

    public static List<PlayerProfile> GetAllPlayerProfiles()
    {
        List<PlayerProfile> profiles = new List<PlayerProfile>();
        string dir = GetCharacterFolderPath(FileHelpers.FileSource.Local);
        if (!Directory.Exists(dir)) return profiles;
        foreach (string file in Directory.GetFiles(dir, "*.fch"))
        {
            PlayerProfile profile = new PlayerProfile(Path.GetFileNameWithoutExtension(file), FileHelpers.FileSource.Local);
            if (profile.Load()) profiles.Add(profile);
        }
        return profiles;
    }
}

public class World
{
    public enum SaveDataError { None, Corrupt, MissingMeta }

    public string m_name = "";
    public string m_worldName = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public int m_worldGenVersion;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public SaveDataError m_dataError;
    public List<string> m_startingGlobalKeys = new List<string>();

    public World() { }

    public World(string name, string seed)
    {
        m_name = name;
        m_worldName = name;
        m_seedName = seed;
        m_seed = string.IsNullOrEmpty(seed) ? 0 : seed.GetStableHashCode();
        m_uid = name.GetStableHashCode() + Utils.GenerateUID();
    }

    public static string GenerateSeed()
    {
        const string chars = "abcdefghijklmnpqrstuvwxyzABCDEFGHIJKLMNPQRSTUVWXYZ023456789";
        System.Random random = new System.Random();
        char[] seed = new char[10];
        for (int i = 0; i < seed.Length; i++) seed[i] = chars[random.Next(chars.Length)];
        return new string(seed);
    }

    public string GetRootPath(FileHelpers.FileSource fileSource) => Path.Combine(SaveSystem.GetWorldFolderPath(fileSource), m_worldName);
    public string GetSaveDirectory(FileHelpers.FileSource fileSource) => SaveSystem.GetWorldFolderPath(fileSource) + Path.DirectorySeparatorChar;
    public string GetMetaPath(FileHelpers.FileSource fileSource) => GetRootPath(fileSource) + ".fwl";
    public string GetDBPath(FileHelpers.FileSource fileSource) => GetRootPath(fileSource) + ".db";

    public bool SaveWorldMetaData()
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(m_name); pkg.Write(m_seedName); pkg.Write(m_seed); pkg.Write(m_uid); pkg.Write(m_worldGenVersion);
        pkg.Write(m_startingGlobalKeys.Count);
        foreach (string key in m_startingGlobalKeys) pkg.Write(key);
        FileWriter writer = new FileWriter(GetMetaPath(m_fileSource), FileHelpers.FileHelperType.Binary, m_fileSource);
        writer.m_binary.Write(pkg.GetArray());
        writer.Finish();
        return writer.Status == FileWriter.WriterStatus.Finished;
    }

    public static World LoadWorld(string name, FileHelpers.FileSource fileSource)
    {
        World world = new World { m_worldName = name, m_name = name, m_fileSource = fileSource };
        string path = world.GetMetaPath(fileSource);
        if (!File.Exists(path)) { world.m_dataError = SaveDataError.MissingMeta; return world; }
        try
        {
            ZPackage pkg = new ZPackage(File.ReadAllBytes(path));
            world.m_name = pkg.ReadString(); world.m_seedName = pkg.ReadString(); world.m_seed = pkg.ReadInt(); world.m_uid = pkg.ReadLong();
            world.m_worldGenVersion = pkg.ReadInt();
            int keys = pkg.ReadInt();
            for (int i = 0; i < keys; i++) world.m_startingGlobalKeys.Add(pkg.ReadString());
        }
        catch (Exception) { world.m_dataError = SaveDataError.Corrupt; }
        return world;
    }
}

public enum PlayerStatType { Deaths, EnemyKills, BossKills, TimeInBase, TimeOutOfBase }

public class PlayerProfile
{
    public class PlayerStats
    {
        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
        public Dictionary<string, float>[] m_enemyStats = { new Dictionary<string, float>() };
        public float this[PlayerStatType type]
        {
            get => m_stats.TryGetValue(type, out float v) ? v : 0f;
            set => m_stats[type] = value;
        }
    }

    public static bool s_bypassCheatChecks;
    public string m_filename = "";
    public string m_playerName = "";
    public long m_playerID;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;
    public PlayerStats[] m_playerStats = { new PlayerStats() };
    public byte[] m_playerData;
    public Vector3 m_homePoint;
    public Vector3 m_customSpawnPoint;
    public bool m_haveCustomSpawnPoint;
    public Vector3 m_logoutPoint;
    public bool m_haveLogoutPoint;
    public Vector3 m_deathPoint;
    public bool m_haveDeathPoint;

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        m_filename = filename ?? "";
        m_fileSource = fileSource;
        m_playerID = Utils.GenerateUID();
    }

    public string GetName() => m_playerName;
    public string GetFilename() => m_filename;
    public long GetPlayerID() => m_playerID;
    public string GetPath() => Path.Combine(SaveSystem.GetCharacterFolderPath(m_fileSource), m_filename + ".fch");
    public Vector3 GetHomePoint() => m_homePoint;
    public bool HaveCustomSpawnPoint() => m_haveCustomSpawnPoint;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint;
    public void SetLogoutPoint(Vector3 point) { m_logoutPoint = point; m_haveLogoutPoint = true; }
    public void SetDeathPoint(Vector3 point) { m_deathPoint = point; m_haveDeathPoint = true; }
    public bool HaveDeathPoint() => m_haveDeathPoint;
    public Vector3 GetDeathPoint() => m_deathPoint;

    public void SavePlayerData(Player player)
    {
        ZPackage pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
        else player.GiveDefaultItems();
    }

    public bool Save() => SavePlayerToDisk();

    public bool SavePlayerToDisk()
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(m_playerID);
        pkg.Write(m_playerName);
        pkg.Write(m_homePoint);
        pkg.Write(m_haveCustomSpawnPoint);
        pkg.Write(m_customSpawnPoint);
        PlayerStats stats = m_playerStats[0];
        pkg.Write(stats.m_stats.Count);
        foreach (var stat in stats.m_stats) { pkg.Write((int)stat.Key); pkg.Write(stat.Value); }
        pkg.Write(stats.m_enemyStats[0].Count);
        foreach (var kill in stats.m_enemyStats[0]) { pkg.Write(kill.Key); pkg.Write(kill.Value); }
        pkg.Write(m_playerData != null);
        if (m_playerData != null) pkg.Write(m_playerData);
        FileWriter writer = new FileWriter(GetPath(), FileHelpers.FileHelperType.Binary, m_fileSource);
        writer.m_binary.Write(pkg.GetArray());
        writer.Finish();
        return writer.Status == FileWriter.WriterStatus.Finished;
    }

    public bool Load()
    {
        string path = GetPath();
        if (!File.Exists(path)) return false;
        try
        {
            ZPackage pkg = new ZPackage(File.ReadAllBytes(path));
            m_playerID = pkg.ReadLong();
            m_playerName = pkg.ReadString();
            m_homePoint = pkg.ReadVector3();
            m_haveCustomSpawnPoint = pkg.ReadBool();
            m_customSpawnPoint = pkg.ReadVector3();
            PlayerStats stats = m_playerStats[0];
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++) stats.m_stats[(PlayerStatType)pkg.ReadInt()] = pkg.ReadSingle();
            count = pkg.ReadInt();
            for (int i = 0; i < count; i++) stats.m_enemyStats[0][pkg.ReadString()] = pkg.ReadSingle();
            m_playerData = pkg.ReadBool() ? pkg.ReadByteArray() : null;
            return true;
        }
        catch (Exception e)
        {
            ZLog.LogWarning("Failed to load character " + m_filename + ": " + e.Message);
            return false;
        }
    }
}
