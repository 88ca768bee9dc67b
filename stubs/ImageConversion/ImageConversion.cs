// Stand-in for the Unity engine's image module: LoadImage decodes an image (through StbImageSharp) into the texture.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>
        /// markNonReadable is ignored, so the texture stays readable; Unity makes it no longer
        /// readable when that flag is true.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null) return false;
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            var pixels = new Color32[image.Width * image.Height];
            // Unity's rows run bottom-up.
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int at = (y * image.Width + x) * 4;
                    pixels[(image.Height - 1 - y) * image.Width + x] = new Color32(image.Data[at], image.Data[at + 1], image.Data[at + 2], image.Data[at + 3]);
                }
            tex.Reinitialize(image.Width, image.Height);
            tex.SetPixels32(pixels);
            return true;
        }
    }
}
