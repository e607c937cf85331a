// Stand-in for the Unity engine's particle systems (UnityEngine, UnityEngine.ParticleSystemJobs): ParticleSystem
// with its modules, ParticleSystemRenderer, MinMaxCurve/MinMaxGradient and the particle job, for building and
// running WeatherOverhaul off the engine. A system keeps its module settings and its particles. The host's frame
// loop calls ParticleSystem.StepAll(dt) once a frame: each playing system of an active object ages and moves its
// particles, drops the expired, emits at its rate, then asks the behaviours on its object to schedule their particle
// jobs (OnParticleUpdateJobScheduled), which run at once over its particles. Nothing is drawn.
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine.ParticleSystemJobs;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2,
    }

    public enum ParticleSystemCullingMode
    {
        Automatic = 0,
        AlwaysSimulate = 3,
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1,
    }

    public enum ParticleSystemShapeType
    {
        Cone = 4,
        Box = 5,
    }

    public enum ParticleSystemNoiseQuality
    {
        Low = 0,
        Medium = 1,
        High = 2,
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Mesh = 4,
    }

    public enum ParticleSystemRenderSpace
    {
        View = 0,
        World = 1,
    }

    public enum ParticleSystemVertexStream
    {
        Position = 0,
        Normal = 1,
        Color = 3,
        UV = 4,
        Center = 12,
        Rotation = 17,
        Velocity = 22,
    }

    [RequireComponent(typeof(Transform))]
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // The module settings; the module structs read and write these.
        internal sealed class Settings
        {
            public bool Loop = true;
            public bool PlayOnAwake = true;
            public float Duration = 5f;
            /// <summary>
            /// Only World is acted on when emitting; Custom is handled like Local here, while Unity
            /// places particles relative to the transform set as the custom simulation space.
            /// </summary>
            public ParticleSystemSimulationSpace SimulationSpace;
            /// <summary>
            /// Stored but never read: every playing system on an active object steps each frame
            /// whatever this holds, whereas Unity's Automatic mode can pause a system that is out
            /// of view.
            /// </summary>
            public ParticleSystemCullingMode CullingMode;
            public int MaxParticles = 1000;
            public MinMaxCurve StartLifetime = 5f;
            public MinMaxCurve StartSpeed = 5f;
            public MinMaxCurve StartSize = 1f;
            /// <summary>
            /// Stored but ignored by AddParticle, which always gives startSize3D three equal sizes,
            /// unlike Unity, which then takes separate sizes per axis.
            /// </summary>
            public bool StartSize3D;
            public MinMaxCurve StartRotation = 0f;
            public MinMaxGradient StartColor = new Color(1f, 1f, 1f, 1f);
            public MinMaxCurve GravityModifier = 0f;

            public bool EmissionEnabled = true;
            public MinMaxCurve RateOverTime = 10f;
            /// <summary>
            /// Never read in Step, so a moving emitter emits no extra particles, unlike Unity,
            /// which emits by the distance travelled.
            /// </summary>
            public MinMaxCurve RateOverDistance = 0f;

            public bool ShapeEnabled = true;
            public ParticleSystemShapeType ShapeType = ParticleSystemShapeType.Cone;
            public Vector3 ShapeScale = new Vector3(1f, 1f, 1f);

            public bool VelocityEnabled;
            /// <summary>
            /// Never read: the velocity-over-lifetime values are added as they are whatever this
            /// holds, whereas Unity applies them in local or world space by this setting.
            /// </summary>
            public ParticleSystemSimulationSpace VelocitySpace;
            public MinMaxCurve VelocityX = 0f, VelocityY = 0f, VelocityZ = 0f;

            /// <summary>
            /// The noise, collision, colour, size and rotation over lifetime settings from here on
            /// are only stored; Step never applies them, while Unity changes particles by each
            /// enabled module.
            /// </summary>
            public bool NoiseEnabled;
            public bool NoiseSeparateAxes;
            public MinMaxCurve NoiseStrength = 1f, NoiseStrengthX = 1f, NoiseStrengthY = 1f, NoiseStrengthZ = 1f;
            public MinMaxCurve NoiseFrequency = 0.5f;
            public MinMaxCurve NoiseScrollSpeed = 0f;
            public ParticleSystemNoiseQuality NoiseQuality = ParticleSystemNoiseQuality.High;
            public int NoiseOctaveCount = 1;

            public bool CollisionEnabled;

            public bool ColorEnabled;
            public MinMaxGradient ColorOverLifetime = new Color(1f, 1f, 1f, 1f);

            public bool SizeEnabled;
            public MinMaxCurve SizeOverLifetime = 1f;

            public bool RotationEnabled;
            public MinMaxCurve RotationZ = 0f;

            public Settings Copy() => (Settings)MemberwiseClone();
        }

        internal Settings settings = new();
        private List<Particle> particles = new();
        private bool playing;
        private bool emitting;
        private float emitOwed;
        private float clock;
        private System.Random random;
        private uint seed;

        public bool useAutoRandomSeed { get; set; } = true;

        public uint randomSeed
        {
            get => seed;
            set
            {
                seed = value;
                random = null;
            }
        }

        public int particleCount => particles.Count;
        public bool isPlaying => playing;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);

        private void Awake()
        {
            if (settings.PlayOnAwake)
                Play(false);
        }

        internal override void OnCloned(Object original)
        {
            settings = settings.Copy();
            particles = new List<Particle>(particles);
            random = null;
        }

        private System.Random Random
        {
            get
            {
                if (random == null)
                    random = new System.Random(useAutoRandomSeed ? Environment.TickCount ^ GetInstanceID() : unchecked((int)seed));
                return random;
            }
        }

        private float Next() => (float)Random.NextDouble();

        private IEnumerable<ParticleSystem> Family(bool withChildren)
        {
            if (!withChildren || gameObject == null)
                return new[] { this };
            return GetComponentsInChildren<ParticleSystem>(true);
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (var ps in Family(withChildren))
            {
                if (!ps.playing)
                    ps.clock = 0f;
                ps.playing = true;
                ps.emitting = true;
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Family(withChildren))
            {
                ps.emitting = false;
                ps.emitOwed = 0f;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    ps.particles.Clear();
                    ps.playing = false;
                }
                else if (ps.particles.Count == 0)
                    ps.playing = false;
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            foreach (var ps in Family(withChildren))
                ps.particles.Clear();
        }

        public void Emit(int count)
        {
            for (var i = 0; i < count; i++)
                AddParticle(new EmitParams(), true);
        }

        public void Emit(EmitParams emitParams, int count)
        {
            for (var i = 0; i < count; i++)
                AddParticle(emitParams, !emitParams.HasPosition);
        }

        private void AddParticle(EmitParams e, bool shaped)
        {
            if (particles.Count >= settings.MaxParticles)
                return;
            var p = new Particle();
            var lifetime = e.HasStartLifetime ? e.startLifetime : settings.StartLifetime.Evaluate(0f, Next());
            p.startLifetime = lifetime;
            p.remainingLifetime = lifetime;
            p.startSize = e.HasStartSize ? e.startSize : settings.StartSize.Evaluate(0f, Next());
            p.startSize3D = e.HasStartSize3D ? e.startSize3D : new Vector3(p.startSize, p.startSize, p.startSize);
            p.startColor = e.HasStartColor ? e.startColor : (Color32)settings.StartColor.Evaluate(0f, Next());
            p.rotation = e.HasRotation ? e.rotation : settings.StartRotation.Evaluate(0f, Next()) * Mathf.Rad2Deg;
            p.randomSeed = (uint)Random.Next();
            var origin = e.HasPosition ? e.position : Vector3.zero;
            var s = settings;
            // Only Box scatters start positions here; with Cone every particle starts at the
            // emitter's origin and, at the velocity line below, flies straight along
            // transform.forward, whereas Unity spreads a cone's particles over its base and angle.
            if (shaped && s.ShapeEnabled && s.ShapeType == ParticleSystemShapeType.Box)
                origin += new Vector3((Next() - 0.5f) * s.ShapeScale.x, (Next() - 0.5f) * s.ShapeScale.y, (Next() - 0.5f) * s.ShapeScale.z);
            // A shaped or default position is in the emitter's space; a world system places it in the world.
            if (s.SimulationSpace == ParticleSystemSimulationSpace.World && !e.HasPosition)
                origin = transform.TransformPoint(origin);
            p.position = origin;
            p.velocity = e.HasVelocity ? e.velocity : transform.forward * s.StartSpeed.Evaluate(0f, Next());
            particles.Add(p);
        }

        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length, 0);

        public int GetParticles(Particle[] particles, int size, int offset = 0)
        {
            var n = Math.Max(0, Math.Min(Math.Min(size, particles.Length), this.particles.Count - offset));
            this.particles.CopyTo(offset, particles, 0, n);
            return n;
        }

        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);

        public void SetParticles(Particle[] particles, int size, int offset = 0)
        {
            size = Math.Min(size, particles.Length);
            if (offset == 0)
                this.particles.Clear();
            for (var i = 0; i < size; i++)
            {
                if (offset + i < this.particles.Count)
                    this.particles[offset + i] = particles[i];
                else
                    this.particles.Add(particles[i]);
            }
            this.particles.RemoveAll(p => p.remainingLifetime <= 0f);
        }

        // One frame of every playing system on an active object: see the file's head.
        public static void StepAll(float dt)
        {
            foreach (var ps in FindAll<ParticleSystem>(typeof(ParticleSystem), FindObjectsInactive.Exclude))
                if (IsAlive(ps) && ps.playing)
                    ps.Step(dt);
        }

        // Ages and moves the particles, drops the dead, emits, then runs the scheduled particle jobs.
        public void Step(float dt)
        {
            if (dt > 0f)
            {
                clock += dt;
                var s = settings;
                // A fixed vector here; Unity scales Physics.gravity by the gravity modifier, so
                // changing Physics.gravity has no effect on these particles.
                var gravity = new Vector3(0f, -9.81f, 0f);
                for (var i = particles.Count - 1; i >= 0; i--)
                {
                    var p = particles[i];
                    p.remainingLifetime -= dt;
                    if (p.remainingLifetime <= 0f)
                    {
                        particles.RemoveAt(i);
                        continue;
                    }
                    var age = p.startLifetime > 0f ? 1f - p.remainingLifetime / p.startLifetime : 1f;
                    p.velocity += gravity * (s.GravityModifier.Evaluate(age, 0.5f) * dt);
                    var move = p.velocity;
                    if (s.VelocityEnabled)
                    {
                        var lerp = (p.randomSeed % 1000u) / 999f;
                        move += new Vector3(s.VelocityX.Evaluate(age, lerp), s.VelocityY.Evaluate(age, lerp), s.VelocityZ.Evaluate(age, lerp));
                    }
                    p.position += move * dt;
                    particles[i] = p;
                }
                if (emitting && s.EmissionEnabled)
                {
                    emitOwed += s.RateOverTime.Evaluate(s.Duration > 0f ? clock % s.Duration / s.Duration : 0f, Next()) * dt;
                    while (emitOwed >= 1f)
                    {
                        emitOwed -= 1f;
                        AddParticle(new EmitParams(), true);
                    }
                }
                if (!s.Loop && clock >= s.Duration)
                    emitting = false;
                if (!emitting && particles.Count == 0)
                    playing = false;
            }
            if (gameObject == null)
                return;
            foreach (var mb in gameObject.GetComponents<MonoBehaviour>())
            {
                if (!mb.isActiveAndEnabled || !Messages.Has(mb, "OnParticleUpdateJobScheduled"))
                    continue;
                Messages.Send(mb, "OnParticleUpdateJobScheduled");
            }
        }

        // Runs a particle job over this system's particles now and writes back what it changed.
        internal void RunJob<T>(ref T job) where T : struct, IJobParticleSystem
        {
            var n = particles.Count;
            var x = new float[n];
            var y = new float[n];
            var z = new float[n];
            var alive = new float[n];
            var colors = new Color32[n];
            for (var i = 0; i < n; i++)
            {
                var p = particles[i];
                x[i] = p.position.x;
                y[i] = p.position.y;
                z[i] = p.position.z;
                alive[i] = p.startLifetime > 0f ? 100f * (1f - p.remainingLifetime / p.startLifetime) : 100f;
                colors[i] = p.startColor;
            }
            var data = new ParticleSystemJobData(n, new ParticleSystemNativeArray3(x, y, z),
                new NativeArray<float>(alive, Allocator.TempJob), new NativeArray<Color32>(colors, Allocator.TempJob));
            try
            {
                job.Execute(data);
                for (var i = 0; i < n; i++)
                {
                    var p = particles[i];
                    p.position = new Vector3(data.positions.x[i], data.positions.y[i], data.positions.z[i]);
                    p.remainingLifetime = p.startLifetime * (1f - data.aliveTimePercent[i] / 100f);
                    p.startColor = data.startColors[i];
                    particles[i] = p;
                }
            }
            finally
            {
                data.Dispose();
            }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public uint randomSeed { get; set; }
        }

        // Only the fields set here override the system's own start values.
        public struct EmitParams
        {
            private Vector3 emitPosition, emitVelocity, emitSize3D;
            private float emitLifetime, emitSize, emitRotation;
            private Color32 emitColor;
            internal bool HasPosition, HasVelocity, HasStartLifetime, HasStartSize, HasStartSize3D, HasRotation, HasStartColor;

            public Vector3 position { get => emitPosition; set { emitPosition = value; HasPosition = true; } }
            public Vector3 velocity { get => emitVelocity; set { emitVelocity = value; HasVelocity = true; } }
            public float startLifetime { get => emitLifetime; set { emitLifetime = value; HasStartLifetime = true; } }
            public float startSize { get => emitSize; set { emitSize = value; HasStartSize = true; } }
            public Vector3 startSize3D { get => emitSize3D; set { emitSize3D = value; HasStartSize3D = true; } }
            public float rotation { get => emitRotation; set { emitRotation = value; HasRotation = true; } }
            public Color32 startColor { get => emitColor; set { emitColor = value; HasStartColor = true; } }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                twoConstants = false;
                constantMin = constantMax = constant;
                curveMultiplier = 1f;
                curve = null;
            }

            public MinMaxCurve(float min, float max)
            {
                twoConstants = true;
                constantMin = min;
                constantMax = max;
                curveMultiplier = 1f;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                twoConstants = false;
                constantMin = constantMax = 0f;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            private readonly bool twoConstants;
            private readonly float constantMin, constantMax, curveMultiplier;
            private readonly AnimationCurve curve;

            public float constant => constantMax;

            // Between the two constants by lerpFactor, or the curve at time times its multiplier.
            public float Evaluate(float time, float lerpFactor) =>
                curve != null ? curve.Evaluate(time) * curveMultiplier
                : twoConstants ? Mathf.Lerp(constantMin, constantMax, lerpFactor)
                : constantMax;

            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }

        public struct MinMaxGradient
        {
            private readonly bool twoColors;
            private readonly Color colorMin, colorMax;
            private readonly Gradient gradient;

            public MinMaxGradient(Color color)
            {
                twoColors = false;
                colorMin = colorMax = color;
                gradient = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                twoColors = true;
                colorMin = min;
                colorMax = max;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                twoColors = false;
                colorMin = colorMax = new Color(1f, 1f, 1f, 1f);
                this.gradient = gradient;
            }

            public Color color => colorMax;

            // The gradient at time, or between the two colours by lerpFactor.
            public Color Evaluate(float time, float lerpFactor) =>
                gradient != null ? gradient.Evaluate(time)
                : twoColors ? Color.Lerp(colorMin, colorMax, lerpFactor)
                : colorMax;

            public static implicit operator MinMaxGradient(Color color) => new(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new(gradient);
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system) => this.system = system;

            private Settings S => system.settings;

            public bool loop { get => S.Loop; set => S.Loop = value; }
            public bool playOnAwake { get => S.PlayOnAwake; set => S.PlayOnAwake = value; }
            public float duration { get => S.Duration; set => S.Duration = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => S.SimulationSpace; set => S.SimulationSpace = value; }
            public ParticleSystemCullingMode cullingMode { get => S.CullingMode; set => S.CullingMode = value; }
            public int maxParticles { get => S.MaxParticles; set => S.MaxParticles = value; }
            public MinMaxCurve startLifetime { get => S.StartLifetime; set => S.StartLifetime = value; }
            public MinMaxCurve startSpeed { get => S.StartSpeed; set => S.StartSpeed = value; }
            public MinMaxCurve startSize { get => S.StartSize; set => S.StartSize = value; }
            public bool startSize3D { get => S.StartSize3D; set => S.StartSize3D = value; }
            public MinMaxCurve startRotation { get => S.StartRotation; set => S.StartRotation = value; }
            public MinMaxGradient startColor { get => S.StartColor; set => S.StartColor = value; }
            public MinMaxCurve gravityModifier { get => S.GravityModifier; set => S.GravityModifier = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system) => this.system = system;

            private Settings S => system.settings;

            public bool enabled { get => S.EmissionEnabled; set => S.EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => S.RateOverTime; set => S.RateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => S.RateOverDistance; set => S.RateOverDistance = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem system;

            internal ShapeModule(ParticleSystem system) => this.system = system;

            private Settings S => system.settings;

            public bool enabled { get => S.ShapeEnabled; set => S.ShapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => S.ShapeType; set => S.ShapeType = value; }
            public Vector3 scale { get => S.ShapeScale; set => S.ShapeScale = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem system;

            internal VelocityOverLifetimeModule(ParticleSystem system) => this.system = system;

            private Settings S => system.settings;

            public bool enabled { get => S.VelocityEnabled; set => S.VelocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => S.VelocitySpace; set => S.VelocitySpace = value; }
            public MinMaxCurve x { get => S.VelocityX; set => S.VelocityX = value; }
            public MinMaxCurve y { get => S.VelocityY; set => S.VelocityY = value; }
            public MinMaxCurve z { get => S.VelocityZ; set => S.VelocityZ = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem system;

            internal NoiseModule(ParticleSystem system) => this.system = system;

            private Settings S => system.settings;

            public bool enabled { get => S.NoiseEnabled; set => S.NoiseEnabled = value; }
            public bool separateAxes { get => S.NoiseSeparateAxes; set => S.NoiseSeparateAxes = value; }
            public MinMaxCurve strength { get => S.NoiseStrength; set => S.NoiseStrength = value; }
            public MinMaxCurve strengthX { get => S.NoiseStrengthX; set => S.NoiseStrengthX = value; }
            public MinMaxCurve strengthY { get => S.NoiseStrengthY; set => S.NoiseStrengthY = value; }
            public MinMaxCurve strengthZ { get => S.NoiseStrengthZ; set => S.NoiseStrengthZ = value; }
            public float frequency { get => S.NoiseFrequency.constant; set => S.NoiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => S.NoiseScrollSpeed; set => S.NoiseScrollSpeed = value; }
            public ParticleSystemNoiseQuality quality { get => S.NoiseQuality; set => S.NoiseQuality = value; }
            public int octaveCount { get => S.NoiseOctaveCount; set => S.NoiseOctaveCount = value; }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem system;

            internal CollisionModule(ParticleSystem system) => this.system = system;

            private Settings S => system.settings;

            public bool enabled { get => S.CollisionEnabled; set => S.CollisionEnabled = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem system;

            internal ColorOverLifetimeModule(ParticleSystem system) => this.system = system;

            private Settings S => system.settings;

            public bool enabled { get => S.ColorEnabled; set => S.ColorEnabled = value; }
            public MinMaxGradient color { get => S.ColorOverLifetime; set => S.ColorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem system;

            internal SizeOverLifetimeModule(ParticleSystem system) => this.system = system;

            private Settings S => system.settings;

            public bool enabled { get => S.SizeEnabled; set => S.SizeEnabled = value; }
            public MinMaxCurve size { get => S.SizeOverLifetime; set => S.SizeOverLifetime = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem system;

            internal RotationOverLifetimeModule(ParticleSystem system) => this.system = system;

            private Settings S => system.settings;

            public bool enabled { get => S.RotationEnabled; set => S.RotationEnabled = value; }
            public MinMaxCurve z { get => S.RotationZ; set => S.RotationZ = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        private List<ParticleSystemVertexStream> streams = new() { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };

        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public Mesh mesh { get; set; }
        public bool enableGPUInstancing { get; set; } = true;
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;

        internal override Mesh BoundsMesh => mesh;

        internal override void OnCloned(Object original)
        {
            base.OnCloned(original);
            streams = new List<ParticleSystemVertexStream>(streams);
        }

        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams) =>
            this.streams = new List<ParticleSystemVertexStream>(streams);
    }
}

namespace UnityEngine.ParticleSystemJobs
{
    public interface IJobParticleSystem
    {
        void Execute(ParticleSystemJobData jobData);
    }

    public struct ParticleSystemNativeArray3
    {
        internal ParticleSystemNativeArray3(float[] x, float[] y, float[] z)
        {
            this.x = new NativeArray<float>(x, Allocator.TempJob);
            this.y = new NativeArray<float>(y, Allocator.TempJob);
            this.z = new NativeArray<float>(z, Allocator.TempJob);
        }

        public NativeArray<float> x;
        public NativeArray<float> y;
        public NativeArray<float> z;

        internal void Dispose()
        {
            x.Dispose();
            y.Dispose();
            z.Dispose();
        }
    }

    // The particles of one system as separate arrays; aliveTimePercent runs from 0 (born) to 100 (dead).
    public struct ParticleSystemJobData
    {
        internal ParticleSystemJobData(int count, ParticleSystemNativeArray3 positions, NativeArray<float> aliveTimePercent,
            NativeArray<Color32> startColors)
        {
            this.count = count;
            this.positions = positions;
            this.aliveTimePercent = aliveTimePercent;
            this.startColors = startColors;
        }

        /// <summary>
        /// Only count, positions, aliveTimePercent and startColors are offered; Unity's job data
        /// also carries velocities, sizes, rotations and random seeds, which a job here can neither
        /// read nor change.
        /// </summary>
        public int count { get; }
        public ParticleSystemNativeArray3 positions { get; }
        public NativeArray<float> aliveTimePercent { get; }
        public NativeArray<Color32> startColors { get; }

        internal void Dispose()
        {
            positions.Dispose();
            aliveTimePercent.Dispose();
            startColors.Dispose();
        }
    }

    public static class IParticleSystemJobExtensions
    {
        // The job runs at once over the system's particles; the handle it returns is already complete.
        public static JobHandle Schedule<T>(this T jobData, ParticleSystem ps, JobHandle dependsOn = default) where T : struct, IJobParticleSystem
        {
            dependsOn.Complete();
            ps.RunJob(ref jobData);
            return default;
        }
    }
}
