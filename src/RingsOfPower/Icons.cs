/*
 * Paints each ring's inventory sprite at runtime from a signed distance function. For chooses a
 * shape by ring id and a colour from the ring's stone, and Paint samples that shape at the centre
 * of each pixel of a 64 by 64 grid spanning -1 to 1 on both axes. Each shape returns a negative
 * distance inside and a positive one outside. Min joins parts, Max intersects them, and the
 * absolute value of a circle's distance minus Line makes an outline. Seen paints the eye alone,
 * and each call builds a new texture and sprite.
 */
using System;
using UnityEngine;

namespace RingsOfPower
{
    /// <summary>
    /// The inventory picture of each ring: a 64x64 sprite painted from a distance shape, in the colour of the
    /// ring's stone.
    /// </summary>
    internal static class Icons
    {
        private const int Size = 64;
        /// <summary>
        /// Half a stroke's width in shape units. A pixel is 2/64 = 0.03125 wide, so a stroke is
        /// about 5.4 pixels across.
        /// </summary>
        private const float Line = 0.085f;

        public static Sprite For(RingId id)
        {
            // The stone's own colour, picked brighter
            Color ink = Color.Lerp(Rings.Get(id).Stone, Color.white, 0.35f);

            switch (id)
            {
                // Three chevrons
                case RingId.Speed:
                    return Paint(Speed, ink);

                // A ring and its spokes
                case RingId.Force:
                    return Paint(Force, ink);

                // A clock
                case RingId.Time:
                    return Paint(Clock, ink);

                // The shell of a barrier
                case RingId.Protection:
                    return Paint(Shield, ink);

                // A bolt
                case RingId.Storms:
                    return Paint(Bolt, ink);

                // Light's own star
                case RingId.Light:
                    return Paint(Sun, ink);

                // A flame
                case RingId.Fury:
                    return Paint(Flame, ink);

                // The eye, struck through
                case RingId.Invisibility:
                    return Paint(Unseen, ink);

                // Wings
                case RingId.Flight:
                    return Paint(Wings, ink);

                // An arrow rising
                case RingId.Gravity:
                    return Paint(Rising, ink);

                // The two bars of the world paused
                case RingId.Stillness:
                    return Paint(Paused, ink);

                // An hourglass
                case RingId.Perception:
                    return Paint(Hourglass, ink);

                // Any other id falls back to a plain ring.
                default:
                    return Paint(Ring, ink);
            }
        }

        /// <summary>
        /// Wings: three strokes a side, spreading from a small round breast.
        /// </summary>
        private static float Wings(Vector2 p)
        {
            // The breast, where both have their root
            float d = new Vector2(p.x, p.y + 0.1f).magnitude - 0.13f;
            // side takes -1 and then 1, which mirrors each stroke about the vertical axis.
            for (int side = -1; side <= 1; side += 2)
            {
                for (int i = 0; i < 3; i++)
                {
                    // Strokes shorten and thin from the top down
                    float t = 0.45f - i * 0.28f;
                    Vector2 from = new Vector2(side * 0.15f, -0.05f);
                    // Example: stroke 0 reaches (±0.9, 0.65) at full width, stroke 1 reaches
                    // (±0.78, 0.37) at 0.85 of it, and stroke 2 reaches (±0.66, 0.09) at 0.7 of
                    // it.
                    Vector2 to = new Vector2(side * (0.9f - i * 0.12f), t + 0.2f);
                    d = Mathf.Min(d, Segment(p, from, to) - Line * (1f - i * 0.15f));
                }
            }

            return d;
        }

