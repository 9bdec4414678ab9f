// Stand-in for the engine's particle system (UnityEngine): its modules are plain settings; no
// particle is simulated or drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) : this() { this.color = color; mode = ParticleSystemGradientMode.Color; }
            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; mode = ParticleSystemGradientMode.TwoColors; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; mode = ParticleSystemGradientMode.Gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public class MainModule
        {
            public float duration = 5f, simulationSpeed = 1f, flipRotation;
            public bool loop = true, playOnAwake = true, startSize3D;
            public int maxParticles = 1000;
            public MinMaxCurve startLifetime = 5f, startSize = 1f, startSizeX = 1f, startSizeY = 1f, startSizeZ = 1f,
                startSpeed = 5f, startDelay = 0f, startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        }

        public class EmissionModule
        {
            public bool enabled = true;
            /// <summary>
            /// The emission rate is only stored: a playing system gains one particle per Step
            /// whatever the rate. Particles never expire by startLifetime either; only Stop with
            /// StopEmittingAndClear or Clear resets the count. Unity emits by rate and removes
            /// particles as their lifetimes end.
            /// </summary>
            public MinMaxCurve rateOverTime = 10f;
        }

        public class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, radiusThickness = 1f, arc = 360f;
            public Vector3 rotation, scale = Vector3.one;
        }

        public class VelocityOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve x, y, z, orbitalX, orbitalY, orbitalZ;
            public ParticleSystemSimulationSpace space;
        }

        public class RotationOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve z;
        }

        public class SizeOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve size = 1f;
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled;
            public MinMaxGradient color;
        }

        public class NoiseModule
        {
            public bool enabled;
            public MinMaxCurve strength = 1f;
            public float frequency = 0.5f;
            public bool damping;
            public MinMaxCurve scrollSpeed;
            public int octaveCount = 1;
            public ParticleSystemNoiseQuality quality;
        }

        public readonly MainModule main = new MainModule();
        public readonly EmissionModule emission = new EmissionModule();
        public readonly ShapeModule shape = new ShapeModule();
        public readonly VelocityOverLifetimeModule velocityOverLifetime = new VelocityOverLifetimeModule();
        public readonly RotationOverLifetimeModule rotationOverLifetime = new RotationOverLifetimeModule();
        public readonly SizeOverLifetimeModule sizeOverLifetime = new SizeOverLifetimeModule();
        public readonly ColorOverLifetimeModule colorOverLifetime = new ColorOverLifetimeModule();
        public readonly NoiseModule noise = new NoiseModule();
        public bool useAutoRandomSeed = true;
        public uint randomSeed;
        public bool isPlaying { get; private set; }
        public int particleCount { get; private set; }

        void Awake() { if (main.playOnAwake) Play(); }
        /// <summary>One frame of the engine's own particle step: a playing system emits one more.</summary>
        internal void Step() { if (isPlaying && emission.enabled) particleCount = Mathf.Min(main.maxParticles, particleCount + 1); }
        public void Play() => isPlaying = true;
        /// <summary>
        /// withChildren is ignored and only this system starts. Unity also plays child particle
        /// systems when it is true.
        /// </summary>
        public void Play(bool withChildren) => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior)
        {
            isPlaying = false;
            if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }
        public void Clear() => particleCount = 0;
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public ParticleSystemRenderSpace alignment;
        public float lengthScale = 2f, velocityScale, maxParticleSize = 0.5f, sortingFudge;
    }
}
