/*
 * Swaps the system pointer for a resized copy of a cursor sprite while a personal toggle is on.
 * Init registers the settings, a persistent object whose LateUpdate calls Pump each frame, and a
 * ledger cleanup. Pump rebuilds the texture whenever the selected pixel size changes, and calls
 * Cursor.SetCursor only when _watch.Needs returns true, marking the watch afterwards.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace CyriBex.Core;

internal static class PlayerCursor
{
  private static Setting<bool> _on;
  private static Setting<float> _size;
  private static Texture2D _texture;
  private static CursorWatch _watch;
  private static GameObject _driver;

  internal static int SystemSize => 0;
  /// <summary>
  /// Falls back to 32 while Init has not yet created the slider.
  /// </summary>
  internal static int SelectedSize => CursorRules.Pixels(_size != null ? _size.Value : 32f, Screen.height);

  public static void Init(SettingsPage page)
  {
    _driver = new GameObject("CyriBex.CursorDriver", typeof(Driver));
    UnityEngine.Object.DontDestroyOnLoad(_driver);
    _on = page.Toggle("cursor", "CyriBex cursor", true, SettingPolicy.Personal, false);
    _size = page.Slider("cursor_size", "Cursor size", 32f, 16f, 96f, 1f, SettingPolicy.Personal, true);
    page.Depends(_size, _on);
    // The cleanup restores the default cursor and destroys the texture and the driver object, so
    // LateUpdate no longer calls Pump.
    Ledger.Add("player cursor", delegate
    {
      Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
      if (_texture != null) UnityEngine.Object.Destroy(_texture);
      if (_driver != null) UnityEngine.Object.Destroy(_driver);
      _texture = null;
      _driver = null;
      _watch.Forget();
    });
  }

  private sealed class Driver : MonoBehaviour
  {
    void LateUpdate() { PlayerCursor.Pump(); }
    void OnApplicationFocus(bool focused) { if (focused) PlayerCursor._watch.Forget(); }
  }

  [DllImport("user32.dll")]
  private static extern IntPtr GetCursor();

  public static void Pump()
  {
    // While the window is unfocused, a cursor that has already been applied is left alone.
    if (!Application.isFocused && _watch.Applied) return;
    if (_on == null || !_on.Value)
    {
      if (_watch.Applied) Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
      _watch.Forget();
      return;
    }
    int size = SelectedSize;
    if (_texture == null || _texture.width != size)
    {
      Sprite sprite = AssetSprites.Get("cursor-256-0");
      if (sprite == null) return;
      // Blitting the sprite into a temporary render target of the selected size rescales it.
      // ReadPixels then copies that result into a Texture2D, which is the type Cursor.SetCursor
      // takes.
      RenderTexture scratch = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32);
      RenderTexture active = RenderTexture.active;
      try
      {
        Graphics.Blit(sprite.texture, scratch);
        RenderTexture.active = scratch;
        Texture2D exact = new(size, size, TextureFormat.RGBA32, false);
        exact.ReadPixels(new Rect(0, 0, size, size), 0, 0);
        exact.Apply(false, false);
        if (_texture != null) UnityEngine.Object.Destroy(_texture);
        _texture = exact;
        _watch.Forget();
      }
      finally
      {
        // Puts back whichever render target was active before, even if reading the pixels failed.
        RenderTexture.active = active;
        RenderTexture.ReleaseTemporary(scratch);
      }
    }
    bool windowed = Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor;
    // On Windows the current native cursor handle is passed to Needs; on other platforms it gets
    // 0.
    if (!_watch.Needs(windowed, windowed ? GetCursor().ToInt64() : 0)) return;
    // The hotspot scales with the size, so at 32 px it lands at about (2.87, 2.87).
    Cursor.SetCursor(_texture, Vector2.one * (0.08974359f * size), CursorMode.Auto);
    _watch.Mark();
  }
}
