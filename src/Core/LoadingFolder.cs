/*
 * Finds and loads user-supplied loading pictures and tip lines from a "loading" folder under the
 * BepInEx config path, and leaves checks on names, sizes and contents to LoadingFolderRules. Each
 * public method catches its own exceptions, logs a warning and returns an empty array or null.
 * Both file readers go through ReadBounded, so a file over its limit is never read.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace CyriBex.Core
{
    internal static class LoadingFolder
    {
        /// <summary>
        /// Looked up by reflection once, when the class is initialised; if the module or method is
        /// not found it stays null, and Read then returns null for every path.
        /// </summary>
        private static readonly MethodInfo Decode = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?
            .GetMethod("LoadImage", new[]{typeof(Texture2D), typeof(byte[]), typeof(bool)});

        private static string Folder => Path.Combine(BepInEx.Paths.ConfigPath, "CyriBex", "loading");

        internal static string[] Images()
        {
            try
            {
                return Directory.Exists(Folder)
                    ? Directory.EnumerateFiles(Folder).Where(LoadingFolderRules.ImageName)
                        .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).Take(64).ToArray()
                    : new string[0];
            }
            catch (Exception e)
            {
                MwLog.WarnOnce("loading-folder", "Loading folder unavailable: " + e.Message);
                return new string[0];
            }
        }

        internal static Texture2D Read(string path)
        {
            Texture2D t = null;
            try
            {
                if (Decode == null) return null;
                byte[] bytes = ReadBounded(path, LoadingFolderRules.MaxImageBytes);
                if (!LoadingFolderRules.ImageHeader(bytes)) return null;
                // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
                // decoded picture; passing true marks it non-readable after upload.
                t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if ((bool)Decode.Invoke(null, new object[]{t, bytes, true}))
                {
                    t.wrapMode = TextureWrapMode.Clamp;
                    return t;
                }
            }
            catch (Exception e) { MwLog.WarnOnce("loading-image:" + path, "Loading picture unavailable: " + e.Message); }
            // Reached when decoding fails or throws, so the unused texture is destroyed instead of
            // left behind.
            if (t != null) UnityEngine.Object.Destroy(t);
            return null;
        }

        internal static string[] Tips()
        {
            try
            {
                string path = Path.Combine(Folder, "tips.txt");
                if (!File.Exists(path)) return new string[0];
                byte[] bytes = ReadBounded(path, LoadingFolderRules.MaxTipsBytes);
                // A leading byte-order mark is stripped so that the first tip does not begin with
                // it.
                return bytes == null ? new string[0] : LoadingFolderRules.Tips(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
            }
            catch (Exception e)
            {
                MwLog.WarnOnce("loading-tips", "Loading tips unavailable: " + e.Message);
                return new string[0];
            }
        }

        private static byte[] ReadBounded(string path, int limit)
        {
            using (var s = File.OpenRead(path))
            {
                // An empty file or one over the limit yields null, which ImageHeader and Tips both
                // treat as nothing to use.
                if (s.Length <= 0 || s.Length > limit) return null;
                var bytes = new byte[s.Length];
                int at = 0;
                while (at < bytes.Length)
                {
                    int n = s.Read(bytes, at, bytes.Length - at);
                    // A zero-byte read before the buffer is full means the file is shorter than
                    // its reported length, so the partial data is dropped.
                    if (n == 0) return null;
                    at += n;
                }
                return bytes;
            }
        }
    }
}
