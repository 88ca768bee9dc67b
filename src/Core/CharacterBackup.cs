/*
 * Before a character is removed from the start menu, reads its save file and writes a verified
 * copy into a backup folder for that character. BeforeRemove re-checks that the menu's pending
 * selection still matches the profile list and the save system, reads the bytes, and passes them
 * to Copy. Copy refuses linked paths and claims or checks the folder through an owner marker. It
 * writes a uniquely named file, verifies it by SHA-256 and prunes the names
 * CharacterBackupRules.Expired returns. Any failure logs a warning, hides the dialog, shows a
 * toast and returns false.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using CyriBex.UI;

namespace CyriBex.Core
{
    /// <summary>Backs up a character only after checking its exact owner is present.</summary>
    internal static class CharacterBackup
    {
        internal static void CheckLinks(string path)
        {
            // Walks from the containing folder up to the root; any existing folder that is a
            // reparse point throws, and folders that do not exist yet are passed over.
            for (var folder = new DirectoryInfo(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))); folder != null; folder = folder.Parent)
                if (folder.Exists && (folder.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Linked backup path refused");
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Linked file refused");
        }

        internal static string Copy(string root, string name, bool cloud, byte[] bytes)
        {
            // Empty input is refused before any folder is created.
            if (bytes == null || bytes.Length == 0) throw new IOException("Empty character file");
            var folder = CharacterBackupRules.Folder(root, name, cloud);
            var owner = Path.Combine(folder, "owner.txt");
            CheckLinks(owner);
            Directory.CreateDirectory(folder);
            // The source is part of the marker, so "local:Name" and "cloud:Name" cannot share one
            // folder.
            var marker = (cloud ? "cloud:" : "local:") + name;
            if (File.Exists(owner))
            {
                if (File.ReadAllText(owner) != marker) throw new IOException("Backup owner does not match");
            }
            else
            {
                // A folder without an owner file is claimed only while empty; CreateNew throws if
                // the owner file appears between the check and the write.
                if (Directory.EnumerateFileSystemEntries(folder).Any()) throw new IOException("Backup folder is not owned");
                using (var writer = new StreamWriter(new FileStream(owner, FileMode.CreateNew)))
                    writer.Write(marker);
            }
            // A UTC timestamp to the millisecond plus a GUID, opened with CreateNew, so an
            // existing backup is never overwritten.
            var path = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N") + ".fch");
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // Flushing through to disk comes before the re-read, so the verification reads
                // what was written.
                stream.Flush(true);
            }
            // Hashes the bytes in memory and the file read back; any mismatch throws before older
            // backups are pruned.
            using (var sha = SHA256.Create()) if (!sha.ComputeHash(bytes).SequenceEqual(sha.ComputeHash(File.ReadAllBytes(path)))) throw new IOException("Backup verification failed");
            foreach (var expired in CharacterBackupRules.Expired(Directory.GetFiles(folder).Select(Path.GetFileName).ToArray(), Path.GetFileName(path)))
            {
                var old = Path.Combine(folder, expired);
                CheckLinks(old);
                // The owner is re-checked before each deletion, so pruning stops if the marker
                // changes mid-loop.
                if (File.ReadAllText(owner) != marker) throw new IOException("Backup owner changed");
                File.Delete(old);
            }
            return path;
        }

        internal static bool BeforeRemove(FejdStartup menu)
        {
            try
            {
                var name = menu.m_tempRemoveCharacterName;
                var source = menu.m_tempRemoveCharacterSource;
                // Only local, cloud and legacy sources are backed up; any other source throws and
                // keeps the character.
                switch (source)
                {
                    case FileHelpers.FileSource.Local:
                    case FileHelpers.FileSource.Cloud:
                    case FileHelpers.FileSource.Legacy:
                        var index = menu.m_tempRemoveCharacterIndex;
                        // The pending name and index must still point at a profile in the menu's
                        // list.
                        if (!CharacterBackupRules.ValidName(name) || menu.m_profiles == null || index < 0 || index >= menu.m_profiles.Count)
                            throw new IOException("Character selection changed");
                        var profile = menu.m_profiles[index];
                        SaveWithBackups save;
                        // The profile, the save system and the primary file must all agree on name
                        // and source, and the primary file must have exactly one path.
                        if (profile.GetFilename() != name || profile.m_fileSource != source ||
                            !SaveSystem.TryGetSaveByName(name, SaveDataType.Character, out save) ||
                            save.IsDeleted || save.PrimaryFile.m_source != source || save.PrimaryFile.AllPaths.Length != 1)
                            throw new IOException("Character selection changed");
                        var original = save.PrimaryFile.PathPrimary;
                        CharacterBackupRules.OwnFile(SaveSystem.GetCharacterFolderPath(source), name, original);
                        // Cloud files are not checked for links.
                        if (source != FileHelpers.FileSource.Cloud) CheckLinks(original);
                        FileReader reader = new FileReader(original, source);
                        byte[] bytes;
                        try
                        {
                            var length = reader.m_binary.BaseStream.Length;
                            // The size must be positive and at most 128 MiB, which also keeps the
                            // int cast below in range.
                            if (length <= 0 || length > 134217728L) throw new IOException("Invalid character file size");
                            bytes = reader.m_binary.ReadBytes((int)length);
                            if (bytes.Length != length) throw new IOException("Incomplete character read");
                        }
                        finally { reader.Dispose(); }
                        // Backups always go under the local character folder; the cloud flag only
                        // selects the folder and the marker.
                        Copy(SaveSystem.GetCharacterFolderPath(FileHelpers.FileSource.Local), name, source == FileHelpers.FileSource.Cloud, bytes);
                        return true;
                    default:
                        throw new IOException("Unknown character source");
                }
            }
            catch (Exception e)
            {
                MwLog.Warn("Character removal canceled: " + e.GetType().Name + ": " + e.Message);
                if (menu.m_removeCharacterDialog != null) menu.m_removeCharacterDialog.SetActive(false);
                if (menu.m_characterSelectScreen != null) Kit.Toast(menu.m_characterSelectScreen.transform, Lang.T("core.backup_failed_character_kept", "Backup failed. Character kept."));
                return false;
            }
        }
    }
}
