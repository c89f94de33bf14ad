// Stand-in for the Unity engine (UnityEngine): Texture, Texture2D and RenderTexture as pixel buffers, PNG encoding, screen capture.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, RGBAHalf = 17, RFloat = 18, RGBAFloat = 20, BGRA32 = 14, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, Default = 7, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RFloat = 14, RHalf = 15, R8 = 16, BGRA32 = 20 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    // Pixels are kept as Colors, row 0 at the bottom (Unity's texture space).
    public class Texture : Object
    {
        public Texture() { }
        public Texture(IntPtr ptr) : base(ptr) { }
        internal int w, h;
        Color[] px;
        public virtual int width { get => w; set => throw new NotSupportedException("Texture.width cannot be set"); }
        public virtual int height { get => h; set => throw new NotSupportedException("Texture.height cannot be set"); }
        public IntPtr GetNativeTexturePtr() => Pointer;

        internal Color[] Pixels => px != null && px.Length == w * h ? px : px = new Color[w * h];
        internal void Drop() => px = null;
        internal virtual Color Store(Color c) => c;
        internal void Fill(Color c) { var p = Pixels; Array.Fill(p, Store(c)); }
        internal Color At(int x, int y) => w == 0 || h == 0 ? default : Pixels[Math.Clamp(y, 0, h - 1) * w + Math.Clamp(x, 0, w - 1)];

        // Scaled nearest-pixel copy of the whole of src into this texture.
        internal void CopyFrom(Texture src)
        {
            if (src == null) return;
            var p = Pixels;
            if (src.w == w && src.h == h && GetType() == typeof(RenderTexture)) { Array.Copy(src.Pixels, p, p.Length); return; }
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    p[y * w + x] = Store(src.At(x * src.w / Math.Max(w, 1), y * src.h / Math.Max(h, 1)));
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(IntPtr ptr) : base(ptr) { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored: one level of pixels is kept and no color space is
        /// recorded. Unity allocates a mip chain when one is asked for.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            w = width; h = height; format = textureFormat;
            Fill(new Color(0.804f, 0.804f, 0.804f, 1f)); // new textures are Unity's light grey
        }
        public TextureFormat format { get; private set; }

        // 8-bit formats keep 8-bit channels; formats without alpha read back opaque.
        internal override Color Store(Color c)
        {
            static float Q(float v) => (float)Math.Round(Math.Clamp(v, 0f, 1f) * 255f) / 255f;
            bool eight = format is TextureFormat.RGB24 or TextureFormat.RGBA32 or TextureFormat.ARGB32 or TextureFormat.BGRA32 or TextureFormat.R8 or TextureFormat.Alpha8;
            if (eight) c = new Color(Q(c.r), Q(c.g), Q(c.b), Q(c.a));
            if (format is TextureFormat.RGB24 or TextureFormat.RGB565 or TextureFormat.R8 or TextureFormat.R16 or TextureFormat.RFloat) c.a = 1f;
            return c;
        }

        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge. Unity clamps or repeats
        /// according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => At(x, y);
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) Pixels[y * w + x] = Store(color); }
        public Color[] GetPixels() => (Color[])Pixels.Clone();
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != w * h) throw new ArgumentException("Array size must match the texture size");
            for (int i = 0; i < colors.Length; i++) Pixels[i] = Store(colors[i]);
        }
        /// <summary>
        /// makeNoLongerReadable is ignored, so pixels stay readable here. Unity frees the CPU copy,
        /// and later pixel reads fail.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { } // pixels are always uploaded

        // Copies from RenderTexture.active (the screen when none), source rect in its pixels, to (destX, destY) here.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            Texture src = RenderTexture.active ?? RenderTexture.BackBuffer;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                {
                    int tx = destX + x, ty = destY + y, fx = sx + x, fy = sy + y;
                    if (tx < w && ty < h && tx >= 0 && ty >= 0 && fx >= 0 && fy >= 0 && fx < src.w && fy < src.h)
                        Pixels[ty * w + tx] = Store(src.At(fx, fy));
                }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(IntPtr ptr) : base(ptr) { }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        { w = width; h = height; this.depth = depth; this.format = format; }

        public override int width { get => w; set { w = value; Drop(); } }
        public override int height { get => h; set { h = value; Drop(); } }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        bool created;
        public bool Create() { created = true; return true; }
        public void Release() { created = false; Drop(); }
        public bool IsCreated() => created;

        public static RenderTexture active { get; set; }

        // The window's back buffer: black, sized to the screen; Blit to null and screen captures use it.
        static RenderTexture backBuffer;
        internal static RenderTexture BackBuffer
        {
            get
            {
                if (backBuffer == null || backBuffer.w != Screen.width || backBuffer.h != Screen.height)
                {
                    backBuffer = new RenderTexture(Screen.width, Screen.height, 24) { name = "BackBuffer" };
                    backBuffer.Fill(new Color(0f, 0f, 0f, 1f));
                }
                return backBuffer;
            }
        }

        static readonly List<RenderTexture> pool = new();
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, int antiAliasing = 1)
        {
            // readWrite is not compared, and pooled textures are kept forever. Unity matches every
            // setting and frees temporaries left unused for a few frames.
            var rt = pool.Find(t => t.w == width && t.h == height && t.depth == depthBuffer && t.format == format && t.antiAliasing == antiAliasing);
            if (rt != null) { pool.Remove(rt); return rt; }
            rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { antiAliasing = antiAliasing, name = "TempBuffer" };
            rt.Create();
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !pool.Contains(temp)) pool.Add(temp); }
    }

    public static class ImageConversion
    {
        // A real PNG: 8-bit RGBA (RGB for RGB24 textures), rows from the top, zlib-compressed.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            bool alpha = tex.format != TextureFormat.RGB24;
            int ch = alpha ? 4 : 3, w = tex.width, h = tex.height;
            var raw = new byte[(w * ch + 1) * h];
            int i = 0;
            for (int y = h - 1; y >= 0; y--)
            {
                raw[i++] = 0; // filter: none
                for (int x = 0; x < w; x++)
                {
                    var c = tex.At(x, y);
                    raw[i++] = B(c.r); raw[i++] = B(c.g); raw[i++] = B(c.b);
                    if (alpha) raw[i++] = B(c.a);
                }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw, 0, raw.Length);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            Be(ihdr, 0, (uint)w); Be(ihdr, 4, (uint)h);
            ihdr[8] = 8; ihdr[9] = (byte)(alpha ? 6 : 2);
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static byte B(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
        static void Be(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            Be(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8; i++) crc = Crc(crc, head[i]);
            foreach (var b in data) crc = Crc(crc, b);
            var tail = new byte[4];
            Be(tail, 0, ~crc);
            s.Write(tail, 0, 4);
        }

        static uint Crc(uint crc, byte b)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            return crc;
        }
    }

    public static class ScreenCapture
    {
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture) => renderTexture?.CopyFrom(RenderTexture.BackBuffer);

        public static void CaptureScreenshot(string filename, int superSize = 1)
        {
            var bb = RenderTexture.BackBuffer;
            int s = Math.Max(1, superSize);
            // superSize only enlarges the current back buffer by a nearest-pixel copy. Unity
            // renders the frame at the larger resolution.
            var tex = new Texture2D(bb.width * s, bb.height * s, TextureFormat.RGB24, false);
            tex.CopyFrom(bb);
            // The file is written at once from the back buffer. Unity captures at the end of the
            // current frame, after rendering.
            File.WriteAllBytes(filename, tex.EncodeToPNG());
        }
    }
}
