// Stand-in for UnityEngine.ParticleSystem (Unity engine host): the module settings (structs that write through to the system, as in Unity), and the live particles it was given by Emit/SetParticles, aged and moved by the game clock; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class ParticleSystem : Component
    {
        private readonly List<Particle> live = new List<Particle>();
        private float clock = float.NaN;

        // Module settings, read and written through the module structs.
        private int maxParticles = 1000;
        private ParticleSystemSimulationSpace simulationSpace;
        private bool useUnscaledTime;
        private MinMaxCurve startRotation;
        private bool startRotation3D;
        private bool startSize3D;
        private MinMaxCurve gravityModifier;
        private ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        private ParticleSystemCullingMode cullingMode;
        private bool emissionEnabled = true;
        private bool colorEnabled;
        private MinMaxGradient color = Color.white;
        private bool sizeEnabled;
        private MinMaxCurve size = 1f;
        private bool sheetEnabled;
        private int numTilesX = 1, numTilesY = 1;
        private ParticleSystemAnimationType sheetAnimation;
        private ParticleSystemAnimationTimeMode sheetTimeMode;
        private MinMaxCurve frameOverTime = new MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
        private MinMaxCurve startFrame;
        private bool noiseEnabled;
        private MinMaxCurve noiseStrength = 1f;
        private float noiseFrequency = 0.5f;
        private MinMaxCurve noiseScrollSpeed;
        private MinMaxCurve noiseRotationAmount;
        private bool noiseDamping = true;
        private bool trailsEnabled;
        private float trailRatio = 1f;
        private MinMaxCurve trailLifetime = 1f;
        private float trailMinVertexDistance = 0.2f;
        private bool trailDieWithParticles = true;
        private bool trailWorldSpace;
        private bool trailInheritParticleColor = true;
        private bool trailSizeAffectsWidth = true;
        private bool trailSizeAffectsLifetime;
        private MinMaxCurve trailWidth = 1f;
        private MinMaxGradient trailColor = Color.white;
        private bool rotationEnabled;
        private bool rotationSeparateAxes;
        private MinMaxCurve rotationX, rotationY, rotationZ = 0.7853982f;
        private bool velocityEnabled;
        private ParticleSystemSimulationSpace velocitySpace;
        private MinMaxCurve orbitalY;

        public bool isPlaying { get; private set; }

        public int particleCount
        {
            get
            {
                Advance();
                return live.Count;
            }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TrailModule trails => new TrailModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        // Child systems are not followed: withChildren is accepted and ignored.
        public void Play(bool withChildren = true)
        {
            Advance();
            // Setting isPlaying is all that Play does here: no particles appear while playing,
            // whereas Unity emits them by the emission module; only Emit and SetParticles add
            // particles in this stub.
            isPlaying = true;
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) live.Clear();
        }

        public void Clear(bool withChildren = true) => live.Clear();

        // Ages the particles by t on top of the game clock; restart clears them first.
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            // The fixedTimeStep argument is ignored and t is applied in one step; the system is
            // not left paused afterwards, unlike Unity, which pauses it after simulating.
            if (restart) live.Clear();
            Advance();
            Step(t);
        }

        // Fields the parameters leave unset take Unity's start defaults (5 s, size 1, white).
        public void Emit(EmitParams emitParams, int count)
        {
            Advance();
            // Unset start values use fixed defaults rather than the main module's start settings,
            // and position and velocity are zero when not set, where Unity would take them from
            // the shape module.
            float size = emitParams.size ?? 1f;
            for (int i = 0; i < count && live.Count < maxParticles; i++)
                live.Add(new Particle
                {
                    position = emitParams.position,
                    velocity = emitParams.velocity,
                    startColor = emitParams.color ?? new Color32(255, 255, 255, 255),
                    startSize = size,
                    size3D = emitParams.size3D ?? new Vector3(size, size, size),
                    rotation3D = emitParams.rotation3D,
                    startLifetime = emitParams.lifetime ?? 5f,
                    remainingLifetime = emitParams.lifetime ?? 5f,
                });
        }

        public void SetParticles(Particle[] particles, int size)
        {
            Advance();
            live.Clear();
            for (int i = 0; i < size && i < maxParticles; i++) live.Add(particles[i]);
        }

        // Catches the particles up with the clock the main module names.
        private void Advance()
        {
            float now = useUnscaledTime ? Time.unscaledTime : Time.time;
            if (!float.IsNaN(clock)) Step(now - clock);
            clock = now;
        }

        private void Step(float seconds)
        {
            for (int i = live.Count - 1; i >= 0; i--)
            {
                Particle particle = live[i];
                particle.remainingLifetime -= seconds;
                // Only velocity moves particles in this stub; gravity, noise and the over-lifetime
                // modules set through the module structs are not applied, unlike Unity.
                particle.position += particle.velocity * seconds;
                if (particle.remainingLifetime <= 0f) live.RemoveAt(i);
                else live[i] = particle;
            }
        }

        public struct Particle
        {
            /// <summary>
            /// These three are internal here, while Unity's Particle exposes velocity, startSize3D
            /// and rotation3D as public properties.
            /// </summary>
            internal Vector3 velocity;
            internal Vector3 size3D;
            internal Vector3 rotation3D;

            public Vector3 position { get; set; }
            public Color32 startColor { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public float rotation { get; set; }
        }

        // Only the start values that were set override the system's defaults.
        public struct EmitParams
        {
            internal float? lifetime;
            internal Color32? color;
            internal float? size;
            internal Vector3? size3D;

            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Vector3 rotation3D { get; set; }
            public float startLifetime { get => lifetime ?? 0f; set => lifetime = value; }
            public Color32 startColor { get => color ?? default; set => color = value; }
            public float startSize { get => size ?? 0f; set => size = value; }
            public Vector3 startSize3D { get => size3D ?? default; set => size3D = value; }
        }
    }
}
