/*
 * Builds ring meshes and materials at runtime: a torus band, a tapered collar and an eight-sided
 * faceted stone, added under a parent as child objects. Build places the loose ring around the
 * parent's origin. BuildWorn instead sweeps a band around a measured finger and lines an enlarged
 * collar and stone up with the finger's top. Shape accumulates points, normals and triangles, and
 * static caches hold the finished meshes so that every ring reuses them. MaterialsFor creates
 * fresh materials on every call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Auras
{
    /// <summary>Round gold or silver bands: a band, a small collar and a round-cut stone.</summary>
    internal static class RingModel
    {
        private static readonly Color Gold = new Color(0.86f, 0.68f, 0.30f);
        private static readonly Color Silver = new Color(0.80f, 0.82f, 0.86f);

        /// <summary>
        /// BandRadius is the torus's spine radius and BandThickness its tube radius, so the tube's
        /// outer top reaches 0.0095 + 0.0017 = 0.0112.
        /// </summary>
        private const float BandRadius = 0.0095f, BandThickness = 0.0017f;
        private const float CollarRadius = 0.0041f,  CollarHeight = 0.0028f;
        private const float StoneRadius = 0.0047f, TableRadius = 0.0027f, CrownHeight = 0.0021f, PavilionDepth = 0.0026f;

        internal sealed class Materials
        {
            public Material Metal;
            public Material Stone;
        }

        private sealed class Shape
        {
            public readonly List<Vector3> Points = new List<Vector3>();
            public readonly List<Vector3> Normals = new List<Vector3>();
            public readonly List<int> Triangles = new List<int>();

            public int Add(Vector3 point, Vector3 normal)
            {
                Points.Add(point);
                Normals.Add(normal.normalized);
                return Points.Count - 1;
            }

            public void Triangle(int a, int b, int c)
            {
                // Swaps two corners when the face's cross-product normal points against the summed
                // vertex normals. Callers may therefore list corners in either order, and the
                // front face still follows the normals.
                if (Vector3.Dot(Vector3.Cross(Points[b] - Points[a], Points[c] - Points[a]),
                        Normals[a] + Normals[b] + Normals[c]) < 0f)
                {
                    int t = c; c = b; b = t;
                }
                Triangles.Add(a); Triangles.Add(b); Triangles.Add(c);
            }

            public void Quad(int a, int b, int c, int d)
            {
                Triangle(a, b, c);
                Triangle(a, c, d);
            }

            /// <summary>One flat face with a single outward normal, built fan-wise.</summary>
            public void Facet(Vector3 outwardFrom, params Vector3[] corners)
            {
                // The normal comes from the first three corners, so the corners must be coplanar
                // and convex for the fan to cover the face. A degenerate triple falls back to up,
                // and the normal is flipped to face away from outwardFrom as seen from the
                // corners' average.
                Vector3 n = Vector3.Cross(corners[1] - corners[0], corners[2] - corners[0]);
                float length = n.magnitude;
                n = length > 0f ? n / length : Vector3.up;
                Vector3 centre = Vector3.zero;
                foreach (Vector3 c in corners) centre += c;
                centre /= corners.Length;
                if (Vector3.Dot(n, centre - outwardFrom) < 0f) n = -n;

                // Each facet adds its own copies of its corners with one normal, so neighbouring
                // facets shade flat instead of blending across shared edges.
                int first = Points.Count;
                foreach (Vector3 c in corners) Add(c, n);
                for (int i = 1; i < corners.Length - 1; i++) Triangle(first, first + i, first + i + 1);
            }

            public Mesh ToMesh(string name)
            {
                // DontUnloadUnusedAsset keeps cached meshes alive when unused assets are unloaded.
                // Every vertex gets UV (0, 0), so UV channel 0 matches the vertex count.
                var mesh = new Mesh { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
                mesh.SetVertices(Points);
                mesh.SetNormals(Normals);
                mesh.SetUVs(0, new List<Vector2>(new Vector2[Points.Count]));
                mesh.SetTriangles(Triangles, 0);
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        /// <summary>
        /// The getters test these caches with Unity's object truth check, so a destroyed mesh is
        /// rebuilt on its next use instead of being returned.
        /// </summary>
        private static Mesh _band, _collar, _stone;

        private static Mesh CollarMesh => _collar ? _collar : _collar = Collar();
        private static Mesh StoneMesh => _stone ? _stone : _stone = Cut();

        /// <summary>
        /// Nothing here caches the result: each call makes two new materials owned by the caller.
        /// </summary>
        public static Materials MaterialsFor(Shader standard, AuraDef def)
        {
            return new Materials
            {
                Metal = Metal(standard, def.SilverBand ? Silver : Gold, def.SilverBand ? "silver" : "gold"),
                Stone = Stone(standard, def.Gem, def.Key),
            };
        }

        public static Bounds Build(Transform parent, Materials materials, int layer)
        {
            // A round-cut stone sits flat, just proud of the collar.
            Vector3 collarBase = new Vector3(0f, CollarBase, 0f);
            // The stone's pavilion reaches PavilionDepth below its origin, so putting the origin
            // at the collar top sinks the pavilion point 0.0026 into the 0.0028-high collar.
            Vector3 stoneBase = new Vector3(0f, CollarBase + CollarHeight, 0f);

            // The band lies in the XY plane around Z. CollarBase (0.01001) falls between its spine
            // top at 0.0095 and its tube top at 0.0112, so the collar's foot sits inside the band.
            var bounds = Part(parent, "band", _band ? _band : _band = Band(), materials.Metal, layer,
                Vector3.zero, Quaternion.identity, 1f);
            bounds.Encapsulate(Part(parent, "collar", CollarMesh, materials.Metal, layer,
                collarBase, Quaternion.identity, 1f));
            bounds.Encapsulate(Part(parent, "stone", StoneMesh, materials.Stone, layer,
                stoneBase, Quaternion.identity, 1f));
            return bounds;
        }

        /// <summary>
        /// The same ring moulded to a worn one, lining up with the finger's top.
        /// The band is sized against the measured finger of the given body model.
        /// </summary>
        public static Bounds BuildWorn(Transform parent, RingFit fit, Materials materials, int layer)
        {
            Mesh band;
            // Rebuilds the band when the cached one is absent or destroyed. The cache key is
            // fit.Name, so each body model gets one band that all its rings share.
            if (!WornBands.TryGetValue(fit.Name, out band) || !band)
                WornBands[fit.Name] = band = WornBand(fit);

            // Radii[0] is the finger radius along Top, so this point lands on the band's outer
            // top, sunk 0.0004 into it. For the masculine fit that is 0.02297 + 0.0016 - 0.0004 =
            // 0.02417 from the finger centre.
            Vector3 center = fit.Centre + fit.Top * (fit.Radii[0] + WornThickness - 0.0004f);
            // Local Z runs along the finger and local Y along Top, so the collar and stone, which
            // are built standing on Y, rise away from the finger.
            Quaternion rotation = Quaternion.LookRotation(fit.Axis, fit.Top);

            // The worn band's vertices are already in the player's frame, so the band goes in
            // unmoved, and parent is expected to share that frame.
            var bounds = Part(parent, "band", band, materials.Metal, layer,
                Vector3.zero, Quaternion.identity, 1f);
            bounds.Encapsulate(Part(parent, "collar", CollarMesh, materials.Metal, layer,
                center, rotation, WornSetting));
            // The stone starts at the top of the scaled collar, CollarHeight × 1.25 = 0.0035 along
            // Top.
            bounds.Encapsulate(Part(parent, "stone", StoneMesh, materials.Stone, layer,
                center + fit.Top * (CollarHeight * WornSetting), rotation, WornSetting));
            return bounds;
        }

        /// <summary>Lower, wider rings for the player's own slots.</summary>
        private const float WornThickness = 0.0016f, WornHalfWidth = 0.0020f, WornSetting = 1.25f;
        private static readonly Dictionary<string, Mesh> WornBands = new Dictionary<string, Mesh>();

        /// <summary>
        /// A band meshed around the measured finger, following its radius at each
        /// angle around the finger's axis.
        /// </summary>
        private static Mesh WornBand(RingFit fit)
        {
            int rings = fit.Radii.Length;
            // Cross-section of the band, with x along the finger's axis and y outward from the
            // skin. It has a flat underside at y 0, sloping shoulders and a flat top at
            // WornThickness.
            Vector2[] cross =
            {
                new Vector2(-WornHalfWidth, 0f), new Vector2(-WornHalfWidth, 0.00088f),
                new Vector2(-0.0010f, WornThickness), new Vector2(0.0010f, WornThickness),
                new Vector2(WornHalfWidth, 0.00088f), new Vector2(WornHalfWidth, 0f),
            };
            Vector2 centroid = new Vector2(0f, 0.00072f);

            Vector3[] outward = new Vector3[rings];
            Vector3[] inset = new Vector3[rings];
            for (int r = 0; r < rings; r++)
            {
                float angle = r * Mathf.PI * 2f / rings;
                outward[r] = (Mathf.Cos(angle) * fit.Top + Mathf.Sin(angle) * fit.Side).normalized;
                inset[r] = fit.Centre + outward[r] * fit.Radii[r];
            }

            var shape = new Shape();
            for (int s = 0; s < cross.Length; s++)
            {
                Vector2 p = cross[s];
                Vector2 next = cross[(s + 1) % cross.Length];
                // Takes a perpendicular to the edge, then flips it away from the centroid. The
                // closing edge from (0.002, 0) to (-0.002, 0) starts as (0, 1), but its midpoint
                // lies below the centroid, so it becomes (0, -1) and faces the finger.
                Vector2 along = new Vector2(next.y - p.y, p.x - next.x).normalized;
                if (Vector2.Dot(along, (p + next) * 0.5f - centroid) < 0f) along = -along;
                int start = shape.Points.Count;
                // Each sample gets both ends of the edge with one shared normal, which gives hard
                // creases between the six faces. With 32 samples that makes 6 × 32 × 2 = 384
                // vertices.
                for (int r = 0; r < rings; r++)
                {
                    Vector3 normal = fit.Axis * along.x + outward[r] * along.y;
                    shape.Add(inset[r] + fit.Axis * p.x + outward[r] * p.y, normal);
                    shape.Add(inset[r] + fit.Axis * next.x + outward[r] * next.y, normal);
                }
                for (int r = 0; r < rings; r++)
                {
                    int nextRing = (r + 1) % rings;
                    shape.Quad(start + r * 2, start + r * 2 + 1, start + nextRing * 2 + 1, start + nextRing * 2);
                }
            }
            return shape.ToMesh("aura_ring_band_" + fit.Name);
        }

        private static float CollarBase => 0.01001f;

        private static Bounds Part(Transform parent, string name, Mesh mesh, Material material,
            int layer, Vector3 position, Quaternion rotation, float scale)
        {
            // Meshes and materials are assigned as shared, so every ring built here refers to the
            // same mesh objects and to the materials passed in.
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localRotation = rotation;
            go.transform.localScale = Vector3.one * scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;

            Bounds bounds = mesh.bounds;
            // The box starts at the transformed centre and grows to enclose all eight corners of
            // the mesh's bounds after scale and rotation. A rotated part is therefore still fully
            // enclosed, and the result is in parent-local space.
            var local = new Bounds(position + rotation * (bounds.center * scale), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3(
                    (i & 1) == 0 ? -bounds.extents.x : bounds.extents.x,
                    (i & 2) == 0 ? -bounds.extents.y : bounds.extents.y,
                    (i & 4) == 0 ? -bounds.extents.z : bounds.extents.z);
                local.Encapsulate(position + rotation * ((bounds.center + corner) * scale));
            }
            return local;
        }

        private static Material Metal(Shader standard, Color colour, string name)
        {
            var material = new Material(standard) { name = "aura_ring_" + name };
            material.color = colour;
            material.SetFloat("_Metallic", 1f);
            material.SetFloat("_Glossiness", 0.72f);
            return material;
        }

        /// <summary>Stones catch the eye, so they carry the aura's own colour.</summary>
        private static Material Stone(Shader standard, Color colour, string name)
        {
            var material = new Material(standard) { name = "aura_ring_stone_" + name.ToLowerInvariant() };
            // Albedo is 60% and emission 50% of the gem colour, both opaque, so a white gem gives
            // albedo (0.6, 0.6, 0.6) and emission (0.5, 0.5, 0.5).
            material.color = new Color(colour.r * 0.6f, colour.g * 0.6f, colour.b * 0.6f, 1f);
            material.SetFloat("_Metallic", 0f);
            material.SetFloat("_Glossiness", 0.9f);
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", new Color(colour.r * 0.5f, colour.g * 0.5f, colour.b * 0.5f, 1f));
            return material;
        }

        private static Mesh Band()
        {
            const int Around = 40, Across = 12;
            var shape = new Shape();
            for (int i = 0; i < Around; i++)
            {
                float angle = i * Mathf.PI * 2f / Around;
                // Builds a torus with 40 spine points, each ringed by 12 tube points whose
                // direction also serves as the vertex normal.
                var spine = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * BandRadius;
                for (int j = 0; j < Across; j++)
                {
                    float section = j * Mathf.PI * 2f / Across;
                    var outward = new Vector3(
                        Mathf.Cos(angle) * Mathf.Cos(section),
                        Mathf.Sin(angle) * Mathf.Cos(section),
                        Mathf.Sin(section));
                    shape.Add(spine + outward * BandThickness, outward);
                }
            }
            for (int i = 0; i < Around; i++)
            {
                int next = (i + 1) % Around;
                for (int j = 0; j < Across; j++)
                {
                    int nextSection = (j + 1) % Across;
                    // Indices follow the add order, i * Across + j, and both moduli wrap the seams
                    // so the torus closes in both directions.
                    shape.Quad(i * Across + j, next * Across + j, next * Across + nextSection,
                        i * Across + nextSection);
                }
            }
            return shape.ToMesh("aura_ring_band");
        }

        private static Mesh Collar()
        {
            const int Around = 16;
            var shape = new Shape();
            for (int i = 0; i < Around; i++)
            {
                float angle = i * Mathf.PI * 2f / Around;
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // The foot is 80% of CollarRadius (0.00328) and the top is the full 0.0041, giving
                // a taper. Normals stay horizontal, and both ends are left open.
                shape.Add(outward * CollarRadius * 0.80f, outward);
                shape.Add(new Vector3(0f, CollarHeight, 0f) + outward * CollarRadius, outward);
            }
            for (int i = 0; i < Around; i++)
            {
                int next = (i + 1) % Around;
                shape.Quad(i * 2, next * 2, next * 2 + 1, i * 2 + 1);
            }
            return shape.ToMesh("aura_ring_collar");
        }

        /// <summary>A standing round-cut stone: an octagonal cone topped by a flat table.</summary>
        private static Mesh Cut()
        {
            Vector3 centre = Vector3.zero;
            Vector3 point = new Vector3(0f, -PavilionDepth, 0f);
            var shape = new Shape();
            var table = new Vector3[8];
            var girdle = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                // The half-step offset turns the octagons so that no corner lies on the X or Z
                // axis. Table and girdle share angles, so each crown face is a planar trapezoid.
                float angle = (i + 0.5f) * Mathf.PI * 2f / 8f;
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                girdle[i] = centre + outward * StoneRadius;
                table[i] = centre + new Vector3(0f, CrownHeight, 0f) + outward * TableRadius;
            }
            // Builds seventeen facets: the table, eight crown trapezoids and eight pavilion
            // triangles meeting at the point below. The origin lies inside the stone, so it serves
            // as outwardFrom for every facet.
            shape.Facet(centre, table);
            for (int i = 0; i < 8; i++)
            {
                int next = (i + 1) % 8;
                shape.Facet(centre, girdle[i], girdle[next], table[next], table[i]);
                shape.Facet(centre, girdle[i], girdle[next], point);
            }
            return shape.ToMesh("aura_ring_stone");
        }
    }
}
