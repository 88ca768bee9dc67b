/*
 * Loads sprites from PNG files embedded in the assembly and caches each successful load by name.
 * Decoding goes through ImageConversion.LoadImage, found by reflection, so without that module
 * every lookup returns null. Cursor art and the portrait load their plain file without mipmaps.
 * All other names load the 64-pixel variant with mipmaps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
namespace CyriBex.Core
{
    public static class AssetSprites
    {
        public const int ItemIconSize = 64;
        private static readonly MethodInfo LoadPng = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")?.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        public static Sprite Get(string name)
        {
            Sprite cached;
            if (Cache.TryGetValue(name, out cached)) return cached;
            // Misses are not cached, so a missing or undecodable resource is looked up again on
            // every call.
            if (LoadPng == null) return null;
            bool crisp = name.StartsWith("cursor-", StringComparison.Ordinal);
            bool interfaceArt = name == "viking-portrait";
            // E.g. "sword" resolves to CyriBex.Art.sword-64.png, while "cursor-hand" resolves to
            // CyriBex.Art.cursor-hand.png.
            string extension = crisp || interfaceArt ? ".png" : "-64.png";
            using (Stream stream = typeof(AssetSprites).Assembly.GetManifestResourceStream("CyriBex.Art." + name + extension))
            {
                if (stream == null) return null;
                byte[] buffer = new byte[(int)stream.Length];
                for (int read = 0; read < buffer.Length;)
                {
                    int count = stream.Read(buffer, read, buffer.Length - read);
                    // A stream that ends before its stated length counts as unreadable.
                    if (count == 0) return null;
                    read += count;
                }
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, !interfaceArt);
                if (!(bool)LoadPng.Invoke(null, new object[] { texture, buffer, interfaceArt })) { UnityEngine.Object.Destroy(texture); return null; }
                // Rebuilds the mipmaps and drops the CPU copy; interface art was already made
                // non-readable by LoadImage's third argument.
                if (!interfaceArt) texture.Apply(true, true);
                texture.name = "CyriBex.Art." + name;
                texture.filterMode = interfaceArt ? FilterMode.Bilinear : FilterMode.Trilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                cached = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(.5f, .5f), 100f, 0, crisp || interfaceArt ? SpriteMeshType.Tight : SpriteMeshType.FullRect);
                cached.name = texture.name;
                // The cache clear is handed to Ledger only while the cache is empty, that is, once
                // per filling.
                if (Cache.Count == 0) Ledger.Add("asset sprite cache", () => Cache.Clear());
                LedgerTrack.Object(texture, texture.name); LedgerTrack.Object(cached, cached.name);
                Cache.Add(name, cached);
                return cached;
            }
        }
    }
}
