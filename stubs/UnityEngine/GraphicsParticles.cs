// Stand-in for UnityEngine's ParticleSystem (modules keep their settings; particles are emitted, moved and aged by game time) and ParticleSystemRenderer.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float maxParticleSize { get; set; } = 0.5f;
    }

    /// <summary>
    /// Nothing runs per frame and nothing is drawn here: the state catches up to Time.time only
    /// when particleCount, Play, Stop, Emit or emission.rateOverTime is used, unlike Unity, which
    /// simulates and renders every frame.
    /// </summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            /// <summary>
            /// One curve serves both Curve and TwoCurves, so TwoCurves evaluates it and ignores
            /// lerp, unlike Unity, which blends between a minimum and a maximum curve.
            /// </summary>
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }

            public float constant { get => constantMax; set => constantMin = constantMax = value; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            // time runs 0..1 over the duration or lifetime; lerp picks between the two constants.
            public float Evaluate(float time, float lerp = 1f) => mode switch
            {
                ParticleSystemCurveMode.TwoConstants => constantMin + (constantMax - constantMin) * lerp,
                ParticleSystemCurveMode.Curve or ParticleSystemCurveMode.TwoCurves => curveMultiplier * (curve?.Evaluate(time) ?? 1f),
                _ => constantMax,
            };

            // The multiplier of a constant is the constant; of two constants, the larger one,
            // and scaling it scales both; of a curve, its multiplier.
            internal float Multiplier
            {
                get => mode == ParticleSystemCurveMode.Curve || mode == ParticleSystemCurveMode.TwoCurves ? curveMultiplier : constantMax;
                set
                {
                    if (mode == ParticleSystemCurveMode.Curve || mode == ParticleSystemCurveMode.TwoCurves) curveMultiplier = value;
                    else if (mode == ParticleSystemCurveMode.TwoConstants) { constantMin = constantMax == 0f ? value : constantMin * value / constantMax; constantMax = value; }
                    else constant = value;
                }
            }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            /// <summary>
            /// One gradient serves both Gradient and TwoGradients, so TwoGradients ignores lerp,
            /// unlike Unity, which blends two gradients.
            /// </summary>
            public Gradient gradient;

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; colorMin = colorMax = Color.white; }

            public Color color { get => colorMax; set => colorMin = colorMax = value; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);

            public Color Evaluate(float time, float lerp = 1f) => mode switch
            {
                ParticleSystemGradientMode.TwoColors => new Color(colorMin.r + (colorMax.r - colorMin.r) * lerp, colorMin.g + (colorMax.g - colorMin.g) * lerp,
                    colorMin.b + (colorMax.b - colorMin.b) * lerp, colorMin.a + (colorMax.a - colorMin.a) * lerp),
                ParticleSystemGradientMode.Gradient or ParticleSystemGradientMode.TwoGradients => gradient?.Evaluate(time) ?? Color.white,
                _ => colorMax,
            };
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            /// <summary>
            /// cycleCount and repeatInterval are stored but never read, so each burst fires once
            /// per loop, unlike Unity, which repeats it cycleCount times.
            /// </summary>
            public int cycleCount;
            public float repeatInterval;
            public Burst(float time, short count) : this(time, (MinMaxCurve)count) { }
            public Burst(float time, MinMaxCurve count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; }
        }

        public struct EmitParams
        {
            private Vector3 pos, vel;
            internal bool hasPosition, hasVelocity;
            public Vector3 position { get => pos; set { pos = value; hasPosition = true; } }
            public Vector3 velocity { get => vel; set { vel = value; hasVelocity = true; } }
            public bool applyShapeToPosition { get; set; }
        }

        private struct Particle
        {
            public Vector3 position, velocity;
            public float startLifetime, remainingLifetime, startSize;
            public Color startColor;
        }

        // All settings live in this struct, so copies of the object get their own.
        internal struct Settings
        {
            public float duration;
            public bool loop, playOnAwake;
            /// <summary>
            /// startRotation, simulationSpace, scalingMode, velocitySpace and the noise, rotation,
            /// size and colour over lifetime settings are kept but never read by the simulation,
            /// unlike Unity, which applies them; particle positions are always world positions.
            /// </summary>
            public MinMaxCurve startLifetime, startSpeed, startSize, startRotation, gravityModifier;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode;
            public int maxParticles;
            public bool emissionEnabled, shapeEnabled, velocityEnabled, noiseEnabled, rotationEnabled, sizeEnabled, colorEnabled, limitEnabled;
            public MinMaxCurve rateOverTime;
            public Burst[] bursts;
            public ParticleSystemShapeType shapeType;
            public float radius, angle;
            public Vector3 shapeRotation;
            public ParticleSystemSimulationSpace velocitySpace;
            public MinMaxCurve velocityX, velocityY, velocityZ, noiseStrength, noiseScrollSpeed, rotationZ, sizeOverLifetime, limit, drag;
            public float noiseFrequency, dampen;
            public int noiseOctaves;
            public MinMaxGradient colorOverLifetime;
        }

        internal Settings s = new Settings
        {
            duration = 5f, loop = true, playOnAwake = true, startLifetime = 5f, startSpeed = 5f, startSize = 1f,
            startColor = Color.white, maxParticles = 1000, scalingMode = ParticleSystemScalingMode.Local,
            emissionEnabled = true, rateOverTime = 10f, bursts = new Burst[0], shapeEnabled = true,
            shapeType = ParticleSystemShapeType.Cone, radius = 1f, angle = 25f, noiseStrength = 1f,
            noiseFrequency = 0.5f, noiseOctaves = 1, sizeOverLifetime = 1f, colorOverLifetime = Color.white, limit = 1f,
        };

        // Runtime state, reset when the object is a fresh copy (a new instance id).
        private int owner;
        private bool started, playing, emitting;
        private float time, lastSync, rateBudget;
        private Particle[] live = new Particle[0];

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);

        public int particleCount { get { Sync(); return live.Length; } }

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem p in Family(withChildren))
            {
                p.Sync();
                if (!p.emitting) { p.playing = p.emitting = true; p.time = 0f; p.rateBudget = 0f; p.FireBursts(-1f, 0f); }
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem p in Family(withChildren))
            {
                p.Sync();
                p.emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { p.live = new Particle[0]; p.playing = false; }
            }
        }


        public void Emit(int count)
        {
            Sync();
            Spawn(count, default);
        }

        public void Emit(EmitParams emitParams, int count)
        {
            Sync();
            Spawn(count, emitParams);
        }

        private IEnumerable<ParticleSystem> Family(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        // Brings the simulation up to the current game time; inactive systems do not advance.
        private void Sync()
        {
            if (owner != GetInstanceID())
            {
                owner = GetInstanceID();
                started = playing = emitting = false;
                live = new Particle[0];
                lastSync = Time.time;
            }
            // Time.time steps back to the fixed time inside FixedUpdate, so only forward moves count.
            float dt = Math.Max(0f, Time.time - lastSync);
            lastSync += dt;
            if (!gameObject.activeInHierarchy) return;
            if (!started)
            {
                started = true;
                // playOnAwake takes effect on the first Sync with the object active, not when the
                // object awakes as in Unity.
                if (s.playOnAwake) { playing = emitting = true; time = 0f; rateBudget = 0f; FireBursts(-1f, 0f); }
            }
            while (dt > 1e-6f)
            {
                float h = Math.Min(dt, 0.05f);
                Step(h);
                dt -= h;
            }
        }

        private void Step(float h)
        {
            // Fixed gravity, unlike Unity, which scales Physics.gravity.
            var gravity = new Vector3(0f, -9.81f, 0f);
            var kept = new List<Particle>(live.Length);
            foreach (Particle p0 in live)
            {
                Particle p = p0;
                p.remainingLifetime -= h;
                if (p.remainingLifetime <= 0f) continue;
                float life = 1f - p.remainingLifetime / p.startLifetime;
                // Over-lifetime values use the midpoint of two constants (lerp 0.5) for every
                // particle, unlike Unity, which picks a random value per particle.
                p.velocity += gravity * s.gravityModifier.Evaluate(life, 0.5f) * h;
                if (s.limitEnabled)
                {
                    float cap = s.limit.Evaluate(life, 0.5f), speed = p.velocity.magnitude;
                    if (speed > cap && speed > 0f) p.velocity *= (speed - (speed - cap) * s.dampen) / speed;
                    p.velocity *= Math.Max(0f, 1f - s.drag.Evaluate(life, 0.5f) * h);
                }
                Vector3 extra = s.velocityEnabled ? new Vector3(s.velocityX.Evaluate(life, 0.5f), s.velocityY.Evaluate(life, 0.5f), s.velocityZ.Evaluate(life, 0.5f)) : Vector3.zero;
                p.position += (p.velocity + extra) * h;
                kept.Add(p);
            }
            live = kept.ToArray();
            if (!playing) return;
            if (emitting)
            {
                float before = time;
                time += h;
                if (s.emissionEnabled)
                {
                    rateBudget += s.rateOverTime.Evaluate(Mathf.Clamp01(before / Math.Max(s.duration, 1e-4f)), 0.5f) * h;
                    int n = (int)rateBudget;
                    rateBudget -= n;
                    Spawn(n, default);
                }
                FireBursts(before, Math.Min(time, s.duration));
                if (time >= s.duration)
                {
                    if (s.loop) { time -= s.duration; FireBursts(-1f, time); }
                    else emitting = false;
                }
            }
            if (!emitting && live.Length == 0) playing = false;
        }

        // Bursts whose time lies in (from, to].
        private void FireBursts(float from, float to)
        {
            if (!s.emissionEnabled || s.bursts == null) return;
            foreach (Burst b in s.bursts)
                if (b.time > from && b.time <= to) Spawn(Mathf.RoundToInt(b.count.Evaluate(0f, UnityEngine.Random.value)), default);
        }

        private void Spawn(int count, EmitParams ep)
        {
            count = Math.Min(count, s.maxParticles - live.Length);
            if (count <= 0) return;
            var all = new List<Particle>(live);
            for (int i = 0; i < count; i++)
            {
                Vector3 dir = transform.forward, offset = Vector3.zero;
                if (s.shapeEnabled && (!ep.hasPosition || ep.applyShapeToPosition)) (offset, dir) = ShapePoint();
                float lifetime = Math.Max(1e-3f, s.startLifetime.Evaluate(0f, UnityEngine.Random.value));
                float speed = s.startSpeed.Evaluate(0f, UnityEngine.Random.value);
                all.Add(new Particle
                {
                    position = (ep.hasPosition ? ep.position : transform.position) + offset,
                    velocity = ep.hasVelocity ? ep.velocity : dir * speed,
                    startLifetime = lifetime,
                    remainingLifetime = lifetime,
                    startSize = s.startSize.Evaluate(0f, UnityEngine.Random.value),
                    startColor = s.startColor.Evaluate(0f, UnityEngine.Random.value),
                });
            }
            live = all.ToArray();
        }

        // A start point and direction from the shape, rotated by the shape's and the object's rotation.
        private (Vector3, Vector3) ShapePoint()
        {
            Quaternion rot = transform.rotation * Quaternion.Euler(s.shapeRotation.x, s.shapeRotation.y, s.shapeRotation.z);
            Vector3 local, dir;
            switch (s.shapeType)
            {
                case ParticleSystemShapeType.Circle:
                    Vector2 c = UnityEngine.Random.insideUnitCircle * s.radius;
                    local = new Vector3(c.x, c.y, 0f);
                    dir = local.sqrMagnitude > 0f ? local.normalized : Vector3.right;
                    break;
                case ParticleSystemShapeType.Cone:
                    Vector2 d = UnityEngine.Random.insideUnitCircle;
                    local = new Vector3(d.x, d.y, 0f) * s.radius;
                    float spread = Mathf.Tan(s.angle * Mathf.Deg2Rad);
                    dir = new Vector3(d.x * spread, d.y * spread, 1f).normalized;
                    break;
                // Sphere, Hemisphere, Box and Edge all emit from inside a full sphere of the
                // radius here, unlike Unity, which gives each its own shape.
                default:
                    local = UnityEngine.Random.insideUnitSphere * s.radius;
                    dir = local.sqrMagnitude > 0f ? local.normalized : Vector3.up;
                    break;
            }
            return (rot * local, rot * dir);
        }

        public struct MainModule
        {
            private readonly ParticleSystem p;
            internal MainModule(ParticleSystem p) { this.p = p; }
            public float duration { get => p.s.duration; set => p.s.duration = value; }
            public bool loop { get => p.s.loop; set => p.s.loop = value; }
            public bool playOnAwake { get => p.s.playOnAwake; set => p.s.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => p.s.startLifetime; set => p.s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => p.s.startSpeed; set => p.s.startSpeed = value; }
            public float startSpeedMultiplier { get => p.s.startSpeed.Multiplier; set => p.s.startSpeed.Multiplier = value; }
            public MinMaxCurve startSize { get => p.s.startSize; set => p.s.startSize = value; }
            public float startSizeMultiplier { get => p.s.startSize.Multiplier; set => p.s.startSize.Multiplier = value; }
            public MinMaxCurve startRotation { get => p.s.startRotation; set => p.s.startRotation = value; }
            public MinMaxGradient startColor { get => p.s.startColor; set => p.s.startColor = value; }
            public MinMaxCurve gravityModifier { get => p.s.gravityModifier; set => p.s.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => p.s.simulationSpace; set => p.s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => p.s.scalingMode; set => p.s.scalingMode = value; }
            public int maxParticles { get => p.s.maxParticles; set => p.s.maxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem p;
            internal EmissionModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.s.emissionEnabled; set => p.s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get { p.Sync(); return p.s.rateOverTime; } set { p.Sync(); p.s.rateOverTime = value; } }
            public void SetBursts(Burst[] bursts) => p.s.bursts = (Burst[])(bursts ?? new Burst[0]).Clone();
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem p;
            internal ShapeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.s.shapeEnabled; set => p.s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => p.s.shapeType; set => p.s.shapeType = value; }
            public float radius { get => p.s.radius; set => p.s.radius = value; }
            public float angle { get => p.s.angle; set => p.s.angle = value; }
            public Vector3 rotation { get => p.s.shapeRotation; set => p.s.shapeRotation = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem p;
            internal VelocityOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.s.velocityEnabled; set => p.s.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => p.s.velocitySpace; set => p.s.velocitySpace = value; }
            public MinMaxCurve x { get => p.s.velocityX; set => p.s.velocityX = value; }
            public MinMaxCurve y { get => p.s.velocityY; set => p.s.velocityY = value; }
            public MinMaxCurve z { get => p.s.velocityZ; set => p.s.velocityZ = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem p;
            internal NoiseModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.s.noiseEnabled; set => p.s.noiseEnabled = value; }
            public MinMaxCurve strength { get => p.s.noiseStrength; set => p.s.noiseStrength = value; }
            public float frequency { get => p.s.noiseFrequency; set => p.s.noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => p.s.noiseScrollSpeed; set => p.s.noiseScrollSpeed = value; }
            public int octaveCount { get => p.s.noiseOctaves; set => p.s.noiseOctaves = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem p;
            internal RotationOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.s.rotationEnabled; set => p.s.rotationEnabled = value; }
            public MinMaxCurve z { get => p.s.rotationZ; set => p.s.rotationZ = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem p;
            internal SizeOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.s.sizeEnabled; set => p.s.sizeEnabled = value; }
            public MinMaxCurve size { get => p.s.sizeOverLifetime; set => p.s.sizeOverLifetime = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem p;
            internal ColorOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.s.colorEnabled; set => p.s.colorEnabled = value; }
            public MinMaxGradient color { get => p.s.colorOverLifetime; set => p.s.colorOverLifetime = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem p;
            internal LimitVelocityOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get => p.s.limitEnabled; set => p.s.limitEnabled = value; }
            public MinMaxCurve limit { get => p.s.limit; set => p.s.limit = value; }
            public float dampen { get => p.s.dampen; set => p.s.dampen = value; }
            public MinMaxCurve drag { get => p.s.drag; set => p.s.drag = value; }
        }
    }
}
