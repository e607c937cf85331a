// Stand-in for the Unity engine's textures (UnityEngine): Texture, Texture2D, Texture2DArray, Texture3D,
// RenderTexture and their formats, for building and running WeatherOverhaul off the engine. Texture2D and
// Texture3D keep the pixels they are given; render textures keep their sizes and settings and draw nothing.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGBA32 = 4,
        ARGB32 = 5,
        RHalf = 15,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20,
        RG16 = 62,
        R8 = 63,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Shadowmap = 3,
        Default = 7,
        ARGB2101010 = 8,
        ARGBFloat = 11,
        RGFloat = 12,
        RFloat = 14,
        RHalf = 15,
        R8 = 16,
        RG16 = 25,
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }

    public abstract class Texture : Object
    {
        private TextureWrapMode wrapU, wrapV;

        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public virtual TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode
        {
            get => wrapU;
            set => wrapU = wrapV = value;
        }

        public TextureWrapMode wrapModeU { get => wrapU; set => wrapU = value; }
        public TextureWrapMode wrapModeV { get => wrapV; set => wrapV = value; }

        // Reads pixels from raw texel data of a format, as the engine decodes it.
        internal static Color[] Decode(byte[] raw, TextureFormat format, int count)
        {
            var result = new Color[count];
            for (var i = 0; i < count; i++)
            {
                switch (format)
                {
                    case TextureFormat.Alpha8:
                        result[i] = new Color(1f, 1f, 1f, raw[i] / 255f);
                        break;
                    case TextureFormat.R8:
                        result[i] = new Color(raw[i] / 255f, 0f, 0f, 1f);
                        break;
                    case TextureFormat.RG16:
                        result[i] = new Color(raw[2 * i] / 255f, raw[2 * i + 1] / 255f, 0f, 1f);
                        break;
                    case TextureFormat.ARGB32:
                        result[i] = new Color(raw[4 * i + 1] / 255f, raw[4 * i + 2] / 255f, raw[4 * i + 3] / 255f, raw[4 * i] / 255f);
                        break;
                    case TextureFormat.RHalf:
                        result[i] = new Color((float)BitConverter.ToHalf(raw, 2 * i), 0f, 0f, 1f);
                        break;
                    case TextureFormat.RGBAHalf:
                        result[i] = new Color((float)BitConverter.ToHalf(raw, 8 * i), (float)BitConverter.ToHalf(raw, 8 * i + 2),
                            (float)BitConverter.ToHalf(raw, 8 * i + 4), (float)BitConverter.ToHalf(raw, 8 * i + 6));
                        break;
                    case TextureFormat.RFloat:
                        result[i] = new Color(BitConverter.ToSingle(raw, 4 * i), 0f, 0f, 1f);
                        break;
                    case TextureFormat.RGFloat:
                        result[i] = new Color(BitConverter.ToSingle(raw, 8 * i), BitConverter.ToSingle(raw, 8 * i + 4), 0f, 1f);
                        break;
                    case TextureFormat.RGBAFloat:
                        result[i] = new Color(BitConverter.ToSingle(raw, 16 * i), BitConverter.ToSingle(raw, 16 * i + 4),
                            BitConverter.ToSingle(raw, 16 * i + 8), BitConverter.ToSingle(raw, 16 * i + 12));
                        break;
                    default:
                        result[i] = new Color(raw[4 * i] / 255f, raw[4 * i + 1] / 255f, raw[4 * i + 2] / 255f, raw[4 * i + 3] / 255f);
                        break;
                }
            }
            return result;
        }

        internal static int BytesPerPixel(TextureFormat format) => format switch
        {
            TextureFormat.Alpha8 or TextureFormat.R8 => 1,
            TextureFormat.RHalf or TextureFormat.RG16 => 2,
            TextureFormat.RGBAHalf or TextureFormat.RGFloat => 8,
            TextureFormat.RGBAFloat => 16,
            _ => 4,
        };
    }

    public class Texture2D : Texture
    {
        private static Texture2D black, white;
        private Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            base.width = width;
            base.height = height;
            format = textureFormat;
            // Only one level of pixels is kept, and mipChain and linear are ignored, while Unity
            // allocates mip levels and chooses linear or sRGB sampling from them.
            pixels = new Color[width * height];
        }

        internal override void OnCloned(Object original)
        {
            pixels = (Color[])pixels.Clone();
        }

        public TextureFormat format { get; }

        public static Texture2D blackTexture => black != null ? black : black = Solid("Black", new Color(0f, 0f, 0f, 0f));
        public static Texture2D whiteTexture => white != null ? white : white = Solid("White", new Color(1f, 1f, 1f, 1f));

        private static Texture2D Solid(string name, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (var i = 0; i < t.pixels.Length; i++)
                t.pixels[i] = c;
            return t;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
                pixels[y * width + x] = color;
        }

        private Color GetPixel(int x, int y)
        {
            x = Wrap(x, width, wrapModeU);
            y = Wrap(y, height, wrapModeV);
            return pixels[y * width + x];
        }

        private static int Wrap(int i, int size, TextureWrapMode mode)
        {
            if (mode == TextureWrapMode.Repeat)
            {
                i %= size;
                return i < 0 ? i + size : i;
            }
            return Math.Clamp(i, 0, size - 1);
        }

        // Bilinear filtering on normalized coordinates, texel centres at (i + 0.5) / size.
        public Color GetPixelBilinear(float u, float v)
        {
            var x = u * width - 0.5f;
            var y = v * height - 0.5f;
            var x0 = (int)Math.Floor(x);
            var y0 = (int)Math.Floor(y);
            var fx = x - x0;
            var fy = y - y0;
            var a = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx);
            var b = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(a, b, fy);
        }

        public void SetPixels(Color[] colors) => SetPixels(colors, 0);

        public void SetPixels(Color[] colors, int miplevel)
        {
            // Other mip levels are dropped without notice, where Unity writes to them.
            if (miplevel != 0)
                return;
            // An array of the wrong length is cut to fit or leaves pixels unchanged, while Unity
            // refuses one that does not hold exactly one colour per pixel.
            Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        }

        public void SetPixels32(Color32[] colors, int miplevel = 0)
        {
            if (miplevel != 0)
                return;
            for (var i = 0; i < Math.Min(colors.Length, pixels.Length); i++)
                pixels[i] = colors[i];
        }

        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            if (mipLevel != 0)
                return;
            var size = Marshal.SizeOf<T>();
            var raw = new byte[(data.Length - sourceDataStartIndex) * size];
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                Marshal.Copy(handle.AddrOfPinnedObject() + sourceDataStartIndex * size, raw, 0, raw.Length);
            }
            finally
            {
                handle.Free();
            }
            // The bytes are decoded into colours at once, whereas Unity copies them into the
            // texture's memory as they are.
            LoadRawTextureData(raw);
        }

        private void LoadRawTextureData(byte[] data)
        {
            var count = Math.Min(pixels.Length, data.Length / BytesPerPixel(format));
            Array.Copy(Decode(data, format, count), pixels, count);
        }

        /// <summary>
        /// Does nothing here; Unity uploads the pixels to the graphics card at this point, while
        /// this stub reads its own array directly.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }
    }

    /// <summary>
    /// Holds no texels at all, unlike Unity's, which stores each slice.
    /// </summary>
    public sealed class Texture2DArray : Texture
    {
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            base.width = width;
            base.height = height;
            this.depth = depth;
            format = textureFormat;
            dimension = TextureDimension.Tex2DArray;
        }

        public int depth { get; }
        public TextureFormat format { get; }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }
    }

    public sealed class Texture3D : Texture
    {
        private Color[] pixels;

        internal override void OnCloned(Object original)
        {
            pixels = (Color[])pixels.Clone();
        }

        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width;
            base.height = height;
            this.depth = depth;
            format = textureFormat;
            dimension = TextureDimension.Tex3D;
            pixels = new Color[width * height * depth];
        }

        public int depth { get; }
        public TextureFormat format { get; }

        public void SetPixels(Color[] colors, int miplevel = 0)
        {
            if (miplevel == 0)
                Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }
    }

    // The colour or depth surface of a render texture.
    public struct RenderBuffer
    {
        internal RenderTexture Texture;
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> Pool = new();
        private bool created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            base.width = width;
            base.height = height;
            this.depth = depth;
            this.format = format;
            sRGB = readWrite == RenderTextureReadWrite.sRGB
                || (readWrite == RenderTextureReadWrite.Default && QualitySettings.activeColorSpace == ColorSpace.Linear);
        }

        public static RenderTexture active { get; set; }

        internal static void ResetStatics()
        {
            active = null;
            Pool.Clear();
        }

        // What a host's stand-in graphics card drew (Graphics.Device), four floats a pixel; null while nothing was.
        public float[] Drawn;
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool sRGB { get; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool enableRandomWrite { get; set; }
        public int volumeDepth { get; set; } = 1;
        public RenderBuffer depthBuffer => new RenderBuffer { Texture = this };

        public bool Create()
        {
            // Nothing is allocated and creation never fails, unlike Unity's, which reserves
            // graphics memory and can return false.
            created = true;
            return true;
        }

        public void Release() => created = false;

        public bool IsCreated() => created;

        /// <summary>
        /// Empty here; Unity fills the mip chain from level 0.
        /// </summary>
        public void GenerateMips()
        {
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            for (var i = 0; i < Pool.Count; i++)
            {
                var t = Pool[i];
                // The colour conversion (readWrite) is not compared, though Unity matches it along
                // with antialiasing and other settings.
                if (t != null && t.width == width && t.height == height && t.depth == depthBuffer && t.format == format)
                {
                    Pool.RemoveAt(i);
                    return t;
                }
            }
            var made = new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
            made.Create();
            return made;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !Pool.Contains(temp))
                Pool.Add(temp);
        }
    }
}