        /// <summary>A ball over the ground, and an arrow rising above it.</summary>
        private static float Rising(Vector2 p)
        {
            // The union of a ball of radius 0.25 centred at (0, -0.15), a ground line at y -0.75,
            // a shaft from y 0.25 to 0.85, and two head strokes running back down from its tip.
            return Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(
                (p - new Vector2(0f, -0.15f)).magnitude - 0.25f,
                Segment(p, new Vector2(-0.6f, -0.75f), new Vector2(0.6f, -0.75f)) - Line),
                Segment(p, new Vector2(0f, 0.25f), new Vector2(0f, 0.85f)) - Line),
                Segment(p, new Vector2(0f, 0.85f), new Vector2(-0.25f, 0.6f)) - Line),
                Segment(p, new Vector2(0f, 0.85f), new Vector2(0.25f, 0.6f)) - Line);
        }

        /// <summary>Two bars inside a ring: the world, paused.</summary>
        private static float Paused(Vector2 p)
        {
            // Bars 0.238 wide and 0.76 tall, centred 0.22 either side of the middle.
            float bars = Mathf.Min(
                Segment(p, new Vector2(-0.22f, -0.38f), new Vector2(-0.22f, 0.38f)) - 0.119f,
                Segment(p, new Vector2(0.22f, -0.38f), new Vector2(0.22f, 0.38f)) - 0.119f);
            return Mathf.Min(Mathf.Abs(p.magnitude - 0.8f) - Line, bars);
        }

        /// <summary>An hourglass.</summary>
        private static float Hourglass(Vector2 p)
        {
            // The glass: a top, a bottom and the two crossing sides
            float outline = Mathf.Min(Mathf.Min(Mathf.Min(
                Segment(p, new Vector2(-0.5f, 0.8f), new Vector2(0.5f, 0.8f)) - Line,
                Segment(p, new Vector2(-0.5f, -0.8f), new Vector2(0.5f, -0.8f)) - Line),
                Segment(p, new Vector2(-0.42f, 0.8f), new Vector2(0.42f, -0.8f)) - Line),
                Segment(p, new Vector2(0.42f, 0.8f), new Vector2(-0.42f, -0.8f)) - Line);

            // Below, its sand
            float sand = Mathf.Max(Mathf.Max(p.y + 0.35f, -0.78f - p.y), Mathf.Abs(p.x) + p.y * 0.45f);
            // The sand is where three half-planes meet: y at most -0.35, y at least -0.78, and |x|
            // at most -0.45y. That gives a heap widening downward from a half-width of 0.16 at its
            // top to 0.35 at its floor.
            return Mathf.Min(outline, sand);
        }

        /// <summary>The icon of being seen: the eye, in the colour of the Ring of Invisibility.</summary>
        public static Sprite Seen()
        {
            // Brightened the same way as in For.
            return Paint(Eye, Color.Lerp(Rings.Get(RingId.Invisibility).Stone, Color.white, 0.35f));
        }

        /// <summary>The outline where two circles cross, and a pupil.</summary>
        private static float Eye(Vector2 p)
        {
            // The Max of two circles of radius 0.95 centred at y -0.5 and 0.5 gives their
            // lens-shaped overlap, about 1.62 wide and 0.9 tall. Abs minus Line turns it into an
            // outline, and the pupil is a filled disc of radius 0.2.
            float upper = (p - new Vector2(0f, -0.5f)).magnitude - 0.95f;
            float lower = (p - new Vector2(0f, 0.5f)).magnitude - 0.95f;
            return Mathf.Min(Mathf.Abs(Mathf.Max(upper, lower)) - Line, p.magnitude - 0.2f);
        }

        /// <summary>The Eye, struck through.</summary>
        private static float Unseen(Vector2 p)
        {
            // The stroke runs from bottom left to top right, since row 0 is painted at the bottom.
            return Mathf.Min(Eye(p), Segment(p, new Vector2(-0.75f, -0.75f), new Vector2(0.75f, 0.75f)) - Line);
        }

        /// <summary>Three chevrons.</summary>
        private static float Speed(Vector2 p)
        {
            // Starting at the largest float lets the first Min take the first stroke.
            float d = float.MaxValue;
            float[] offsets = { -0.2f, 0.3f, 0.8f };
            foreach (float o in offsets)
            {
                // Each chevron's tip is at (o, 0), and its arms reach back 0.5 to y ±0.55. The
                // tips sit at -0.2, 0.3 and 0.8, so the chevrons point right.
                d = Mathf.Min(d, Segment(p, new Vector2(o - 0.5f, 0.55f), new Vector2(o, 0f)) - Line);
                d = Mathf.Min(d, Segment(p, new Vector2(o - 0.5f, -0.55f), new Vector2(o, 0f)) - Line);
            }

            return d;
        }

        /// <summary>A small ring at the centre, and eight spokes around it.</summary>
        private static float Force(Vector2 p)
        {
            // The ring at the centre
            float d = Mathf.Abs(p.magnitude - 0.3f) - Line;
            for (int i = 0; i < 8; i++)
            {
                // Eight spokes, 45 degrees apart.
                float a = i * Mathf.PI * 2.0f / 8.0f;
                Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));

                // Only the outer part of each spoke: the middle is open
                d = Mathf.Min(d, Segment(p, dir * 0.55f, dir * 0.9f) - Line * 0.8f);
            }

            return d;
        }

        /// <summary>A dial and its two hands.</summary>
        private static float Clock(Vector2 p)
        {
            // A dial of radius 0.8, with hands from the centre to (0, 0.5) and to (0.36, -0.2).
            float ring = Mathf.Abs(p.magnitude - 0.8f) - Line;
            float hand = Mathf.Min(Segment(p, Vector2.zero, new Vector2(0f, 0.5f)) - Line, Segment(p, Vector2.zero, new Vector2(0.36f, -0.2f)) - Line);
            return Mathf.Min(ring, hand);
        }

        /// <summary>A ring with a dot at its centre.</summary>
        private static float Shield(Vector2 p)
        {
            float arc = Mathf.Abs(p.magnitude - 0.8f) - Line;
            // A filled dot inside an outline of radius 0.8.
            float dot = p.magnitude - 0.22f;
            return Mathf.Min(arc, dot);
        }

        /// <summary>A lightning bolt.</summary>
        private static float Bolt(Vector2 p)
        {
            // Three strokes of half-width 0.102 zigzag from (0.25, 0.9) through the middle line at
            // y 0.05 down to (-0.2, -0.9).
            return Mathf.Min(Mathf.Min(
                Segment(p, new Vector2(0.25f, 0.9f), new Vector2(-0.3f, 0.05f)) - 0.102f,
                Segment(p, new Vector2(-0.3f, 0.05f), new Vector2(0.3f, 0.05f)) - 0.102f),
                Segment(p, new Vector2(0.3f, 0.05f), new Vector2(-0.2f, -0.9f)) - 0.102f);
        }

        /// <summary>Light's own star: a core and its rays.</summary>
        private static float Sun(Vector2 p)
        {
            // A filled core of radius 0.32, with twelve rays 30 degrees apart running from 0.5 to
            // 0.85 and drawn thinner than Line.
            float d = p.magnitude - 0.32f;
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.PI * 2.0f / 12.0f;
                Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                d = Mathf.Min(d, Segment(p, dir * 0.5f, dir * 0.85f) - Line * 0.7f);
            }

            return d;
        }

        /// <summary>A flame: a round head and a tail that tapers upward.</summary>
        private static float Flame(Vector2 p)
        {
            // The head is a disc of radius 0.5 centred at (0, -0.3).
            float head = (p - new Vector2(0f, -0.3f)).magnitude - 0.5f;
            float tail = Mathf.Max(
                Segment(p, new Vector2(0f, -0.3f), new Vector2(0f, 0.9f)) - 0.5f * (0.9f - p.y) / 1.2f,
                -p.y - 0.3f);
            // The tail's radius shrinks linearly from 0.5 at y -0.3 to 0.25 at y 0.3 and to 0 at y
            // 0.9. The Max with -y - 0.3 cuts away everything below y -0.3, leaving that part to
            // the head.
            return Mathf.Min(head, tail);
        }

        /// <summary>A plain ring, thick enough to read at the slot's size.</summary>
        private static float Ring(Vector2 p)
        {
            // A band from radius 0.484 to 0.756, thicker than the Line strokes.
            return Mathf.Abs(p.magnitude - 0.62f) - 0.136f;
        }

        /// <summary>
        /// The distance from p to segment ab. The projection t is clamped to 0..1, so the nearest
        /// point stays between the ends.
        /// </summary>
        private static float Segment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return (p - (a + ab * t)).magnitude;
        }

        /// <summary>
        /// Paints the shape in the ink, its edge antialiased over about one pixel.
        /// </summary>
        private static Sprite Paint(Func<Vector2, float> distance, Color ink)
        {
            Color32[] pixels = new Color32[Size * Size];
            // Converted to bytes once, and its alpha is not used.
            Color32 flat = ink;
            for (int row = 0; row < Size; row++)
            {
                for (int column = 0; column < Size; column++)
                {
                    // Row 0 is the bottom, as it is in the game's own sprites.
                    Vector2 p = new Vector2((column + 0.5f) / Size * 2f - 1f, (row + 0.5f) / Size * 2f - 1f);

                    // One pixel is 2/64 wide: the coverage falls off across it.
                    float cover = Mathf.Clamp01(0.5f - distance(p) / (2f / Size));
                    // Example: a pixel centre right on the edge has distance 0, cover 0.5 and
                    // alpha about 128, while one half a pixel inside, at distance -1/64, gets
                    // alpha 255 and one half a pixel outside gets 0. The colour never changes, so
                    // only alpha draws the shape.
                    pixels[row * Size + column] = new Color32(flat.r, flat.g, flat.b, (byte)Mathf.RoundToInt(cover * 255f));
                }
            }

            // No mipmaps, and clamped so that edge pixels do not wrap round to the opposite side
            // when sampled.
            Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels32(pixels);
            texture.Apply();

            // Pivot at the centre, 100 pixels per unit.
            return Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
