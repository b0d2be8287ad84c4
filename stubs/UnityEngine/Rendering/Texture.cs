// Stand-in for UnityEngine.Texture, Texture2D, RenderTexture and Graphics.Blit: pixels kept in memory (bottom row first); PNG through PngCodec.
using System;
using Unity.Collections;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public abstract class Texture : Object
    {
        internal Color32[] pixels = new Color32[0];

        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }

        internal void Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        /// <summary>The colour at a point given in 0..1 across the texture, blended from the four nearest pixels.</summary>
        internal Color SampleBilinear(float u, float v)
        {
            float x = Mathf.Clamp(u * width - 0.5f, 0f, width - 1);
            float y = Mathf.Clamp(v * height - 0.5f, 0f, height - 1);
            int x0 = (int)x, y0 = (int)y;
            int x1 = Math.Min(x0 + 1, width - 1), y1 = Math.Min(y0 + 1, height - 1);
            float fx = x - x0, fy = y - y0;
            Color bottom = Color.Lerp(pixels[y0 * width + x0], pixels[y0 * width + x1], fx);
            Color top = Color.Lerp(pixels[y1 * width + x0], pixels[y1 * width + x1], fx);
            return Color.Lerp(bottom, top, fy);
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available in the source array.");
            Array.Copy(colors, pixels, colors.Length);
        }

        /// <summary>The texture's own pixel memory: writes through the array change the texture.</summary>
        public NativeArray<T> GetRawTextureData<T>() where T : struct => GetPixelData<T>(0);

        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            if (typeof(T) != typeof(Color32)) throw new NotSupportedException("The texture stand-in keeps RGBA32 pixels: read them as Color32.");
            return new NativeArray<T>((T[])(object)pixels);
        }

        /// <summary>Nothing is uploaded anywhere: the pixels in memory are the texture.</summary>
        public void Apply() { }

        public byte[] EncodeToPNG() => PngCodec.Encode(width, height, pixels);

        /// <summary>Replaces size and pixels with a PNG's; false (texture unchanged) when the data is not a PNG this reads.</summary>
        public bool LoadImage(byte[] data)
        {
            if (!PngCodec.TryDecode(data, out int w, out int h, out Color32[] decoded)) return false;
            width = w;
            height = h;
            pixels = decoded;
            return true;
        }

        /// <summary>Copies pixels from the active render texture into this one, at the destination corner.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture active = RenderTexture.active;
            if (active == null) return;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, tx = destX + x, ty = destY + y;
                    if (sx < 0 || sy < 0 || sx >= active.width || sy >= active.height || tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    pixels[ty * width + tx] = active.pixels[sy * active.width + sx];
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            Resize(width, height);
            this.depth = depth;
        }

        static RenderTexture() => EngineHost.onReset += () => active = null;

        public int depth { get; }

        public static RenderTexture active { get; set; }
    }

    public static class Graphics
    {
        /// <summary>Scales the source's pixels onto the render texture with bilinear filtering, as a plain blit draws it.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    dest.pixels[y * dest.width + x] = source.SampleBilinear((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
                }
            }
        }
    }
}
