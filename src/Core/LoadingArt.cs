/*
 * Picks and loads the loading-screen picture, rotating between images from LoadingFolder and the
 * stock picture. Prepare rolls the pick once per cycle. Take loads it once, falling back through
 * the other disk images and then the stock asset. Release frees what Take loaded but keeps the
 * last shown pick so the next roll avoids it; Reset also forgets that pick. LoadingArtRules holds
 * the pure choice and fitting math.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CyriBex.Core;

internal static partial class LoadingArt
{
    private static readonly System.Random Roll = new();
    private static readonly Type Bundle = AccessTools.TypeByName("UnityEngine.AssetBundle");
    private static readonly MethodInfo All = AccessTools.Method(Bundle, "GetAllLoadedAssetBundles");
    private static readonly MethodInfo Contains = AccessTools.Method(Bundle, "Contains", [typeof(string)]);
    private static readonly MethodInfo Load = AccessTools.Method(Bundle, "LoadAsset", [typeof(string), typeof(Type)]);
    private static Texture2D _texture;
    private static string _next, _last;
    private static bool _tried;
    private static string[] _files;
    private static bool _owned; // only a picture read from disk is ours; the engine's asset never is

    internal static void Prepare()
    {
        if (_next != null) return; // roll once
        _files = LoadingFolder.Images();
        _next = LoadingArtRules.Next([.._files, .. LoadingArtRules.Pictures], _last, Roll.Next());
    }

    internal static Texture2D Take()
    {
        // _tried makes a failed load final until Release, so Take returns null instead of retrying
        // on each call.
        if (_texture || _tried) return _texture;
        Prepare();
        _tried = true;
        if (_files.Contains(_next))
            // Fall through on refusal so a bad picture never costs the stock art.
            foreach (var pick in new[] { _next }.Concat(_files.Where(p => p != _next)))
            {
                _texture = LoadingFolder.Read(pick);
                if (_texture) { _owned = true; _next = pick; break; }
            }
        // Reached when the pick was the stock picture or when every disk image failed to load.
        if (!_texture) _texture = Find<Texture2D>(LoadingArtRules.DefaultPath);
        // _last becomes _next, which is the disk image that loaded or otherwise the original pick;
        // the next Prepare avoids it.
        if (_texture) _last = _next;
        return _texture;
    }

    internal static void Release()
    {
        // Only a texture read from disk is destroyed, and _last is kept so the next cycle avoids
        // it.
        if (_owned && _texture) Object.Destroy(_texture);
        _owned = false;
        _texture = null;
        _files = null;
        _next = null;
        _tried = false;
    }

    // Disable resets history after Release, so a new enable starts a fresh cycle.
    internal static void Reset() { Release(); _last = null; }

}

// Pure rotation policy, kept apart from the Unity lookups above.
public static class LoadingArtRules
{
    public const string DefaultPath = "Assets/UI/textures/large/load_bkg.png";
    public static readonly IList<string> Pictures = Array.AsReadOnly([DefaultPath]);

    public static string Next(IList<string> pictures, string last, int roll)
    {
        // An empty pool gives null, and a pool of one gives its only picture even when that
        // repeats last.
        if (pictures == null || pictures.Count == 0) return null;
        if (pictures.Count == 1) return pictures[0];
        var removed = -1;
        for (var i = 0; i < pictures.Count && removed < 0; i++)
            if (string.Equals(pictures[i], last, StringComparison.OrdinalIgnoreCase))
                removed = i;
        // On a repeat the effective pool is one smaller, and its ordinal back-fills the slot.
        var size = removed < 0 ? pictures.Count : pictures.Count - 1;
        // The uint cast keeps negative rolls in range, and matching last ignores case. For [a, b,
        // c] with last b, removed is 1 and size is 2: roll 5 gives ordinal 1, shifted to index 2,
        // which is c; roll 4 gives 0, which is a.
        var ordinal = (int)((uint)roll % (uint)size);
        return pictures[removed >= 0 && ordinal >= removed ? ordinal + 1 : ordinal];
    }

    /// <summary>
    /// Finds the part of the art, in 0..1 fractions, that fills the view at the art's aspect,
    /// cropping the overflowing side equally on both ends.
    /// </summary>
    public static bool Cover(float viewWidth, float viewHeight, float artWidth, float artHeight,
        out float x, out float y, out float width, out float height)
    {
        x = y = 0f;
        width = height = 1f;
        // Zero, negative, NaN or infinite sizes return false with the whole art, (0, 0, 1, 1).
        if (!(viewWidth > 0) || !(viewHeight > 0) || !(artWidth > 0) || !(artHeight > 0)
            || float.IsInfinity(viewWidth) || float.IsInfinity(viewHeight)
            || float.IsInfinity(artWidth) || float.IsInfinity(artHeight)) return false;
        float aspect = viewWidth / viewHeight, artAspect = artWidth / artHeight;
        // A view wider than the art crops top and bottom: a 16:9 view over 4:3 art gives height
        // 0.75 and y 0.125.
        if (aspect > artAspect)
        {
            height = artAspect / aspect;
            y = (1f - height) * 0.5f;
        }
        else
        {
            width = aspect / artAspect;
            x = (1f - width) * 0.5f;
        }
        return true;
    }
}
