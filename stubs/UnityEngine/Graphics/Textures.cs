// Stand-in for UnityEngine's textures, sprites, Graphics, ImageConversion and ScreenCapture: sizes and set pixels only; PNG files are real (blank unless pixels were set).
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14,
        RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, YUY2 = 21, BC4 = 26, BC5 = 27, BC6H = 24, BC7 = 25,
        DXT1Crunched = 28, DXT5Crunched = 29, ETC_RGB4 = 34, ETC2_RGBA8 = 47, ASTC_4x4 = 48, RG16 = 62, R8 = 63
    }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20, RGB111110Float = 22, RG32 = 23, RGBAUShort = 24, RG16 = 25 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Texture : Object
    {
        internal int w, h;

        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        /// <summary>
        /// Here wrapModeU and wrapModeV both read and write the single wrapMode, so setting one
        /// changes the other. In Unity, each axis keeps its own mode.
        /// </summary>
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
        public int anisoLevel { get; set; } = 1;
        public Rendering.TextureDimension dimension { get; set; } = Rendering.TextureDimension.Tex2D;
        public uint updateCount { get; internal set; }
    }

    public class Texture2D : Texture
    {
        internal Color[] pixels;
        private readonly bool mip;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, mipCount != 1, linear) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            w = width;
            h = height;
            format = textureFormat;
            mip = mipChain;
            this.linear = linear;
        }

        public TextureFormat format { get; private set; }
        public bool linear { get; }

        private static Texture2D Solid(string name, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            t.pixels = Enumerable.Repeat(c, 16).ToArray();
            DontDestroyOnLoad(t);
            return t;
        }

        private static Texture2D white, black;
        public static Texture2D whiteTexture => white ??= Solid("UnityWhite", Color.white);
        public static Texture2D blackTexture => black ??= Solid("UnityBlack", new Color(0f, 0f, 0f, 0f));

        private Color[] Pixels => pixels ??= new Color[Math.Max(0, w * h)];

        public Color GetPixel(int x, int y)
        {
            if (w == 0 || h == 0) return Color.clear;
            x = Wrap(x, w); y = Wrap(y, h);
            return pixels == null ? new Color(0f, 0f, 0f, 0f) : pixels[y * w + x];
        }

        private int Wrap(int v, int size)
        {
            if (wrapMode == TextureWrapMode.Clamp) return Math.Max(0, Math.Min(size - 1, v));
            v %= size;
            return v < 0 ? v + size : v;
        }

        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color a = Color.LerpUnclamped(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx);
            Color b = Color.LerpUnclamped(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.LerpUnclamped(a, b, fy);
        }

        public Color[] GetPixels() => (Color[])Pixels.Clone();
        public Color32[] GetPixels32() => Pixels.Select(c => (Color32)c).ToArray();

        public void SetPixels(Color[] colors)
        {
            var p = Pixels;
            Array.Copy(colors, p, Math.Min(colors.Length, p.Length));
        }
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());

        public void Apply() => updateCount++;
        /// <summary>
        /// Both flags are ignored. Unity uploads the pixels to the GPU and, when
        /// makeNoLongerReadable is true, drops the CPU copy so that later pixel reads throw. This
        /// stub keeps the pixels readable and only counts the call.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => updateCount++;

        public bool Resize(int width, int height)
        {
            w = width;
            h = height;
            pixels = null;
            return true;
        }

        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.format = format;
            return Resize(width, height);
        }

        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, false);

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var src = RenderTexture.active as Texture2DSource;
            // The whole of a same-width render texture: rows copied at once.
            if (RenderTexture.active is RenderTexture rt && rt.contents != null && rt.width == w && (int)source.width == w && source.x == 0 && source.y == 0 && destX == 0 && destY == 0 && (int)source.height <= Math.Min(h, rt.height))
            {
                Array.Copy(rt.contents, Pixels, w * (int)source.height);
                return;
            }
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int x = destX + i, y = destY + j;
                    if (x < 0 || y < 0 || x >= w || y >= h) continue;
                    // When no active render texture has contents, pixels become opaque black here,
                    // whereas Unity reads from the active render target or the screen.
                    // recalculateMipMaps is ignored.
                    Pixels[y * w + x] = src != null ? src.Sample((int)source.x + i, (int)source.y + j) : Color.black;
                }
        }

        internal override Object CloneShallow()
        {
            var c = (Texture2D)base.CloneShallow();
            c.pixels = pixels == null ? null : (Color[])pixels.Clone();
            return c;
        }
    }

    internal interface Texture2DSource
    {
        Color Sample(int x, int y);
    }

    public class RenderTexture : Texture, Texture2DSource
    {
        private static readonly System.Collections.Generic.List<RenderTexture> temporaries = new System.Collections.Generic.List<RenderTexture>();
        private bool created;
        internal Color[] contents;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            w = width;
            h = height;
            this.depth = depth;
            this.format = format;
            sRGB = readWrite != RenderTextureReadWrite.Linear;
        }

        public RenderTexture(RenderTexture other) : this(other.w, other.h, other.depth, other.format) { }

        public static RenderTexture active { get; set; }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool sRGB { get; }
        public int antiAliasing { get; set; } = 1;
        public bool autoGenerateMips { get; set; } = true;
        public int volumeDepth { get; set; } = 1;

        public bool Create() { created = true; return true; }
        public void Release() { created = false; contents = null; }

        Color Texture2DSource.Sample(int x, int y)
        {
            if (contents == null || x < 0 || y < 0 || x >= w || y >= h) return Color.black;
            return contents[y * w + x];
        }
        /// <summary>
        /// Unity keeps a pool and can hand back a released texture with matching settings, but this
        /// stub always makes a new one.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing = 1)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { antiAliasing = antiAliasing };
            rt.Create();
            temporaries.Add(rt);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp is null) return;
            temporaries.Remove(temp);
            temp.Release();
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border, false);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            if (texture is null) return null;
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border,
                name = texture.name
            };
        }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Copy(source, dest);
        /// <summary>
        /// The scale and offset are ignored here, whereas Unity applies them to the source
        /// coordinates.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) => Copy(source, dest);

        private static void Copy(Texture source, RenderTexture dest)
        {
            if (dest is null) return;
            if (source is Texture2D t && t.pixels != null)
            {
                var c = new Color[dest.width * dest.height];
                for (int y = 0; y < dest.height; y++)
                    for (int x = 0; x < dest.width; x++)
                        c[y * dest.width + x] = t.GetPixelBilinear((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
                dest.contents = c;
            }
            else if (source is RenderTexture r && r.contents != null && r.width == dest.width && r.height == dest.height)
            {
                dest.contents = (Color[])r.contents.Clone();
            }
            else
            {
                // A render-texture source of a different size, or any source without pixels,
                // leaves the destination empty here. Unity would scale and draw the source
                // instead.
                dest.contents = null;
            }
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) => Png.Encode(tex.width, tex.height, tex.pixels);
        /// <summary>
        /// Returns PNG bytes and ignores quality, whereas Unity encodes a JPEG.
        /// </summary>
        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => Png.Encode(tex.width, tex.height, tex.pixels);

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex is null || data == null) return false;
            if (!Png.ReadSize(data, out int w, out int h))
            {
                tex.Resize(8, 8);
                return false;
            }
            // Only the size is read from the header, and the resize leaves the pixels unset, so
            // they read as zero. Unity decodes the image into the texture. markNonReadable is
            // ignored.
            tex.Resize(w, h, tex.format == TextureFormat.RGBAFloat ? TextureFormat.RGBAFloat : TextureFormat.RGBA32, false);
            return true;
        }
    }

    public static class ScreenCapture
    {
        public static readonly System.Collections.Generic.List<string> captured = new System.Collections.Generic.List<string>();

        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);

        public static void CaptureScreenshot(string filename, int superSize)
        {
            int s = Math.Max(1, superSize);
            string dir = Path.GetDirectoryName(Path.GetFullPath(filename));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Unity writes the rendered screen to the file at the end of the frame. This stub
            // writes the file at once, as an opaque black image of the screen size times
            // superSize.
            File.WriteAllBytes(filename, Png.Encode(Screen.width * s, Screen.height * s, null));
            captured.Add(filename);
        }

        /// <summary>
        /// Empty here; in Unity this fills the render texture with the screen's contents.
        /// </summary>
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture) { }
    }

    internal static class Png
    {
        private static readonly uint[] crcTable = MakeCrcTable();

        private static uint[] MakeCrcTable()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }

        private static uint Crc(byte[] type, byte[] data)
        {
            uint c = 0xFFFFFFFFu;
            foreach (byte b in type) c = crcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            foreach (byte b in data) c = crcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        private static void WriteBE(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] t = System.Text.Encoding.ASCII.GetBytes(type);
            WriteBE(s, (uint)data.Length);
            s.Write(t, 0, 4);
            s.Write(data, 0, data.Length);
            WriteBE(s, Crc(t, data));
        }

        private static byte B(float f) => (byte)Math.Round(Math.Max(0f, Math.Min(1f, f)) * 255f);

        // Rows are written top first; Unity textures keep row 0 at the bottom.
        // One-colour images (all of them here: nothing draws) are encoded once per size and colour.
        private static readonly System.Collections.Generic.Dictionary<(int, int, Color), byte[]> uniform = new System.Collections.Generic.Dictionary<(int, int, Color), byte[]>();

        public static byte[] Encode(int width, int height, Color[] pixels)
        {
            width = Math.Max(1, width);
            height = Math.Max(1, height);
            bool full = pixels != null && pixels.Length >= width * height;
            var key = (width, height, full ? pixels[0] : new Color(0f, 0f, 0f, 1f));
            bool same = true;
            for (int i = 1; full && same && i < width * height; i++) same = pixels[i].r == key.Item3.r && pixels[i].g == key.Item3.g && pixels[i].b == key.Item3.b && pixels[i].a == key.Item3.a;
            if (!full || same)
            {
                if (!uniform.TryGetValue(key, out var bytes)) uniform[key] = bytes = Encode(width, height, full ? pixels : null, true);
                return (byte[])bytes.Clone();
            }
            return Encode(width, height, pixels, true);
        }

        private static byte[] Encode(int width, int height, Color[] pixels, bool encode)
        {
            int stride = 1 + width * 4;
            var raw = new byte[stride * height];
            if (pixels != null && pixels.Length >= width * height)
            {
                for (int y = 0; y < height; y++)
                {
                    int row = (height - 1 - y) * stride;
                    for (int x = 0; x < width; x++)
                    {
                        Color c = pixels[y * width + x];
                        int o = row + 1 + x * 4;
                        raw[o] = B(c.r); raw[o + 1] = B(c.g); raw[o + 2] = B(c.b); raw[o + 3] = B(c.a);
                    }
                }
            }
            else
            {
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        raw[y * stride + 1 + x * 4 + 3] = 255;
            }
            byte[] compressed;
            using (var ms = new MemoryStream())
            {
                ms.WriteByte(0x78);
                ms.WriteByte(0x9C);
                using (var ds = new DeflateStream(ms, CompressionLevel.Fastest, true)) ds.Write(raw, 0, raw.Length);
                uint a = 1, b = 0;
                foreach (byte v in raw)
                {
                    a = (a + v) % 65521;
                    b = (b + a) % 65521;
                }
                WriteBE(ms, (b << 16) | a);
                compressed = ms.ToArray();
            }
            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                var ihdr = new MemoryStream();
                WriteBE(ihdr, (uint)width);
                WriteBE(ihdr, (uint)height);
                ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
                Chunk(png, "IHDR", ihdr.ToArray());
                Chunk(png, "IDAT", compressed);
                Chunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        public static bool ReadSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d.Length >= 24 && d[0] == 137 && d[1] == 80 && d[2] == 78 && d[3] == 71)
            {
                w = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
                h = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
                return w > 0 && h > 0;
            }
            if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < d.Length)
                {
                    if (d[i] != 0xFF) { i++; continue; }
                    byte m = d[i + 1];
                    int len = (d[i + 2] << 8) | d[i + 3];
                    if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                    {
                        h = (d[i + 5] << 8) | d[i + 6];
                        w = (d[i + 7] << 8) | d[i + 8];
                        return w > 0 && h > 0;
                    }
                    i += 2 + len;
                }
            }
            return false;
        }
    }
}
