// Stand-in for the modules of UnityEngine.ParticleSystem and its MinMaxCurve/MinMaxGradient (Unity engine host): each module is a struct whose properties read and write its system's settings, as in Unity.
namespace UnityEngine
{
    public sealed partial class ParticleSystem
    {
        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) => s = system;

            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public bool useUnscaledTime { get => s.useUnscaledTime; set => s.useUnscaledTime = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public bool startRotation3D { get => s.startRotation3D; set => s.startRotation3D = value; }
            public bool startSize3D { get => s.startSize3D; set => s.startSize3D = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
            public ParticleSystemCullingMode cullingMode { get => s.cullingMode; set => s.cullingMode = value; }
        }

        // Stored only: the stand-in emits nothing on its own, whatever this says.
        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) => s = system;

            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) => s = system;

            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.color; set => s.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem system) => s = system;

            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.size; set => s.size = value; }
        }

        public struct TextureSheetAnimationModule
        {
            private readonly ParticleSystem s;
            internal TextureSheetAnimationModule(ParticleSystem system) => s = system;

            public bool enabled { get => s.sheetEnabled; set => s.sheetEnabled = value; }
            public int numTilesX { get => s.numTilesX; set => s.numTilesX = value; }
            public int numTilesY { get => s.numTilesY; set => s.numTilesY = value; }
            public ParticleSystemAnimationType animation { get => s.sheetAnimation; set => s.sheetAnimation = value; }
            public ParticleSystemAnimationTimeMode timeMode { get => s.sheetTimeMode; set => s.sheetTimeMode = value; }
            public MinMaxCurve frameOverTime { get => s.frameOverTime; set => s.frameOverTime = value; }
            public MinMaxCurve startFrame { get => s.startFrame; set => s.startFrame = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem system) => s = system;

            public bool enabled { get => s.noiseEnabled; set => s.noiseEnabled = value; }
            public MinMaxCurve strength { get => s.noiseStrength; set => s.noiseStrength = value; }
            public float frequency { get => s.noiseFrequency; set => s.noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => s.noiseScrollSpeed; set => s.noiseScrollSpeed = value; }
            public MinMaxCurve rotationAmount { get => s.noiseRotationAmount; set => s.noiseRotationAmount = value; }
            public bool damping { get => s.noiseDamping; set => s.noiseDamping = value; }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem s;
            internal TrailModule(ParticleSystem system) => s = system;

            public bool enabled { get => s.trailsEnabled; set => s.trailsEnabled = value; }
            public float ratio { get => s.trailRatio; set => s.trailRatio = value; }
            public MinMaxCurve lifetime { get => s.trailLifetime; set => s.trailLifetime = value; }
            public float minVertexDistance { get => s.trailMinVertexDistance; set => s.trailMinVertexDistance = value; }
            public bool dieWithParticles { get => s.trailDieWithParticles; set => s.trailDieWithParticles = value; }
            public bool worldSpace { get => s.trailWorldSpace; set => s.trailWorldSpace = value; }
            public bool inheritParticleColor { get => s.trailInheritParticleColor; set => s.trailInheritParticleColor = value; }
            public bool sizeAffectsWidth { get => s.trailSizeAffectsWidth; set => s.trailSizeAffectsWidth = value; }
            public bool sizeAffectsLifetime { get => s.trailSizeAffectsLifetime; set => s.trailSizeAffectsLifetime = value; }
            public MinMaxCurve widthOverTrail { get => s.trailWidth; set => s.trailWidth = value; }
            public MinMaxGradient colorOverTrail { get => s.trailColor; set => s.trailColor = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal RotationOverLifetimeModule(ParticleSystem system) => s = system;

            public bool enabled { get => s.rotationEnabled; set => s.rotationEnabled = value; }
            public bool separateAxes { get => s.rotationSeparateAxes; set => s.rotationSeparateAxes = value; }
            public MinMaxCurve x { get => s.rotationX; set => s.rotationX = value; }
            public MinMaxCurve y { get => s.rotationY; set => s.rotationY = value; }
            public MinMaxCurve z { get => s.rotationZ; set => s.rotationZ = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem system) => s = system;

            public bool enabled { get => s.velocityEnabled; set => s.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.velocitySpace; set => s.velocitySpace = value; }
            public MinMaxCurve orbitalY { get => s.orbitalY; set => s.orbitalY = value; }
        }

        // A constant, a random pick between two constants, or a curve scaled by a multiplier.
        public struct MinMaxCurve
        {
            /// <summary>
            /// The constructors build only the Constant, TwoConstants and Curve modes. Unity's
            /// two-curve form, MinMaxCurve(multiplier, curveMin, curveMax), has no counterpart
            /// here.
            /// </summary>
            private readonly ParticleSystemCurveMode mode;
            /// <summary>
            /// These are private and have no readers. Unity exposes them as constant, constantMin,
            /// constantMax and curveMultiplier, but here they can only be seen through Evaluate.
            /// </summary>
            private readonly float min, max;
            private readonly AnimationCurve curve;

            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                min = max = constant;
                curve = null;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                this.min = min;
                this.max = max;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                mode = ParticleSystemCurveMode.Curve;
                min = max = multiplier;
                this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            // The value at a normalised time; lerpFactor picks between two constants.
            public float Evaluate(float time, float lerpFactor = 1f) => mode switch
            {
                ParticleSystemCurveMode.Curve => max * curve.Evaluate(time),
                _ => Mathf.Lerp(min, max, lerpFactor),
            };
        }

        // A single colour or a gradient.
        public struct MinMaxGradient
        {
            /// <summary>
            /// Only a single colour or one gradient is supported: Unity's TwoColors, TwoGradients
            /// and RandomColor modes are absent. There are also no color, gradient or mode
            /// properties to read the value back.
            /// </summary>
            private readonly Color constant;
            private readonly Gradient gradient;

            public MinMaxGradient(Color color)
            {
                constant = color;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                constant = Color.white;
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);

            public Color Evaluate(float time) => gradient?.Evaluate(time) ?? constant;
        }
    }
}
