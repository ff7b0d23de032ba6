// Stand-in for UnityEngine.ImageConversion and ScreenCapture (Unity engine host): LoadImage decodes a real PNG (greyscale, RGB, palette, grey+alpha, RGBA; 1-16 bits; non-interlaced) with System.IO.Compression; CaptureScreenshot writes a real PNG of the (undrawn, black) screen.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only PNG is read, so JPEG data gives false here, where Unity decodes it.
            Color32[] pixels = DecodePng(data, out int width, out int height);
            if (pixels == null) return false;
            tex.Load(width, height, pixels, !markNonReadable);
            return true;
        }

        // Returns the pixels bottom row first, as Texture2D keeps them, or null when data is not a PNG this reads.
        private static Color32[] DecodePng(byte[] data, out int width, out int height)
        {
            width = height = 0;
            byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(signature)) return null;
            int depth = 0, type = 0, interlace = 0;
            byte[] palette = null, transparency = null;
            var compressed = new MemoryStream();
            for (int at = 8; at + 8 <= data.Length;)
            {
                int length = ReadInt(data, at);
                string kind = Encoding.ASCII.GetString(data, at + 4, 4);
                int body = at + 8;
                if (length < 0 || body + length > data.Length) return null;
                if (kind == "IHDR")
                {
                    width = ReadInt(data, body);
                    height = ReadInt(data, body + 4);
                    depth = data[body + 8];
                    type = data[body + 9];
                    interlace = data[body + 12];
                }
                else if (kind == "PLTE") palette = data.AsSpan(body, length).ToArray();
                else if (kind == "tRNS") transparency = data.AsSpan(body, length).ToArray();
                else if (kind == "IDAT") compressed.Write(data, body, length);
                else if (kind == "IEND") break;
                at = body + length + 4;
            }
            int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (width <= 0 || height <= 0 || channels == 0 || interlace != 0 || (type == 3 && palette == null)) return null;

            int bitsPerPixel = channels * depth;
            int stride = (width * bitsPerPixel + 7) / 8;
            int step = Math.Max(1, bitsPerPixel / 8);
            var raw = new byte[(stride + 1) * height];
            try
            {
                compressed.Position = 0;
                using var inflater = new ZLibStream(compressed, CompressionMode.Decompress);
                inflater.ReadExactly(raw);
            }
            catch (Exception error) when (error is InvalidDataException || error is EndOfStreamException)
            {
                return null;
            }

            var rows = new byte[stride * height];
            for (int y = 0; y < height; y++)
            {
                int filter = raw[y * (stride + 1)];
                for (int i = 0; i < stride; i++)
                {
                    int value = raw[y * (stride + 1) + 1 + i];
                    int left = i >= step ? rows[y * stride + i - step] : 0;
                    int up = y > 0 ? rows[(y - 1) * stride + i] : 0;
                    int corner = i >= step && y > 0 ? rows[(y - 1) * stride + i - step] : 0;
                    value += filter switch
                    {
                        1 => left,
                        2 => up,
                        3 => (left + up) / 2,
                        4 => Paeth(left, up, corner),
                        _ => 0,
                    };
                    rows[y * stride + i] = (byte)value;
                }
            }

            int maximum = (1 << Math.Min(depth, 8)) - 1;
            var pixels = new Color32[width * height];
            var samples = new int[channels];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    for (int c = 0; c < channels; c++)
                    {
                        int bit = (x * channels + c) * depth;
                        int offset = y * stride + bit / 8;
                        // 16-bit samples keep their high byte; sub-byte samples are read from the top bits.
                        samples[c] = depth >= 8 ? rows[offset] : (rows[offset] >> (8 - depth - bit % 8)) & maximum;
                    }
                    byte Scale(int sample) => (byte)(type == 3 ? sample : sample * 255 / maximum);
                    Color32 color;
                    if (type == 3)
                    {
                        int index = samples[0];
                        byte alpha = transparency != null && index < transparency.Length ? transparency[index] : (byte)255;
                        color = new Color32(palette[3 * index], palette[3 * index + 1], palette[3 * index + 2], alpha);
                    }
                    else if (channels <= 2)
                    {
                        byte gray = Scale(samples[0]);
                        byte alpha = channels == 2 ? Scale(samples[1]) : KeyAlpha(transparency, samples, 1, depth);
                        color = new Color32(gray, gray, gray, alpha);
                    }
                    else
                    {
                        byte alpha = channels == 4 ? Scale(samples[3]) : KeyAlpha(transparency, samples, 3, depth);
                        color = new Color32(Scale(samples[0]), Scale(samples[1]), Scale(samples[2]), alpha);
                    }
                    pixels[(height - 1 - y) * width + x] = color;
                }
            return pixels;
        }

        // A tRNS chunk on a grey or RGB image names the one colour that is fully transparent.
        private static byte KeyAlpha(byte[] transparency, int[] samples, int count, int depth)
        {
            if (transparency == null || transparency.Length < 2 * count) return 255;
            for (int c = 0; c < count; c++)
            {
                int key = (transparency[2 * c] << 8) | transparency[2 * c + 1];
                if ((depth == 16 ? key >> 8 : key) != samples[c]) return 255;
            }
            return 0;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static int ReadInt(byte[] data, int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];

        // An 8-bit RGBA PNG, rows written top first from pixels kept bottom row first.
        internal static byte[] EncodePng(int width, int height, Color32[] pixels)
        {
            var image = new MemoryStream();
            using (var deflater = new ZLibStream(image, CompressionLevel.Optimal, true))
                for (int y = height - 1; y >= 0; y--)
                {
                    deflater.WriteByte(0);
                    for (int x = 0; x < width; x++)
                    {
                        Color32 c = pixels[y * width + x];
                        deflater.Write(new[] { c.r, c.g, c.b, c.a });
                    }
                }
            var header = new byte[13];
            WriteInt(header, 0, width);
            WriteInt(header, 4, height);
            header[8] = 8;
            header[9] = 6;
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", image.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WriteChunk(Stream png, string kind, byte[] body)
        {
            var chunk = new byte[body.Length + 12];
            WriteInt(chunk, 0, body.Length);
            Encoding.ASCII.GetBytes(kind, 0, 4, chunk, 4);
            body.CopyTo(chunk, 8);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < body.Length + 8; i++)
            {
                crc ^= chunk[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            WriteInt(chunk, body.Length + 8, (int)~crc);
            png.Write(chunk);
        }

        private static void WriteInt(byte[] data, int at, int value)
        {
            data[at] = (byte)(value >> 24);
            data[at + 1] = (byte)(value >> 16);
            data[at + 2] = (byte)(value >> 8);
            data[at + 3] = (byte)value;
        }
    }

    public static class ScreenCapture
    {
        // Nothing is drawn, so the captured screen is opaque black at the screen's size.
        public static void CaptureScreenshot(string filename)
        {
            var pixels = new Color32[Screen.width * Screen.height];
            Array.Fill(pixels, new Color32(0, 0, 0, 255));
            // The file is written before this returns; Unity takes the capture at the end of the
            // frame, so there it appears later.
            File.WriteAllBytes(filename, ImageConversion.EncodePng(Screen.width, Screen.height, pixels));
        }
    }
}
