using UnityEngine;

namespace Auras
{
    /// The aura's own pictures, drawn in code: a round light, a star, a petal, a cloud and a clean ring.
    /// White on transparency, so a colour is something only the material says.
    internal static class AuraTextures
    {
        /// <summary>
        /// Cached per texture. The Unity truthiness test also treats a destroyed texture as
        /// missing, so it is drawn again.
        /// </summary>
        static Texture2D _glow, _star, _petal, _smoke, _circle;

        /// <summary>
        /// Gaussian falloff from the centre. At r = 0.5 the alpha is exp(-1.125), about 0.32,
        /// before the edge fade.
        /// </summary>
        public static Texture2D Glow => _glow ? _glow : _glow = Make("aura_glow", 128, 128, (x, y) =>
        {
            float r = Mathf.Sqrt(x * x + y * y);
            return Mathf.Exp(-(r * r) * 4.5f) * Edge(r);
        });

        /// Four long rays; the brighter of the two lines governs each pixel, so where the rays cross they
        /// do not stack into a blob.
        public static Texture2D Star => _star ? _star : _star = Make("aura_star", 64, 64, (x, y) =>
        {
            float r = Mathf.Sqrt(x * x + y * y);
            float core = Mathf.Exp(-(r * r) * 60f);
            float rays = Mathf.Max(Ray(x, y, 34f, 2.2f), Ray(y, x, 34f, 2.2f));
            float glow = 0.18f * Mathf.Exp(-(r * r) * 8f);
            return Mathf.Clamp01(core + rays + glow) * Edge(r);
        });

        /// A petal, brightest at its edge, pointed at both ends.
        public static Texture2D Petal => _petal ? _petal : _petal = Make("aura_petal", 32, 32, (x, y) =>
        {
            // Maps y from -0.9..0.9 onto t 0..1. Pixels above or below that span stay empty, which
            // gives the pointed ends.
            float t = (y + 0.9f) / 1.8f;
            if (t <= 0f || t >= 1f) return 0f;
            float half = 0.62f * Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Pow(t, 0.75f)), 0.8f);
            // Fades over 0.12 of the half-width, so the petal outline is soft rather than one
            // pixel hard.
            float across = Mathf.Clamp01((half - Mathf.Abs(x)) / 0.12f);
            // Alpha rises from 0.75 on the centre line to 1 at the outline, which makes the rim
            // the brightest part.
            return across * (0.75f + 0.25f * Mathf.Clamp01(Mathf.Abs(x) / Mathf.Max(half, 0.01f)));
        });

        /// A soft round cloud whose edge is broken up by three layers of noise.
        public static Texture2D Smoke => _smoke ? _smoke : _smoke = Make("aura_smoke", 128, 128, (x, y) =>
        {
            float r = Mathf.Sqrt(x * x + y * y);
            float lobes = 0.5f * Noise(x * 2.2f + 7.3f, y * 2.2f + 1.9f)
                        + 0.3f * Noise(x * 4.6f + 3.1f, y * 4.6f + 8.4f)
                        + 0.2f * Noise(x * 9.4f, y * 9.4f + 5.5f);
            // Low noise pulls the edge inwards and high noise pushes it out. Squaring the result
            // softens the falloff.
            float c = Mathf.Clamp01(1.25f - r * 1.35f - 0.55f * (1f - lobes));
            return c * c * Edge(r);
        });

        public static Texture2D Circle => _circle ? _circle : _circle = Make("aura_circle", 128, 128, (x, y) =>
        {
            float r = Mathf.Sqrt(x * x + y * y);
            return Mathf.Clamp01(Band(r, 0.88f, 0.016f) + 0.22f * Band(r, 0.88f, 0.07f)) * Edge(r);
        });

        /// <summary>
        /// Smoothstep fade between r = 0.86 and r = 1, so every texture reaches zero alpha before
        /// its border. At r = 0.93, f = 0.5 and the result is 0.5. Corners past r = 1 are always 0.
        /// </summary>
        static float Edge(float r)
        {
            float f = Mathf.Clamp01((r - 0.86f) / 0.14f);
            return 1f - f * f * (3f - 2f * f);
        }

        static float Band(float r, float at, float width)
        {
            float k = (r - at) / width;
            return Mathf.Exp(-k * k);
        }

        static float Ray(float along, float across, float thin, float fade)
            => Mathf.Exp(-Mathf.Abs(across) * thin) * Mathf.Exp(-along * along * fade);

        /// Smoothed value noise from a hash.
        static float Noise(float x, float y)
        {
            // Value noise: smoothstep-weighted blend of the hashes at the four surrounding lattice
            // corners.
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float fx = x - xi, fy = y - yi;
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float h00 = Hash(xi, yi), h10 = Hash(xi + 1, yi), h01 = Hash(xi, yi + 1), h11 = Hash(xi + 1, yi + 1);
            float u = Mathf.Lerp(h00, h10, fx), v = Mathf.Lerp(h01, h11, fx);
            return Mathf.Lerp(u, v, fy);
        }

        static float Hash(int x, int y)
        {
            // Overflow is expected here and must wrap. The low 16 bits are scaled to 0..1.
            unchecked
            {
                int h = x * 374761393 + y * 668265263;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                return ((h ^ (int)((uint)h >> 16)) & 0xFFFF) / 65535f;
            }
        }

        static Texture2D Make(string name, int width, int height, System.Func<float, float, float> alpha)
        {
            var pixels = new Color32[width * height];
            for (int row = 0; row < height; row++)
            {
                // Samples pixel centres mapped onto -1..1. With height 128, row 0 gives -0.992 and
                // row 127 gives 0.992.
                float v = (row + 0.5f) / height * 2f - 1f;
                for (int col = 0; col < width; col++)
                {
                    float u = (col + 0.5f) / width * 2f - 1f;
                    // Clamped before the byte cast, so an alpha outside 0..1 cannot wrap around.
                    byte a = (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha(u, v)) * 255f);
                    pixels[row * width + col] = new Color32(255, 255, 255, a);
                }
            }

            var texture = new Texture2D(width, height, TextureFormat.RGBA32, true);
            texture.name = name;
            // Clamp keeps the transparent border from bleeding in from the opposite edge.
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            // Keeps the cached texture alive when unused assets are unloaded. Without it, the
            // static field would point at a destroyed texture.
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Mipmapped, and no longer readable once uploaded.
            texture.SetPixels32(pixels);
            texture.Apply(true, true);
            return texture;
        }
    }
}
