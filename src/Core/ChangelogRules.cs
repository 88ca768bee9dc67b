using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Core
{
    using Version = System.Version;

    /// <summary>One bulleted item for players.</summary>
    public sealed class NotesItem
    {
        /// <summary>An image for the item, as the markdown file refers to it. Null: none.</summary>
        public string Image;
        public string Text = "";
    }

    /// <summary>One mod's section of one version, as read from the changelog.</summary>
    public sealed class NotesSection
    {
        public string Mod = "";

        public readonly List<NotesItem> Items = new List<NotesItem>();
    }

    /// <summary>One released version, newest first in <see cref="ChangelogRules.PlayerNotes"/>.</summary>
    public sealed class NotesVersion
    {
        /// <summary>The version the file gives.</summary>
        public string Version = "";

        public readonly List<NotesSection> Sections = new List<NotesSection>();
    }

    /// <summary>
    /// What the game says about what was just updated - the changelog's credited notes.
    /// </summary>
    public static class ChangelogRules
    {
        /// <summary>Below this, nothing is shown. Versions compare as dotted numbers - never as
        /// text, which sorts 3.0.0 between 2.99.9 and 3.0.1.</summary>
        public const string FirstPlayerNotes = "1.0.0";

        /// <summary>The most changes shown per mod and version.</summary>
        public const int MaxBulletsPerMod = 5;

        /// <summary>
        /// What is shown to a player: the released versions from <see cref="FirstPlayerNotes"/>
        /// on, one entry per mod - the changes spread over several sections of a file are
        /// one credited change by whoever sees them - at the five-change limit.
        /// </summary>
        public static List<NotesVersion> PlayerNotes(string markdown)
        {
            // Capped per mod rather than per section: a section is only how a file
            // breaks one mod's notes apart between its fixes and its features.
            var shown = Since(Parse(markdown), FirstPlayerNotes);
            foreach (var version in shown)
            {
                // Sections are merged by mod name ignoring case, in order of first appearance. The
                // group takes the first section's spelling.
                var sections = version.Sections.GroupBy(
                    section => section.Mod, StringComparer.OrdinalIgnoreCase).ToArray();
                // Cleared only after ToArray, since GroupBy is deferred and reads Sections.
                version.Sections.Clear();

                foreach (var modSections in sections)
                {
                    var notes = new NotesSection {Mod = modSections.Key};
                    // The cap applies after merging, keeping the first five items in file order.
                    notes.Items.AddRange(modSections.SelectMany(part => part.Items).Take(MaxBulletsPerMod));
                    version.Sections.Add(notes);
                }
            }
            return shown;
        }

        /// <summary>
        /// The file's versions in the order it has them: a `## ` heading opens a version and
        /// its `### Mod` sections, and a bullet opens an item. Text outside a version is
        /// nobody's changelog.
        /// </summary>
        public static List<NotesVersion> Parse(string markdown)
        {
            var versions = new List<NotesVersion>();
            if (string.IsNullOrWhiteSpace(markdown)) return versions;

            NotesVersion version = null;
            NotesSection section = null;
            NotesItem item = null;

            using (var reader = new StringReader(markdown))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // A byte-order mark is not whitespace to Trim, so it is stripped separately
                    // and the line trimmed again.
                    line = line.Trim().TrimStart('\uFEFF').Trim();
                    if (line.Length == 0) continue;

                    if (line.StartsWith("### ", StringComparison.Ordinal))
                    {
                        item = null;
                        section = null;
                        // A section heading before any version opens nothing, and its bullets are
                        // dropped with it.
                        if (version != null)
                        {
                            section = new NotesSection {Mod = Plain(line.Substring(4))};
                            version.Sections.Add(section);
                        }
                    }
                    else if (line.StartsWith("## ", StringComparison.Ordinal))
                    {
                        version = new NotesVersion {Version = VersionOf(line.Substring(3))};
                        versions.Add(version);
                        section = null;
                        item = null;
                    }
                    else if (version != null && !line.StartsWith("#", StringComparison.Ordinal))
                    {
                        if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal))
                        {
                            // Bullets under a version but before any ### go into a section with an
                            // empty Mod.
                            if (section == null)
                            {
                                section = new NotesSection();
                                version.Sections.Add(section);
                            }
                            item = new NotesItem {Text = Plain(line.Substring(2))};
                            section.Items.Add(item);
                        }
                        else if (item != null)
                        {
                            string image;
                            // A text's own line break does not break a list item - it
                            // continues the item.
                            if (IsImage(line, out image)) item.Image = item.Image ?? image;
                            else item.Text = item.Text + " " + Plain(line);
                        }
                    }
                }
            }

            // Sections with no items, then versions with no sections, are removed, so an empty
            // heading never shows.
            foreach (var v in versions) v.Sections.RemoveAll(s => s.Items.Count == 0);
            versions.RemoveAll(v => v.Sections.Count == 0);
            return versions;
        }

        /// <summary>
        /// The versions at or after <paramref name="first"/>, newest first, by number - not by
        /// position in the file, which any block could have been moved out of order.
        /// </summary>
        public static List<NotesVersion> Since(IEnumerable<NotesVersion> versions, string first)
        {
            var floor = Number(first);
            var shown = new List<NotesVersion>();
            if (versions == null) return shown;

            foreach (var version in versions)
            {
                var number = Number(version.Version);
                if (number == null) continue;                 // a name that is no version
                // When first is not a version, floor is null and every parsable version is shown.
                if (floor == null || number >= floor) shown.Add(version);
            }

            // Every entry here parsed, so Number never returns null inside the comparer.
            shown.Sort((a, b) => Number(b.Version).CompareTo(Number(a.Version)));
            return shown;
        }

        /// <summary>The image file a markdown reference names, relative to the folder it
        /// arrived in or was written in - null where the name cannot be one (an absolute
        /// path, a drive, an `..` above it) or has another extension.</summary>
        public static string ImageFile(string target)
        {
            if (string.IsNullOrWhiteSpace(target)) return null;

            var file = target.Trim().Replace('\\', '/');
            // A colon refuses drive letters as well as schemes such as "http:".
            if (file.StartsWith("/", StringComparison.Ordinal) || file.IndexOf(':') >= 0) return null;
            // Empty parts refuse "a//b" and a trailing slash; "." and ".." refuse any walk within
            // or above the folder.
            foreach (var part in file.Split('/'))
                if (part.Length == 0 || part == "." || part == "..") return null;

            var lower = file.ToLowerInvariant();
            if (!lower.EndsWith(".png", StringComparison.Ordinal) &&
                !lower.EndsWith(".jpg", StringComparison.Ordinal) &&
                !lower.EndsWith(".jpeg", StringComparison.Ordinal)) return null;

            return file;
        }

        /// <summary>How large an image is drawn: as wide as the window allows and never taller
        /// than it - whole, whatever its shape. Zero in a dimension that fits nothing.</summary>
        public static void Fit(int width, int height, float maxWidth, float maxHeight,
            out float fitWidth, out float fitHeight)
        {
            fitWidth = fitHeight = 0f;
            if (width <= 0 || height <= 0 || maxWidth <= 0 || maxHeight <= 0) return;

            // Never up: a small image is drawn at its own size.
            var scale = Math.Min(1f, Math.Min(maxWidth / width, maxHeight / height));
            // An 800 by 400 image in a 400 by 400 space gets scale 0.5 and is drawn at 400 by 200.
            fitWidth = (float)Math.Round(width * scale);
            fitHeight = (float)Math.Round(height * scale);
        }

        static string VersionOf(string header)
        {
            // The header may say more than the version does: the date, the build.
            header = header.Trim();
            // "[1.2.0] - notes" becomes "1.2.0": only the first word counts, with brackets
            // removed.
            var space = header.IndexOf(' ');
            if (space >= 0) header = header.Substring(0, space);
            header = header.Trim('[', ']');
            // "v1.2" becomes "1.2". A leading v is dropped only before a digit, so "version" stays
            // whole.
            if (header.Length > 1 && (header[0] == 'v' || header[0] == 'V') && char.IsDigit(header[1])) header = header.Substring(1);
            return header;
        }

        static bool IsImage(string line, out string file)
        {
            file = null;
            if (!line.StartsWith("![", StringComparison.Ordinal) || !line.EndsWith(")", StringComparison.Ordinal)) return false;
            var open = line.IndexOf("](", StringComparison.Ordinal);
            if (open < 0) return false;
            // The target lies between "](" and the final ")". A refused target still counts as an
            // image line, so it is neither attached nor added to the text.
            file = ImageFile(line.Substring(open + 2, line.Length - open - 3));
            return true;
        }

        static string Plain(string text)
        {
            // The styling around a word is simply not drawn.
            return text.Replace("**", "").Replace("`", "").Trim();
        }

        static Version Number(string text)
        {
            Version number;
            // Version.TryParse needs two to four parts, so "1" alone is not a version.
            return Version.TryParse(text, out number) ? number : null;
        }
    }
}
