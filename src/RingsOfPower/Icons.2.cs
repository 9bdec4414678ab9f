/*
 * Draws each ring's icon at run time as a 64 by 64 sprite from a signed distance function. For
 * picks the shape by ring id, falling back to a plain ring, and a tint lightened from the ring's
 * stone colour. The shape functions return negative values inside and positive outside; they build
 * strokes by subtracting a half-width from Segment's point-to-segment distance and join parts with
 * Min. Paint samples the shape at every pixel centre and turns that distance into alpha, giving
 * edges about one pixel soft.
 */
using System;
using Jotunn.Managers;
using UnityEngine;

namespace RingsOfPower
{
    /// <summary>
    /// The rings' own icons, drawn in code: a symbol of each ring's gift, tinted after
    /// the ring's stone.
    /// </summary>
    internal static class Icons
    {
        private const int Size = 64;
        /// <summary>
        /// Half the stroke width in symbol units, where the icon spans 2: 0.085 is about 2.7 pixels
        /// at 64 pixels, so strokes are roughly 5.4 pixels wide.
        /// </summary>
        private const float Line = 0.085f;

        public static Sprite For(RingId id)
        {
            // The tint lies 35% of the way from the stone colour to white: a pure red stone
            // (1,0,0) gives (1,0.35,0.35).
            Color ink = Color.Lerp(Rings.Get(id).Stone, Color.white, 0.35f);
            switch (id)
            {
                case RingId.Speed: return Paint(Speed, ink);
                case RingId.Force: return Paint(Force, ink);
                case RingId.Time: return Paint(Clock, ink);
                case RingId.Protection: return Paint(Shield, ink);
                case RingId.Storms: return Paint(Bolt, ink);
                case RingId.Light: return Paint(Sun, ink);
                case RingId.Fury: return Paint(Flame, ink);
                default: return Paint(Ring, ink);
            }
        }

        // The symbols live in a square of side 2, centered on the origin.

        private static float Speed(Vector2 p)
        {
            // Three chevrons pointing right.
            float d = float.MaxValue;
            // Each chevron's tip sits at base_ on the x axis and its arms reach back 0.5 to y
            // ±0.55, so the tips fall at -0.2, 0.3 and 0.8.
            foreach (float base_ in new[] { -0.2f, 0.3f, 0.8f })
            {
                d = Mathf.Min(d, Segment(p, new Vector2(base_ - 0.5f, 0.55f), new Vector2(base_, 0f)) - Line);
                d = Mathf.Min(d, Segment(p, new Vector2(base_ - 0.5f, -0.55f), new Vector2(base_, 0f)) - Line);
            }
            return d;
        }

        private static float Force(Vector2 p)
        {
            // A ring with eight rays.
            float d = Mathf.Abs(p.magnitude - 0.3f) - Line;
            // Eight rays 45 degrees apart, reaching from 0.55 to 0.9, drawn thinner than the ring.
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI / 4f;
                Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                d = Mathf.Min(d, Segment(p, dir * 0.55f, dir * 0.9f) - Line * 0.8f);
            }
            return d;
        }

        private static float Clock(Vector2 p)
        {
            // A clock face: the minute hand to the top, the hour hand aside.
            float face = Mathf.Abs(p.magnitude - 0.8f) - Line;
            float minute = Segment(p, Vector2.zero, new Vector2(0f, 0.5f)) - Line;
            float hour = Segment(p, Vector2.zero, new Vector2(0.36f, -0.2f)) - Line;
            return Mathf.Min(Mathf.Min(face, minute), hour);
        }

        private static float Shield(Vector2 p)
        {
            // A ring around a solid core.
            return Mathf.Min(Mathf.Abs(p.magnitude - 0.8f) - Line, p.magnitude - 0.22f);
        }

        private static float Bolt(Vector2 p)
        {
            // Three strokes joined end to end make a zigzag from the top right to the bottom left,
            // a little thicker than the other lines.
            return Mathf.Min(
                Segment(p, new Vector2(0.25f, 0.9f), new Vector2(-0.3f, 0.05f)) - Line * 1.2f,
                Mathf.Min(
                    Segment(p, new Vector2(-0.3f, 0.05f), new Vector2(0.3f, 0.05f)) - Line * 1.2f,
                    Segment(p, new Vector2(0.3f, 0.05f), new Vector2(-0.2f, -0.9f)) - Line * 1.2f));
        }

        private static float Sun(Vector2 p)
        {
            // A solid disc of radius 0.32 with twelve rays every 30 degrees, separated from it by
            // a gap from 0.32 to 0.5.
            float core = p.magnitude - 0.32f;
            for (int i = 0; i < 12; i++)
            {
                float angle = i * Mathf.PI / 6f;
                Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                core = Mathf.Min(core, Segment(p, dir * 0.5f, dir * 0.85f) - Line * 0.7f);
            }
            return core;
        }

        private static float Flame(Vector2 p)
        {
            // A drop: a round base under a point.
            float drop = (p - new Vector2(0f, -0.3f)).magnitude - 0.5f;
            // Max intersects: a centre stroke whose allowed width shrinks from 0.5 at y = -0.3 to
            // zero at the tip, y = 0.9, cut off below y = -0.3 where the round base takes over.
            float toward = Mathf.Max(Segment(p, new Vector2(0f, -0.3f), new Vector2(0f, 0.9f)) - 0.5f * (0.9f - p.y) / 1.2f, -p.y - 0.3f);
            return Mathf.Min(drop, toward);
        }

        private static float Ring(Vector2 p)
        {
            // A band centred at radius 0.62 reaching 0.136 to either side.
            return Mathf.Abs(p.magnitude - 0.62f) - Line * 1.6f;
        }

        private static float Segment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ba = b - a;
            // Projects p onto the line through a and b with t clamped to [0,1], so past either end
            // the distance is to the nearer endpoint; a and b must differ, as they do in every
            // shape here.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ba) / ba.sqrMagnitude);
            return (p - (a + ba * t)).magnitude;
        }

        private static Sprite Paint(Func<Vector2, float> distance, Color ink)
        {
            var pixels = new Color32[Size * Size];
            Color32 tone = ink;
            // One pixel in symbol units: 2 / 64 = 0.03125.
            float pixel = 2f / Size;
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // Pixel centres are mapped into [-1,1]; pixel (0,0) lands at about (-0.984,
                    // -0.984). Texture row 0 is the bottom, so positive y points up in the icon,
                    // as it does in the shapes.
                    var p = new Vector2((x + 0.5f) * pixel - 1f, (y + 0.5f) * pixel - 1f);
                    // The distance in pixels becomes coverage: alpha is 0.5 on the edge, 1 half a
                    // pixel inside it and 0 half a pixel outside.
                    float alpha = Mathf.Clamp01(0.5f - distance(p) / pixel);
                    // The colour is the same everywhere; only alpha carries the shape.
                    pixels[y * Size + x] = new Color32(tone.r, tone.g, tone.b, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }

            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            // Clamp stops sampling at the border from pulling in pixels from the opposite edge.
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels32(pixels);
            // Apply uploads the pixels; before it, the texture does not show them.
            texture.Apply();

            // Pivot in the centre, 100 pixels per unit.
            return Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
