/*
 * Checks character names for use as file names, confirms that a chosen character file is the
 * `.fch` file for that name directly under a rooted folder, builds backup folder paths, selects
 * backups past the retention count, and formats play statistics. Folder calls OwnFile first, so a
 * bad name or root throws before any backup path is built.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Globalization;

namespace CyriBex.Core
{
    public static class CharacterBackupRules
    {
        /// <summary>
        /// Number of backups retained per folder; Expired returns the rest.
        /// </summary>
        public const int Keep = 5;
        public static bool ValidName(string name)
        {
            // Windows file names cannot end in a dot or a space.
            if (string.IsNullOrWhiteSpace(name) || name == "." || name == ".." || name.EndsWith(".") || name.EndsWith(" "))
            {
                return false;
            }
            if (name.Any(c => c < ' ' || "<>:\"/\\|?*".IndexOf(c) >= 0))
            {
                return false;
            }
            // Only the text before the first dot is tested, so "con.txt" is rejected but "CON1" is
            // accepted.
            return !Regex.IsMatch(name.Split('.')[0], "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase);
        }
        public static string OwnFile(string root, string name, string candidate)
        {
            if (!ValidName(name) || string.IsNullOrEmpty(root) || !Path.IsPathRooted(root))
            {
                throw new ArgumentException("Invalid character path");
            }
            string own = Path.GetFullPath(Path.Combine(root, name + ".fch"));
            // The candidate must be rooted, be named exactly name.fch (ignoring case) and resolve
            // to the same full path; with root C:\Saves and name Ann, C:\Saves\x\..\Ann.fch
            // passes.
            if (string.IsNullOrEmpty(candidate) ||
                !Path.IsPathRooted(candidate) ||
                !string.Equals(Path.GetFileName(candidate), name + ".fch", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(own, Path.GetFullPath(candidate), StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Character file does not match the selection");
            }
            return own;
        }
        public static string Folder(string localRoot, string name, bool cloud)
        {
            OwnFile(localRoot, name, Path.Combine(localRoot, name + ".fch"));
            return Path.Combine(Path.GetFullPath(localRoot), "CyriBex-backups", cloud ? "cloud" : "local", name);
        }
        public static bool BackupName(string file)
        {
            return Regex.IsMatch(file ?? "", @"^\d{8}T\d{9}Z-[0-9a-f]{32}\.fch$");
        }
        public static string[] Expired(string[] files, string newest = null)
        {
            // The timestamp prefix makes ordinal descending order newest first; with seven valid
            // names and no newest, the two oldest are returned, and with a newest given it is
            // excluded and four others are kept.
            return (files ?? new string[0]).Where(BackupName).Where(f => f != newest).OrderByDescending(x => x, StringComparer.Ordinal).Skip(newest == null ? Keep : Keep - 1).ToArray();
        }
        public static string Stats(float seconds, float deaths, float bosses, float kills)
        {
            // NaN, infinities and negatives become 0, and the value is rounded to a whole number.
            Func<float,string> n=v=>(float.IsNaN(v)||float.IsInfinity(v)?0.0:Math.Max(0.0,v)).ToString("0",CultureInfo.InvariantCulture);
            // For example, 5400 seconds gives 1.5 and prints as "1.5 hours".
            double hours=float.IsNaN(seconds)||float.IsInfinity(seconds)?0.0:Math.Max(0.0,seconds)/3600.0;
            return hours.ToString("0.0",CultureInfo.InvariantCulture)+" hours  ·  "+n(deaths)+" deaths  ·  "+n(bosses)+" boss kills  ·  "+n(kills)+" enemy kills";
        }
    }
}
