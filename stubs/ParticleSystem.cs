// A plain stand-in of Unity's particle system (UnityEngine). Particles are not simulated or drawn: each
// only lives for its lifetime, which Engine.Frame counts down. The modules keep what is set.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }
    public enum ParticleSystemSimulationSpace { World = 1 }
    public enum ParticleSystemCollisionType { World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D }
    public enum ParticleSystemCollisionQuality { Low = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemRenderMode { Mesh = 4 }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public sealed class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public bool enableGPUInstancing { get; set; } = true;
    }

    public sealed class ParticleSystem : Component
    {
        /// <summary>Each live particle's moment of death, in Time.time.</summary>
        private readonly List<float> deaths = new List<float>();

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public CollisionModule collision { get; } = new CollisionModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new RotationOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public int particleCount => deaths.Count;

        /// <summary>
        /// True only while particles are left, whereas Unity also counts a system that is still
        /// playing as alive.
        /// </summary>
        public bool IsAlive(bool withChildren) => deaths.Count > 0;
        /// <summary>Emission is off, so Emit is the only source of particles and Play has nothing to start.</summary>
        public void Play(bool withChildren) { }
        public void Clear(bool withChildren) => deaths.Clear();

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) deaths.Clear();
        }

        /// <summary>Adds count particles, no more than main.maxParticles alive in all.</summary>
        public void Emit(int count)
        {
            for (int i = 0; i < count && deaths.Count < main.maxParticles; i++)
                deaths.Add(Time.time + Random.Range(main.startLifetime.constantMin, main.startLifetime.constantMax));
        }

        /// <summary>
        /// Particles die only when their lifetime runs out, so collision settings such as
        /// lifetimeLoss, which shorten a particle's life in Unity, have no effect here.
        /// </summary>
        internal void Age() => deaths.RemoveAll(death => death <= Time.time);

        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = curveMultiplier = multiplier; this.curve = curve; }
        }

        // Unity's modules are structs that write through to their system; classes held by the
        // system do the same here.
        public sealed class MainModule
        {
            public bool playOnAwake = true, loop = true, startRotation3D;
            public float duration = 5f, gravityModifier;
            public int maxParticles = 1000;
            public MinMaxCurve startLifetime = new MinMaxCurve(5f, 5f), startSpeed, startSize, startRotationX, startRotationY, startRotationZ;
            public Color startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
        }

        public sealed class EmissionModule { public float rateOverTime = 10f; }

        public sealed class ShapeModule
        {
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f, randomDirectionAmount;
        }

        public sealed class CollisionModule
        {
            public bool enabled, enableDynamicColliders = true;
            public int collidesWith = ~0;
            public ParticleSystemCollisionType type;
            public ParticleSystemCollisionMode mode;
            public ParticleSystemCollisionQuality quality;
            public float dampen, lifetimeLoss;
        }

        public sealed class RotationOverLifetimeModule { public bool enabled, separateAxes; public MinMaxCurve x, y, z; }
        public sealed class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size; }
    }
}
