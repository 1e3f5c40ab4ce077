// Stand-in for Unity's textures, sprites, render textures and Graphics.Blit (UnityEngine): they
// keep real pixels, so a texture copied through a render texture reads back what was drawn.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Textures keep their colours in one array, index y * width + x. Blit fills a render texture
    /// by sampling its source. ReadPixels copies a rect of RenderTexture.active into a Texture2D,
    /// so an image drawn through a temporary render texture can be read back with GetPixels32.
    /// </summary>
    public enum TextureFormat { RGBA32, ARGB32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        internal Color[] pixels;

        internal Color Sample(float u, float v)
        {
            int x = Math.Min(width - 1, Math.Max(0, (int)Math.Floor(u * width)));
            int y = Math.Min(height - 1, Math.Max(0, (int)Math.Floor(v * height)));
            return pixels[y * width + x];
        }
    }

    public sealed class Texture2D : Texture
    {
        private bool _readable = true;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color c) { Readable(); pixels[y * width + x] = c; }

        public Color32[] GetPixels32()
        {
            Readable();
            return Array.ConvertAll(pixels, p => (Color32)p);
        }

        public void SetPixels32(Color32[] colors)
        {
            Readable();
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }

        /// <summary>Copies from the active render texture, from the rect into this texture at (x, y).</summary>
        public void ReadPixels(Rect source, int x, int y)
        {
            Readable();
            RenderTexture from = RenderTexture.active;
            if (from == null) throw new InvalidOperationException("ReadPixels needs an active render texture.");
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                    pixels[(y + j) * width + x + i] = from.pixels[((int)source.y + j) * from.width + (int)source.x + i];
        }

        public void Apply() { }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) _readable = false;
        }

        private void Readable()
        {
            if (!_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active;

        private RenderTexture(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }

        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return new RenderTexture(width, height);
        }

        public static void ReleaseTemporary(RenderTexture rt) { rt.pixels = null; rt.destroyed = true; }
    }

    public static class Graphics
    {
        /// <summary>Each target pixel samples the source at its centre, mapped through scale and offset in UV units.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // Sampling here is always nearest-pixel with edges clamped, whatever filterMode and
            // wrapMode say, and RenderTexture.active is left as it was; Unity filters by the
            // source's settings and makes dest the active render texture.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width * scale.x + offset.x,
                                                                    (y + 0.5f) / dest.height * scale.y + offset.y);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        /// <summary>In pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            };
        }
    }

    public class Material : Object { }
}
