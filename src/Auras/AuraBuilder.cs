/*
 * Assembles an aura effect at runtime as a tree of particle systems under one new root object. An
 * AuraDef supplies the colours and the accent, and an AuraLook supplies density, speed,
 * brightness, seed, colour conversion and light. Build hands each request to a fresh Maker, whose
 * Run adds the layers in a fixed order, then at most one accent layer and an optional point light.
 * Each layer is created through New, which does the setup common to all layers, and then
 * configured through small helpers for emission, shape, noise, fade and size curves. Materials
 * come from Mat, which caches them in a static dictionary shared by every build.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Auras
{
    /// <summary>
    /// Builds an aura as game objects rather than as a prefab asset.
    /// </summary>
    internal static class AuraBuilder
    {
        public const string ShaderName = "Particles/Standard Unlit2";

        private const float Middle = 1f;

        /// <summary>
        /// Base multiplier on every layer's simulation speed; layers created with points set also
        /// get PointSpeed, so at look Speed 1 they run at 0.75 × 0.8 = 0.6.
        /// </summary>
        private const float DesignSpeed = 0.75f;
        private const float PointSpeed = 0.8f;

        /// <summary>
        /// Keyed cache that lives as long as the class and is shared by every aura built; a
        /// material taken from it is the same object in every aura with the same key, so changing a
        /// renderer's sharedMaterial properties changes all of them.
        /// </summary>
        private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();

        /// <summary>
        /// Each call makes a new unparented root named "aura" and returns it with every layer
        /// already attached; placing it is left to the caller.
        /// </summary>
        public static GameObject Build(AuraDef def, Shader shader, AuraLook look)
        {
            return new Maker(def, shader, look).Run();
        }

        private enum Blend { Add, Over }

        /// <summary>
        /// Holds the inputs for one build together with the root transform and a creation counter,
        /// so one Maker serves exactly one Run.
        /// </summary>
        private sealed class Maker
        {
            private readonly AuraDef _def;
            private readonly Shader _shader;
            private readonly AuraLook _look;
            private readonly Transform _root;
            /// <summary>
            /// Count of particle systems created so far; New reads it to derive each system's seed
            /// and then increments it, so seeds depend on the order in which Run creates layers.
            /// </summary>
            private int _made;

            public Maker(AuraDef def, Shader shader, AuraLook look)
            {
                _def = def;
                _shader = shader;
                _look = look;
                _root = new GameObject("aura").transform;
            }

            public GameObject Run()
            {
                // Density scales every emission rate and is clamped first, so zero or negative
                // values still give 0.1 and values above 4 stop at 4; density 1 gives mist 7.2 per
                // second, density 10 gives 28.8.
                float density = Mathf.Clamp(_look.Density, 0.1f, 4f);

                // Layers are created in this fixed order; inserting or reordering a call shifts
                // _made and so changes the seeds of all later layers when a seed is set.
                Halo();
                Mist(7.2f * density);
                Haze(29f * density);
                Wisps(11.5f * density);
                Rise(10.2f * density);
                Motes(25.6f * density);
                // The Stars accent only raises the glint rate, from 0.51 to 1.6 per second at
                // density 1; the switch below adds no layer for it.
                Glints((_def.Accent == AuraAccent.Stars ? 1.6f : 0.51f) * density);

                // Any other accent adds nothing further. Petals, Smoke and Radiance index Palette
                // without a check, so these accents need a non-empty palette.
                switch (_def.Accent)
                {
                    case AuraAccent.Petals: Petals(1.9f * density); break;
                    case AuraAccent.Smoke: Smoke(4f * density); break;
                    case AuraAccent.Radiance: Radiance(); break;
                }

                // The light is added only for a positive Light value, and it uses Glow as given,
                // without passing it through Convert as the particle colours are.
                if (_look.Light > 0f)
                {
                    GameObject lightObject = new GameObject("light");
                    lightObject.transform.SetParent(_root, false);
                    lightObject.transform.localPosition = new Vector3(0f, 1f, 0f);
                    Light pool = lightObject.AddComponent<Light>();
                    pool.type = LightType.Point;
                    pool.color = _def.Glow;
                    pool.range = 4f;
                    pool.intensity = _look.Light;
                    pool.shadows = LightShadows.None;
                }

                return _root.gameObject;
            }

            private void Halo()
            {
                // Halo has no emission shape, so every particle is born at the emitter origin; the
                // glow comes from a single large sprite 2 units wide and 3 high.
                ParticleSystem halo = New("halo", new Vector3(0f, 1.02f, 0f), Quaternion.identity, false, false);
                ParticleSystem.MainModule main = halo.main;
                main.startLifetime = 4f;
                main.startSize3D = true;
                main.startSizeX = 2f;
                main.startSizeY = 3f;
                main.startSizeZ = 1f;
                main.startColor = Converted(_def.Glow, _def.Dark ? 0.052f : 0.096f);
                // At 0.5 per second with a 4-second lifetime about 2 halo particles are alive at
                // once, so a cap of 4 leaves room for overlap.
                main.maxParticles = 4;
                Rate(halo, 0.5f);
                NoShape(halo);
                // Alpha peaks at mid-life and size swells from 0.92 to 1.06 and back, so each halo
                // particle breathes in and out with no visible pop at birth or death.
                Fade(halo,
                    (0f, 0f), (0.5f, 1f), (1f, 0f));
                Size(halo,
                    (0f, 0.92f), (0.5f, 1.06f), (1f, 0.92f));
                ParticleSystemRenderer renderer = Renderer(halo);
                renderer.sharedMaterial = Mat(AuraTextures.Glow, Blend.Add, 1f, true);
                renderer.maxParticleSize = 5f;
                // The sorting fudge differs for each large soft layer (halo 20, mist 19, haze 18,
                // radiance 15, smoke 10), which gives these overlapping transparent layers a fixed
                // draw order relative to each other.
                renderer.sortingFudge = 20f;
            }

            private void Mist(float rate)
            {
                ParticleSystem ps = New("mist", new Vector3(0f, 0.3f, 0f), Quaternion.identity, false, false);
                ParticleSystem.MainModule main = ps.main;
                main.startLifetime = new ParticleSystem.MinMaxCurve(3.2f, 4.8f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                // Dark definitions tint the mist with Glow alone; it is passed twice so Random
                // gets two keys of the same colour.
                main.startColor = Random(_def.Dark ? new[] { _def.Glow, _def.Glow } : _def.Palette, _def.Dark ? 0.05f : 0.075f);
                // Capacity is rate times the longest lifetime with 30% headroom plus 4; at density
                // 1 that is ceil(7.2 × 4.8 × 1.3) + 4 = 45 + 4 = 49. The other layers use the same
                // formula with their own longest lifetime.
                main.maxParticles = Mathf.CeilToInt(rate * 4.8f * 1.3f) + 4;
                Rate(ps, rate);
                FlatCircle(ps, 0.6f, 1f);

                ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
                velocity.enabled = true;
                velocity.space = ParticleSystemSimulationSpace.Local;
                // The x and z axes get a zero range instead of being left alone so that all three
                // axes use the same two-constant mode, which Unity requires of the velocity
                // curves.
                velocity.x = Between(0f, 0f);
                velocity.y = Between(0.02f, 0.12f);
                velocity.z = Between(0f, 0f);
                velocity.orbitalX = Between(0f, 0f);
                // A random orbital speed about the vertical axis, from -0.22 to 0.22, makes each
                // mist puff circle the wearer in either direction while it rises slowly.
                velocity.orbitalY = Between(-0.22f, 0.22f);
                velocity.orbitalZ = Between(0f, 0f);

                ParticleSystem.RotationOverLifetimeModule rotation = ps.rotationOverLifetime;
                rotation.enabled = true;
                rotation.z = Between(-0.3f, 0.3f);

                Fade(ps,
                    (0f, 0f), (0.3f, 1f), (0.7f, 0.8f), (1f, 0f));
                Size(ps,
                    (0f, 0.7f), (1f, 1.25f));

                ParticleSystemRenderer renderer = Renderer(ps);
                renderer.sharedMaterial = Mat(AuraTextures.Smoke, Blend.Add, 1f, true);
                renderer.maxParticleSize = 5f;
                renderer.sortingFudge = 19f;
            }

            private void Haze(float rate)
            {
                ParticleSystem ps = New("haze", new Vector3(0f, 0.85f, 0f), Quaternion.identity, false, false);
                ParticleSystem.MainModule main = ps.main;
                main.startLifetime = new ParticleSystem.MinMaxCurve(2.1f, 3.3f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.4f, 0.75f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.startColor = Random(_def.Dark ? new[] { _def.Glow, _def.Glow } : _def.Palette, _def.Dark ? 0.03f : 0.042f);
                main.maxParticles = Mathf.CeilToInt(rate * 3.3f * 1.3f) + 4;
                Rate(ps, rate);
                // Haze emits from an ellipsoid 0.55 wide and 0.85 high around the body; thickness
                // 0.6 means the outer 60% of the radius can emit, not only the surface.
                Shell(ps, new Vector3(0.55f, 0.85f, 0.55f), 0.6f);

                ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
                velocity.enabled = true;
                velocity.space = ParticleSystemSimulationSpace.Local;
                velocity.x = Between(0f, 0f);
                velocity.y = Between(0.15f, 0.38f);
                velocity.z = Between(0f, 0f);
                velocity.orbitalX = Between(0f, 0f);
                velocity.orbitalY = Between(-0.25f, 0.25f);
                velocity.orbitalZ = Between(0f, 0f);

                Fade(ps,
                    (0f, 0f), (0.3f, 1f), (0.65f, 0.7f), (1f, 0f));
                Size(ps,
                    (0f, 0.75f), (1f, 1.2f));

                ParticleSystemRenderer renderer = Renderer(ps);
                renderer.sharedMaterial = Mat(AuraTextures.Glow, Blend.Add, 1f, true);
                renderer.maxParticleSize = 5f;
                renderer.sortingFudge = 18f;
            }

            private void Wisps(float rate)
            {
                // Wisps are points, so they run at the reduced point speed, and they stay in local
                // space and follow the wearer.
                ParticleSystem ps = New("wisps", new Vector3(0f, 0.05f, 0f), Quaternion.identity, false, true);
                ParticleSystem.MainModule main = ps.main;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.5f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.1f);
                main.startColor = Random(_def.Dark ? new[] { _def.Glow, _def.Spark } : _def.Palette, 0.5f);
                main.maxParticles = Mathf.CeilToInt(rate * 1.5f * 1.3f) + 4;
                Rate(ps, rate);
                FlatCircle(ps, 0.5f, 0.6f);

                ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
                velocity.enabled = true;
                velocity.space = ParticleSystemSimulationSpace.Local;
                velocity.x = Between(0f, 0f);
                velocity.y = Between(0.5f, 1.1f);
                velocity.z = Between(0f, 0f);

                Fade(ps,
                    (0f, 0f), (0.25f, 1f), (1f, 0f));
                Size(ps,
                    (0f, 1f), (1f, 0.3f));

                ParticleSystemRenderer renderer = Renderer(ps);
                // Stretch mode lengthens each particle along its velocity, so the fast rising
                // sparks become streaks; lengthScale and velocityScale set their length.
                renderer.renderMode = ParticleSystemRenderMode.Stretch;
                renderer.lengthScale = 3.5f;
                renderer.velocityScale = 0.2f;
                // fadeNearCamera is false for these small sparks, so they do not soften against
                // nearby geometry or near the camera.
                renderer.sharedMaterial = Mat(AuraTextures.Glow, Blend.Add, 1f, false);
            }

            private void Motes(float rate)
            {
                // Motes are simulated in world space, so once emitted they stay behind as the
                // wearer moves.
                ParticleSystem ps = New("motes", new Vector3(0f, 1f, 0f), Quaternion.identity, true, true);
                ParticleSystem.MainModule main = ps.main;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 3f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.06f);
                // A palette with more than two colours is used as it is; otherwise the motes mix
                // Spark with Glow for dark definitions or with the first palette colour, and
                // Palette[0] is read only in the non-dark case.
                main.startColor = Random(_def.Palette.Length > 2 ? _def.Palette : new[] { _def.Spark, _def.Dark ? _def.Glow : _def.Palette[0] }, 1f);
                // A small negative gravity lifts the motes slowly along world up, on top of their
                // world-space velocity.
                main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.012f);
                main.maxParticles = Mathf.CeilToInt(rate * 3f * 1.3f) + 4;
                Rate(ps, rate);
                Shell(ps, new Vector3(0.7f, 1f, 0.7f), 0.8f);

                ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
                velocity.enabled = true;
                velocity.space = ParticleSystemSimulationSpace.World;
                velocity.x = Between(-0.06f, 0.06f);
                velocity.y = Between(0.06f, 0.28f);
                velocity.z = Between(-0.06f, 0.06f);

                Wander(ps, 0.14f, 0.7f);
                Fade(ps,
                    (0f, 0f), (0.2f, 1f), (0.7f, 0.8f), (1f, 0f));
                Size(ps,
                    (0f, 0.6f), (0.3f, 1f), (1f, 0.3f));

                // Strength 1.5 makes these additive sparks brighter than the soft layers; with
                // look Brightness 1 the material colour multiplier is 1.5.
                Renderer(ps).sharedMaterial = Mat(AuraTextures.Glow, Blend.Add, 1.5f, false);
            }

            private void Rise(float rate)
            {
                ParticleSystem ps = New("rise", new Vector3(0f, 0.15f, 0f), Quaternion.identity, false, true);
                ParticleSystem.MainModule main = ps.main;
                main.startLifetime = new ParticleSystem.MinMaxCurve(2.2f, 3.6f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.065f);
                main.startColor = Random(_def.Dark ? new[] { _def.Glow, _def.Spark } : _def.Palette, 1f);
                main.maxParticles = Mathf.CeilToInt(rate * 3.6f * 1.3f) + 4;
                Rate(ps, rate);
                // Rise spawns in a ground disc of radius 0.6; thickness 0.8 lets the outer 80% of
                // the radius emit, so points start between about 0.12 and 0.6 from the centre.
                FlatCircle(ps, 0.6f, 0.8f);

                ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
                velocity.enabled = true;
                velocity.space = ParticleSystemSimulationSpace.Local;
                velocity.x = Between(-0.03f, 0.03f);
                velocity.y = Between(0.3f, 0.6f);
                velocity.z = Between(-0.03f, 0.03f);

                // Noise weaker than the motes' (0.1 against 0.14) keeps rising particles closer to
                // vertical paths.
                Wander(ps, 0.1f, 0.7f);
                Fade(ps,
                    (0f, 0f), (0.2f, 1f), (0.7f, 0.8f), (1f, 0f));
                Size(ps,
                    (0f, 0.5f), (0.3f, 1f), (1f, 0.4f));

                Renderer(ps).sharedMaterial = Mat(AuraTextures.Glow, Blend.Add, 1.5f, false);
            }

            private void Glints(float rate)
            {
                ParticleSystem ps = New("glints", new Vector3(0f, 1f, 0f), Quaternion.identity, true, true);
                ParticleSystem.MainModule main = ps.main;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.9f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.15f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 0.5f);
                // Glints mix Spark with a half-way blend of Spark and either Glow (dark) or the
                // first palette colour, so they stay close to the spark hue.
                main.startColor = Random(new[] { _def.Spark, Color.Lerp(_def.Spark, _def.Dark ? _def.Glow : _def.Palette[0], 0.5f) }, 1f);
                // Glints use 50% headroom instead of 30%; with the Stars accent at density 1 this
                // is ceil(1.6 × 0.9 × 1.5) + 4 = 3 + 4 = 7.
                main.maxParticles = Mathf.CeilToInt(rate * 0.9f * 1.5f) + 4;
                Rate(ps, rate);
                Shell(ps, new Vector3(0.7f, 1f, 0.7f), 0.5f);
                Fade(ps,
                    (0f, 0f), (0.3f, 1f), (1f, 0f));
                // Size jumps from 10% to full by 30% of life and then shrinks back, giving each
                // glint a brief twinkle.
                Size(ps,
                    (0f, 0.1f), (0.3f, 1f), (1f, 0.1f));

                Renderer(ps).sharedMaterial = Mat(AuraTextures.Star, Blend.Add, 1.5f, false);
            }

            private void Petals(float rate)
            {
                ParticleSystem ps = New("petals", new Vector3(0f, 1.45f, 0f), Quaternion.identity, true, true);
                ParticleSystem.MainModule main = ps.main;
                main.startLifetime = new ParticleSystem.MinMaxCurve(2.8f, 4.2f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.085f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                // flipRotation 0.5 makes about half the petals spin the other way, so the shared
                // rotation range does not turn them all alike.
                main.flipRotation = 0.5f;
                // Only the first and last palette colours are used; a one-colour palette gives
                // both keys the same colour.
                main.startColor = Random(new[] { _def.Palette[0], _def.Palette[_def.Palette.Length - 1] }, 0.95f);
                // Positive gravity makes petals sink slowly, unlike the point layers that rise.
                main.gravityModifier = 0.03f;
                main.maxParticles = Mathf.CeilToInt(rate * 4.2f * 1.3f) + 4;
                Rate(ps, rate);
                Shell(ps, new Vector3(0.75f, 0.5f, 0.75f), 0.6f);

                ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
                velocity.enabled = true;
                velocity.space = ParticleSystemSimulationSpace.World;
                velocity.x = Between(-0.12f, 0.12f);
                velocity.y = Between(-0.06f, 0.04f);
                velocity.z = Between(-0.12f, 0.12f);

                Wander(ps, 0.22f, 0.5f);
                ParticleSystem.RotationOverLifetimeModule rotation = ps.rotationOverLifetime;
                rotation.enabled = true;
                rotation.z = Between(-2.5f, 2.5f);

                Fade(ps,
                    (0f, 0f), (0.12f, 1f), (0.8f, 1f), (1f, 0f));

                // Over blending makes petals cover what lies behind them instead of adding light,
                // and look Brightness has no effect on them because Mat boosts only additive
                // materials.
                Renderer(ps).sharedMaterial = Mat(AuraTextures.Petal, Blend.Over, 1f, false);
            }

            private void Smoke(float rate)
            {
                ParticleSystem ps = New("smoke", new Vector3(0f, 0.25f, 0f), Quaternion.identity, false, false);
                ParticleSystem.MainModule main = ps.main;
                main.startLifetime = new ParticleSystem.MinMaxCurve(2.4f, 3.8f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                // Smoke uses the full palette even for dark definitions, at half alpha.
                main.startColor = Random(_def.Palette, 0.5f);
                main.maxParticles = Mathf.CeilToInt(rate * 3.8f * 1.3f) + 4;
                Rate(ps, rate);
                FlatCircle(ps, 0.5f, 0.6f);

                ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
                velocity.enabled = true;
                velocity.space = ParticleSystemSimulationSpace.Local;
                velocity.x = Between(0f, 0f);
                velocity.y = Between(0.3f, 0.55f);
                velocity.z = Between(0f, 0f);
                velocity.orbitalX = Between(0f, 0f);
                velocity.orbitalY = Between(-0.3f, 0.3f);
                velocity.orbitalZ = Between(0f, 0f);

                ParticleSystem.RotationOverLifetimeModule rotation = ps.rotationOverLifetime;
                rotation.enabled = true;
                rotation.z = Between(-0.4f, 0.4f);

                Fade(ps,
                    (0f, 0f), (0.25f, 1f), (0.6f, 0.8f), (1f, 0f));
                Size(ps,
                    (0f, 0.6f), (1f, 1.3f));

                ParticleSystemRenderer renderer = Renderer(ps);
                // Over-blended smoke covers the scene instead of brightening it; fading near the
                // camera keeps the large puffs from cutting hard into geometry.
                renderer.sharedMaterial = Mat(AuraTextures.Smoke, Blend.Over, 1f, true);
                renderer.sortingFudge = 10f;
            }

            private void Radiance()
            {
                ParticleSystem ps = New("radiance", new Vector3(0f, 1.2f, 0f), Quaternion.identity, false, false);
                ParticleSystem.MainModule main = ps.main;
                main.startLifetime = 3.6f;
                main.startSize = 1f;
                // Radiance takes the last palette colour at alpha 0.32 and has no shape, so every
                // ring grows out from one point.
                main.startColor = Converted(_def.Palette[_def.Palette.Length - 1], 0.32f);
                main.maxParticles = 8;
                // At 0.68 per second with a 3.6-second lifetime about 2 or 3 rings are alive at
                // once; 8 is the cap.
                Rate(ps, 0.68f);
                NoShape(ps);
                Fade(ps,
                    (0f, 0f), (0.2f, 1f), (0.6f, 0.6f), (1f, 0f));
                // Each ring grows from 0.5 to 2.7 times its start size while it fades, which reads
                // as a pulse moving outward.
                Size(ps,
                    (0f, 0.5f), (1f, 2.7f));

                ParticleSystemRenderer renderer = Renderer(ps);
                renderer.sharedMaterial = Mat(AuraTextures.Circle, Blend.Add, 1f, true);
                renderer.maxParticleSize = 5f;
                renderer.sortingFudge = 15f;
            }

            private ParticleSystem New(string name, Vector3 position, Quaternion rotation, bool leftBehind, bool points = false)
            {
                GameObject child = new GameObject(name);
                child.transform.SetParent(_root, false);
                child.transform.localPosition = position;
                child.transform.localRotation = rotation;

                ParticleSystem ps = child.AddComponent<ParticleSystem>();
                // The system is stopped and cleared before it is configured, because Unity does
                // not allow main.duration to be changed on a playing system.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

                // A look Seed of 0 keeps automatic random seeding; any other seed gives each
                // system the fixed seed Seed + _made × 7919, so Seed 5 gives 5, 7924 and 15843 to
                // the first three layers and the same seed rebuilds the same aura. A negative sum
                // wraps when it is cast to uint.
                if (_look.Seed != 0)
                {
                    ps.useAutoRandomSeed = false;
                    ps.randomSeed = (uint)(_look.Seed + _made * 7919);
                }
                _made++;

                ParticleSystem.MainModule main = ps.main;
                main.duration = 5f;
                main.loop = true;
                main.playOnAwake = true;
                // Start speed is zero, so all motion comes from the velocity, noise and gravity
                // settings that each layer adds.
                main.startSpeed = 0f;
                main.startDelay = 0f;
                // Look Speed is clamped to 0.1..3, so Speed 5 on a non-point layer gives 0.75 × 3
                // = 2.25.
                main.simulationSpeed = DesignSpeed * (points ? PointSpeed : 1f) * Mathf.Clamp(_look.Speed, 0.1f, 3f);
                // World space, chosen by leftBehind, leaves emitted particles where they spawned
                // when the root moves; local space carries them along with the root.
                main.simulationSpace = leftBehind ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
                // Local scaling uses only this object's own scale and ignores the parent's, so
                // scaling the root leaves particle sizes unchanged.
                main.scalingMode = ParticleSystemScalingMode.Local;

                ParticleSystemRenderer renderer = child.GetComponent<ParticleSystemRenderer>();
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                // View alignment turns every particle to face the camera plane.
                renderer.alignment = ParticleSystemRenderSpace.View;
                return ps;
            }

            private static ParticleSystemRenderer Renderer(ParticleSystem ps)
            {
                // Adding a ParticleSystem also adds its ParticleSystemRenderer, so this lookup
                // finds the renderer for every system made by New.
                return ps.GetComponent<ParticleSystemRenderer>();
            }

            private static void Rate(ParticleSystem ps, float perSecond)
            {
                ParticleSystem.EmissionModule emission = ps.emission;
                emission.enabled = true;
                // The value is in particles per second at simulation speed 1; the layer's
                // simulationSpeed scales the actual rate.
                emission.rateOverTime = perSecond;
            }

            private static void NoShape(ParticleSystem ps)
            {
                ParticleSystem.ShapeModule shape = ps.shape;
                // With the shape module off, particles spawn at the emitter's own position.
                shape.enabled = false;
            }

            /// <summary>
            /// A flat ring on the ground.
            /// </summary>
            private static void FlatCircle(ParticleSystem ps, float radius, float thickness)
            {
                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = radius;
                shape.radiusThickness = thickness;
                shape.arc = 360f;
                // A circle shape lies in the XY plane by default, and a 90° turn about X lays it
                // flat on the ground. Thickness 1 fills the whole disc and 0 emits only on the
                // rim.
                shape.rotation = new Vector3(90f, 0f, 0f);
            }

            /// <summary>
            /// A shell around the wearer.
            /// </summary>
            private static void Shell(ParticleSystem ps, Vector3 size, float thickness)
            {
                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                // Radius 1 scaled by size gives an ellipsoid with those half-extents; thickness is
                // the fraction of the radius, measured inward from the surface, that can emit.
                shape.radius = 1f;
                shape.radiusThickness = thickness;
                shape.scale = size;
            }

            private static void Wander(ParticleSystem ps, float strength, float frequency)
            {
                ParticleSystem.NoiseModule noise = ps.noise;
                noise.enabled = true;
                noise.strength = strength;
                noise.frequency = frequency;
                // Scrolling changes the noise field over time, so particle paths keep varying.
                // With damping on, strength is proportional to frequency.
                noise.scrollSpeed = 0.25f;
                noise.damping = true;
                noise.octaveCount = 1;
                noise.quality = ParticleSystemNoiseQuality.Medium;
            }

            private static void Fade(ParticleSystem ps, params (float time, float alpha)[] keys)
            {
                ParticleSystem.ColorOverLifetimeModule color = ps.colorOverLifetime;
                color.enabled = true;
                // Only alpha varies. The colour keys are white, so the start colour set in the
                // main module is kept and only its fade is applied.
                color.color = new ParticleSystem.MinMaxGradient(Alpha(keys));
            }

            private static void Size(ParticleSystem ps, params (float time, float scale)[] keys)
            {
                ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
                size.enabled = true;
                // With a multiplier of 1 the curve values are used directly as fractions of the
                // start size.
                size.size = new ParticleSystem.MinMaxCurve(1f, Curve(keys));
            }

            private static ParticleSystem.MinMaxCurve Between(float min, float max)
            {
                return new ParticleSystem.MinMaxCurve(min, max);
            }

            /// <summary>
            /// Unity gradients hold at most 8 alpha keys; every caller here passes 3 or 4.
            /// </summary>
            private static Gradient Alpha(params (float time, float alpha)[] keys)
            {
                GradientAlphaKey[] alpha = new GradientAlphaKey[keys.Length];
                for (int i = 0; i < keys.Length; i++)
                {
                    alpha[i] = new GradientAlphaKey(keys[i].alpha, keys[i].time);
                }
                Gradient gradient = new Gradient();
                // Two white colour keys leave the particle colour unchanged when it is multiplied.
                gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, alpha);
                return gradient;
            }

            private static AnimationCurve Curve(params (float time, float value)[] keys)
            {
                AnimationCurve curve = new AnimationCurve();
                foreach ((float time, float value) in keys)
                {
                    curve.AddKey(time, value);
                }
                // All keys are added first, and then every key's tangents are smoothed with weight
                // 0, so the size changes smoothly through each key.
                for (int i = 0; i < curve.length; i++)
                {
                    curve.SmoothTangents(i, 0f);
                }
                return curve;
            }

            private Color Converted(Color colour, float alpha)
            {
                // Convert is applied first when it is set, and then alpha is overwritten, so any
                // alpha that Convert returns is discarded.
                Color c = _look.Convert != null ? _look.Convert(colour) : colour;
                c.a = alpha;
                return c;
            }

            private ParticleSystem.MinMaxGradient Random(Color[] colours, float alpha)
            {
                // A gradient takes at most 8 colour keys, so colours beyond the eighth are
                // dropped, and at least 2 keys are made: one colour gives two identical keys at 0
                // and 1, three colours give keys at 0, 0.5 and 1. An empty array still reads
                // colours[0] and throws.
                int n = Mathf.Clamp(colours.Length, 1, 8);
                GradientColorKey[] keys = new GradientColorKey[Mathf.Max(n, 2)];
                for (int i = 0; i < keys.Length; i++)
                {
                    Color c = Converted(colours[Mathf.Min(i, n - 1)], 1f);
                    keys[i] = new GradientColorKey(c, keys.Length == 1 ? 0f : (float)i / (keys.Length - 1));
                }
                Gradient gradient = new Gradient();
                gradient.SetKeys(keys, new[] { new GradientAlphaKey(alpha, 0f), new GradientAlphaKey(alpha, 1f) });
                // RandomColor mode samples the gradient at a random point for each particle, so
                // blends between neighbouring keys appear as well as the key colours themselves.
                return new ParticleSystem.MinMaxGradient(gradient) { mode = ParticleSystemGradientMode.RandomColor };
            }

            private Material Mat(Texture2D texture, Blend blend, float strength, bool fadeNearCamera)
            {
                // Only additive materials take the strength and the Brightness, which is clamped
                // to 0.05..4; Over materials always use boost 1, so their key does not vary with
                // strength or brightness.
                float boost = blend == Blend.Add ? strength * Mathf.Clamp(_look.Brightness, 0.05f, 4f) : 1f;
                // Every input that changes the material is in the key. Boost is rounded to three
                // decimals, so 1.5 × 1.1 is stored as "1.65". The multiplier is recorded after its
                // conversion, so two conversions that tint it differently do not share.
                Color multiplier = new Color(boost, boost, boost, 1f);
                Color tint = _look.Convert != null ? _look.Convert(multiplier) : multiplier;
                string key = _shader.GetInstanceID() + "|" + texture.name + "|" + blend + "|" + boost.ToString("0.###") + "|" + fadeNearCamera + "|" + tint;
                // A destroyed Material converts to false in Unity, so a cached entry whose
                // material was destroyed is built again and replaced.
                if (Materials.TryGetValue(key, out Material existing) && existing)
                {
                    return existing;
                }

                // The name leaves out boost and tint, so several cached materials can share the
                // same name.
                Material m = new Material(_shader);
                m.name = "aura_" + texture.name + "_" + blend;
                m.SetTexture("_MainTex", texture);
                m.SetColor("_Color", tint);
                m.SetFloat("_Mode", blend == Blend.Add ? 4f : 2f);
                m.SetFloat("_ColorMode", 0f);
                m.SetFloat("_BlendOp", 0f);
                m.SetFloat("_SrcBlend", 5f);
                m.SetFloat("_DstBlend", blend == Blend.Add ? 1f : 10f);
                m.SetFloat("_ZWrite", 0f);
                m.SetFloat("_Cull", 0f);
                m.SetFloat("_LightingEnabled", 0f);
                m.SetFloat("_EmissionEnabled", 0f);
                m.SetFloat("_DistortionEnabled", 0f);
                m.SetFloat("_FlipbookMode", 0f);
                m.SetVector("_ColorAddSubDiff", Vector4.zero);
                // Every keyword from the shader's defaults is cleared before _ALPHABLEND_ON is
                // set, so only the keywords chosen here stay on. Both blend kinds enable the same
                // keyword and differ only through _Mode and _DstBlend.
                foreach (string keyword in m.shaderKeywords)
                {
                    m.DisableKeyword(keyword);
                }
                m.EnableKeyword("_ALPHABLEND_ON");
                if (fadeNearCamera)
                {
                    m.SetFloat("_SoftParticlesEnabled", 1f);
                    m.SetFloat("_SoftParticlesNearFadeDistance", 0f);
                    m.SetFloat("_SoftParticlesFarFadeDistance", 0.2f);
                    m.SetVector("_SoftParticleFadeParams", new Vector4(0f, 5f, 0f, 0f));
                    m.SetFloat("_CameraFadingEnabled", 1f);
                    m.SetFloat("_CameraNearFadeDistance", 0.5f);
                    m.SetFloat("_CameraFarFadeDistance", 1.8f);
                    // The second component is the reciprocal of the fade range, 1 / (1.8 − 0.5) ≈
                    // 0.769, so fading runs from 0.5 to 1.8 units from the camera.
                    m.SetVector("_CameraFadeParams", new Vector4(0.5f, 1f / (1.8f - 0.5f), 0f, 0f));
                    m.EnableKeyword("_FADING_ON");
                }
                else
                {
                    m.SetFloat("_SoftParticlesEnabled", 0f);
                    m.SetVector("_SoftParticleFadeParams", Vector4.zero);
                    m.SetFloat("_CameraFadingEnabled", 0f);
                    // With fading off, the soft-particle parameters are zeroed and the camera fade
                    // range is set to infinity.
                    m.SetVector("_CameraFadeParams", new Vector4(0f, float.PositiveInfinity, 0f, 0f));
                }
                // Queue 3000 puts the material in Unity's transparent queue, which draws after
                // opaque geometry.
                m.renderQueue = 3000;

                // The material is stored only after it is fully set up, and a later build with the
                // same key reuses it.
                Materials[key] = m;
                return m;
            }
        }
    }
}
