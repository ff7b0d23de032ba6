// Stand-in for UnityEngine.Texture, Texture2D and RenderTexture (Unity engine host): sizes, sampler settings and CPU-side pixels with mip levels, bilinear sampling and readability; nothing is uploaded or drawn.
using System;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; private protected set; }
        public int height { get; private protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }

        // Reads the U mode; setting it sets both axes.
        public TextureWrapMode wrapMode
        {
            get => wrapModeU;
            set => wrapModeU = wrapModeV = value;
        }

        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D white;
        private readonly bool mipChain;
        private Color[] pixels;
        // Mip levels below 0, box-filtered from level 0 when first read after a change.
        private Color[][] mips;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.mipChain = mipChain;
            format = textureFormat;
            Resize(width, height);
        }

        public TextureFormat format { get; }
        public bool isReadable { get; private set; } = true;

        public int mipmapCount
        {
            get
            {
                if (!mipChain) return 1;
                int count = 1;
                for (int side = Math.Max(width, height); side > 1; side >>= 1) count++;
                return count;
            }
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                Array.Fill(white.pixels, Color.white);
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            Readable();
            pixels[y * width + x] = color;
            mips = null;
        }

        public void SetPixels32(Color32[] colors)
        {
            Readable();
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
            mips = null;
        }

        public Color32[] GetPixels32(int miplevel = 0) => Array.ConvertAll(Level(miplevel), c => (Color32)c);

        // Unity's texel-centre convention: u = 0.5 / width is exactly the first texel.
        public Color GetPixelBilinear(float u, float v, int mipLevel = 0)
        {
            Color[] level = Level(mipLevel);
            int w = Math.Max(1, width >> mipLevel), h = Math.Max(1, height >> mipLevel);
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color Texel(int tx, int ty) => level[Wrap(ty, h, wrapModeV) * w + Wrap(tx, w, wrapModeU)];
            return Color.Lerp(Color.Lerp(Texel(x0, y0), Texel(x0 + 1, y0), fx),
                Color.Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), fx), fy);
        }

        /// <summary>
        /// No upload happens and updateMipmaps is ignored: lower levels are rebuilt from level 0 on
        /// their next read after any change, whereas Unity, after Apply(false), keeps the old mip
        /// data.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable)
            {
                isReadable = false;
                pixels = null;
                mips = null;
            }
        }

        // ImageConversion.LoadImage: replaces size and pixels (rows bottom to top).
        internal void Load(int newWidth, int newHeight, Color32[] colors, bool readable)
        {
            Resize(newWidth, newHeight);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
            isReadable = readable;
            if (!readable) pixels = null;
        }

        private void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            pixels = new Color[newWidth * newHeight];
            mips = null;
            isReadable = true;
        }

        private static int Wrap(int index, int size, TextureWrapMode mode) => mode == TextureWrapMode.Clamp
            ? Math.Clamp(index, 0, size - 1)
            : ((index % size) + size) % size;

        private Color[] Level(int level)
        {
            Readable();
            if (level == 0) return pixels;
            mips ??= new Color[mipmapCount][];
            if (mips[level] != null) return mips[level];
            Color[] above = Level(level - 1);
            int aw = Math.Max(1, width >> (level - 1)), ah = Math.Max(1, height >> (level - 1));
            int w = Math.Max(1, aw >> 1), h = Math.Max(1, ah >> 1);
            var result = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int x1 = Math.Min(2 * x + 1, aw - 1), y1 = Math.Min(2 * y + 1, ah - 1);
                    Color sum = above[2 * y * aw + 2 * x] + above[2 * y * aw + x1] + above[y1 * aw + 2 * x] + above[y1 * aw + x1];
                    result[y * w + x] = sum * 0.25f;
                }
            return mips[level] = result;
        }

        /// <summary>
        /// Unity throws UnityException for this read, while this stub throws
        /// InvalidOperationException, so a catch written for one type misses the other.
        /// </summary>
        private void Readable()
        {
            if (!isReadable)
                throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// depth is ignored here, and format too in the other constructor, while Unity keeps both
        /// on the texture.
        /// </summary>
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth)
        {
        }

        public static RenderTexture active { get; set; }

        // Allocation always succeeds: the stand-in has no GPU memory to run out of.
        public bool Create() => true;
    }
}
