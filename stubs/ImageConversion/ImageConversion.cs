// Stand-in for the Unity engine's image module: LoadImage decodes an 8-bit, non-interlaced RGB or RGBA PNG into the texture.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            try
            {
                if (tex == null || data == null || data.Length < 33 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
                int width = 0, height = 0, channels = 0;
                var packed = new MemoryStream();
                for (int at = 8; at + 8 <= data.Length;)
                {
                    int length = Int(data, at);
                    string type = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
                    if (type == "IHDR")
                    {
                        width = Int(data, at + 8);
                        height = Int(data, at + 12);
                        channels = data[at + 17] == 6 ? 4 : data[at + 17] == 2 ? 3 : 0;
                        if (data[at + 16] != 8 || data[at + 20] != 0 || channels == 0) return false;
                    }
                    else if (type == "IDAT") packed.Write(data, at + 8, length);
                    else if (type == "IEND") break;
                    at += 12 + length;
                }
                if (width <= 0 || height <= 0) return false;
                var raw = new MemoryStream();
                packed.Position = 0;
                using (var inflate = new ZLibStream(packed, CompressionMode.Decompress)) inflate.CopyTo(raw);
                byte[] bytes = raw.ToArray();
                int stride = width * channels;
                var row = new byte[stride];
                var previous = new byte[stride];
                var pixels = new Color32[width * height];
                for (int y = 0; y < height; y++)
                {
                    int start = y * (stride + 1);
                    byte filter = bytes[start];
                    for (int i = 0; i < stride; i++)
                    {
                        int left = i >= channels ? row[i - channels] : 0, up = previous[i], corner = i >= channels ? previous[i - channels] : 0;
                        int add = filter switch { 1 => left, 2 => up, 3 => (left + up) / 2, 4 => Paeth(left, up, corner), _ => 0 };
                        row[i] = (byte)(bytes[start + 1 + i] + add);
                    }
                    // Unity's rows run bottom-up.
                    for (int x = 0; x < width; x++)
                        pixels[(height - 1 - y) * width + x] = new Color32(row[x * channels], row[x * channels + 1], row[x * channels + 2], channels == 4 ? row[x * channels + 3] : (byte)255);
                    (row, previous) = (previous, row);
                }
                tex.Reinitialize(width, height);
                tex.SetPixels32(pixels);
                return true;
            }
            catch (Exception) { return false; }
        }

        static int Int(byte[] data, int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
