// Stand-in for UnityEngine.ParticleSystem modules (main, emission, shape, ...): module data held by the system; module structs write through to it.
using System;

namespace UnityEngine
{
    public partial class ParticleSystem
    {
        /// <summary>
        /// Each particle system keeps one data struct per module, filled from its Default method.
        /// Properties such as main and emission hand out a new module struct that holds the system.
        /// Each module property reads and writes that system's data field directly. So settings
        /// stick even though the module itself is a temporary copy, as with Unity's modules.
        /// </summary>
        internal struct MainData
        {
            public float duration;
            public bool loop;
            public MinMaxCurve startDelay;
            public MinMaxCurve startLifetime;
            public float startLifetimeMultiplier;
            public MinMaxCurve startSpeed;
            public float startSpeedMultiplier;
            public MinMaxCurve startSize;
            public float startSizeMultiplier;
            public bool startRotation3D;
            public MinMaxCurve startRotation;
            public MinMaxCurve startRotationX;
            public MinMaxCurve startRotationY;
            public MinMaxCurve startRotationZ;
            public MinMaxGradient startColor;
            public MinMaxCurve gravityModifier;
            public float gravityModifierMultiplier;
            public ParticleSystemSimulationSpace simulationSpace;
            public float simulationSpeed;
            public ParticleSystemScalingMode scalingMode;
            public bool playOnAwake;
            public int maxParticles;
            public ParticleSystemStopAction stopAction;
            public ParticleSystemCullingMode cullingMode;
            public static MainData Default()
            {
                var d = new MainData();
                d.duration = 5f;
                d.loop = true;
                d.startLifetime = 5f;
                d.startLifetimeMultiplier = 1f;
                d.startSpeed = 5f;
                d.startSpeedMultiplier = 1f;
                d.startSize = 1f;
                d.startSizeMultiplier = 1f;
                d.startColor = Color.white;
                d.gravityModifierMultiplier = 1f;
                d.simulationSpeed = 1f;
                d.scalingMode = ParticleSystemScalingMode.Local;
                d.playOnAwake = true;
                d.maxParticles = 1000;
                return d;
            }
        }

        public partial struct MainModule
        {
            internal readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public float duration { get => ps.mainD.duration; set => ps.mainD.duration = value; }
            public bool loop { get => ps.mainD.loop; set => ps.mainD.loop = value; }
            public MinMaxCurve startDelay { get => ps.mainD.startDelay; set => ps.mainD.startDelay = value; }
            public MinMaxCurve startLifetime { get => ps.mainD.startLifetime; set => ps.mainD.startLifetime = value; }
            public float startLifetimeMultiplier { get => ps.mainD.startLifetimeMultiplier; set => ps.mainD.startLifetimeMultiplier = value; }
            public MinMaxCurve startSpeed { get => ps.mainD.startSpeed; set => ps.mainD.startSpeed = value; }
            public float startSpeedMultiplier { get => ps.mainD.startSpeedMultiplier; set => ps.mainD.startSpeedMultiplier = value; }
            public MinMaxCurve startSize { get => ps.mainD.startSize; set => ps.mainD.startSize = value; }
            public float startSizeMultiplier { get => ps.mainD.startSizeMultiplier; set => ps.mainD.startSizeMultiplier = value; }
            public bool startRotation3D { get => ps.mainD.startRotation3D; set => ps.mainD.startRotation3D = value; }
            public MinMaxCurve startRotation { get => ps.mainD.startRotation; set => ps.mainD.startRotation = value; }
            public MinMaxCurve startRotationX { get => ps.mainD.startRotationX; set => ps.mainD.startRotationX = value; }
            public MinMaxCurve startRotationY { get => ps.mainD.startRotationY; set => ps.mainD.startRotationY = value; }
            public MinMaxCurve startRotationZ { get => ps.mainD.startRotationZ; set => ps.mainD.startRotationZ = value; }
            public MinMaxGradient startColor { get => ps.mainD.startColor; set => ps.mainD.startColor = value; }
            public MinMaxCurve gravityModifier { get => ps.mainD.gravityModifier; set => ps.mainD.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.mainD.simulationSpace; set => ps.mainD.simulationSpace = value; }
            /// <summary>
            /// This property can only be set here, while in Unity simulationSpeed can also be read.
            /// </summary>
            public float simulationSpeed { set => ps.mainD.simulationSpeed = value; }
            public ParticleSystemScalingMode scalingMode { get => ps.mainD.scalingMode; set => ps.mainD.scalingMode = value; }
            public bool playOnAwake { get => ps.mainD.playOnAwake; set => ps.mainD.playOnAwake = value; }
            public int maxParticles { get => ps.mainD.maxParticles; set => ps.mainD.maxParticles = value; }
            public ParticleSystemCullingMode cullingMode { get => ps.mainD.cullingMode; set => ps.mainD.cullingMode = value; }
        }

        internal struct EmissionData
        {
            public bool enabled;
            public MinMaxCurve rateOverTime;
            public float rateOverTimeMultiplier;
            public MinMaxCurve rateOverDistance;
            public float rateOverDistanceMultiplier;
            public static EmissionData Default()
            {
                var d = new EmissionData();
                d.enabled = true;
                d.rateOverTime = 10f;
                d.rateOverTimeMultiplier = 1f;
                d.rateOverDistanceMultiplier = 1f;
                return d;
            }
        }

        public partial struct EmissionModule
        {
            internal readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.emissionD.enabled; set => ps.emissionD.enabled = value; }
            public MinMaxCurve rateOverTime { get => ps.emissionD.rateOverTime; set => ps.emissionD.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => ps.emissionD.rateOverDistance; set => ps.emissionD.rateOverDistance = value; }
        }

        internal struct ShapeData
        {
            public bool enabled;
            public ParticleSystemShapeType shapeType;
            public float radius;
            public float radiusThickness;
            public float angle;
            public float length;
            public Vector3 position;
            public Vector3 rotation;
            public Vector3 scale;
            public static ShapeData Default()
            {
                var d = new ShapeData();
                d.enabled = true;
                d.shapeType = ParticleSystemShapeType.Cone;
                d.radius = 1f;
                d.radiusThickness = 1f;
                d.angle = 25f;
                d.length = 5f;
                d.scale = Vector3.one;
                return d;
            }
        }

        public partial struct ShapeModule
        {
            internal readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.shapeD.enabled; set => ps.shapeD.enabled = value; }
            public ParticleSystemShapeType shapeType { get => ps.shapeD.shapeType; set => ps.shapeD.shapeType = value; }
            public float radius { get => ps.shapeD.radius; set => ps.shapeD.radius = value; }
            public float radiusThickness { get => ps.shapeD.radiusThickness; set => ps.shapeD.radiusThickness = value; }
            public float angle { get => ps.shapeD.angle; set => ps.shapeD.angle = value; }
            public float length { get => ps.shapeD.length; set => ps.shapeD.length = value; }
            public Vector3 position { get => ps.shapeD.position; set => ps.shapeD.position = value; }
            public Vector3 rotation { get => ps.shapeD.rotation; set => ps.shapeD.rotation = value; }
            public Vector3 scale { get => ps.shapeD.scale; set => ps.shapeD.scale = value; }
        }

        internal struct VelocityOverLifetimeData
        {
            public bool enabled;
            public MinMaxCurve x;
            public MinMaxCurve y;
            public MinMaxCurve z;
            public float xMultiplier;
            public float yMultiplier;
            public float zMultiplier;
            public float orbitalXMultiplier;
            public float orbitalYMultiplier;
            public float orbitalZMultiplier;
            public MinMaxCurve orbitalOffsetX;
            public MinMaxCurve orbitalOffsetY;
            public MinMaxCurve orbitalOffsetZ;
            public MinMaxCurve radial;
            public float radialMultiplier;
            public MinMaxCurve speedModifier;
            public float speedModifierMultiplier;
            public ParticleSystemSimulationSpace space;
            public static VelocityOverLifetimeData Default()
            {
                var d = new VelocityOverLifetimeData();
                d.xMultiplier = 1f;
                d.yMultiplier = 1f;
                d.zMultiplier = 1f;
                d.orbitalXMultiplier = 1f;
                d.orbitalYMultiplier = 1f;
                d.orbitalZMultiplier = 1f;
                d.radialMultiplier = 1f;
                d.speedModifier = 1f;
                d.speedModifierMultiplier = 1f;
                return d;
            }
        }

        public partial struct VelocityOverLifetimeModule
        {
            internal readonly ParticleSystem ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.velocityD.enabled; set => ps.velocityD.enabled = value; }
            public MinMaxCurve x { get => ps.velocityD.x; set => ps.velocityD.x = value; }
            public MinMaxCurve y { get => ps.velocityD.y; set => ps.velocityD.y = value; }
            public MinMaxCurve z { get => ps.velocityD.z; set => ps.velocityD.z = value; }
            public float orbitalXMultiplier { get => ps.velocityD.orbitalXMultiplier; set => ps.velocityD.orbitalXMultiplier = value; }
            public float orbitalYMultiplier { get => ps.velocityD.orbitalYMultiplier; set => ps.velocityD.orbitalYMultiplier = value; }
            public float orbitalZMultiplier { get => ps.velocityD.orbitalZMultiplier; set => ps.velocityD.orbitalZMultiplier = value; }
            public MinMaxCurve orbitalOffsetX { get => ps.velocityD.orbitalOffsetX; set => ps.velocityD.orbitalOffsetX = value; }
            public MinMaxCurve orbitalOffsetY { get => ps.velocityD.orbitalOffsetY; set => ps.velocityD.orbitalOffsetY = value; }
            public MinMaxCurve orbitalOffsetZ { get => ps.velocityD.orbitalOffsetZ; set => ps.velocityD.orbitalOffsetZ = value; }
            public MinMaxCurve radial { get => ps.velocityD.radial; set => ps.velocityD.radial = value; }
            public float radialMultiplier { get => ps.velocityD.radialMultiplier; set => ps.velocityD.radialMultiplier = value; }
            public MinMaxCurve speedModifier { get => ps.velocityD.speedModifier; set => ps.velocityD.speedModifier = value; }
            public float speedModifierMultiplier { get => ps.velocityD.speedModifierMultiplier; set => ps.velocityD.speedModifierMultiplier = value; }
            public ParticleSystemSimulationSpace space { get => ps.velocityD.space; set => ps.velocityD.space = value; }
        }

        internal struct LimitVelocityOverLifetimeData
        {
            public bool enabled;
            public MinMaxCurve limit;
            public float limitMultiplier;
            public float dampen;
            public ParticleSystemSimulationSpace space;
            public static LimitVelocityOverLifetimeData Default()
            {
                var d = new LimitVelocityOverLifetimeData();
                d.limit = 1f;
                d.limitMultiplier = 1f;
                return d;
            }
        }

        public partial struct LimitVelocityOverLifetimeModule
        {
            internal readonly ParticleSystem ps;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.limitD.enabled; set => ps.limitD.enabled = value; }
            public MinMaxCurve limit { get => ps.limitD.limit; set => ps.limitD.limit = value; }
            public float dampen { get => ps.limitD.dampen; set => ps.limitD.dampen = value; }
            public ParticleSystemSimulationSpace space { get => ps.limitD.space; set => ps.limitD.space = value; }
        }

        internal struct ForceOverLifetimeData
        {
            public bool enabled;
            public MinMaxCurve x;
            public MinMaxCurve y;
            public MinMaxCurve z;
            public ParticleSystemSimulationSpace space;
            public static ForceOverLifetimeData Default()
            {
                var d = new ForceOverLifetimeData();
                return d;
            }
        }

        public partial struct ForceOverLifetimeModule
        {
            internal readonly ParticleSystem ps;
            internal ForceOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.forceD.enabled; set => ps.forceD.enabled = value; }
            public MinMaxCurve x { get => ps.forceD.x; set => ps.forceD.x = value; }
            public MinMaxCurve y { get => ps.forceD.y; set => ps.forceD.y = value; }
            public MinMaxCurve z { get => ps.forceD.z; set => ps.forceD.z = value; }
            public ParticleSystemSimulationSpace space { get => ps.forceD.space; set => ps.forceD.space = value; }
        }

        internal struct ColorOverLifetimeData
        {
            public bool enabled;
            public MinMaxGradient color;
            public static ColorOverLifetimeData Default()
            {
                var d = new ColorOverLifetimeData();
                d.color = Color.white;
                return d;
            }
        }

        public partial struct ColorOverLifetimeModule
        {
            internal readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.colorLifeD.enabled; set => ps.colorLifeD.enabled = value; }
            public MinMaxGradient color { get => ps.colorLifeD.color; set => ps.colorLifeD.color = value; }
        }

        internal struct ColorBySpeedData
        {
            public bool enabled;
            public MinMaxGradient color;
            public static ColorBySpeedData Default()
            {
                var d = new ColorBySpeedData();
                d.color = Color.white;
                return d;
            }
        }

        public partial struct ColorBySpeedModule
        {
            internal readonly ParticleSystem ps;
            internal ColorBySpeedModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.colorSpeedD.enabled; set => ps.colorSpeedD.enabled = value; }
            public MinMaxGradient color { get => ps.colorSpeedD.color; set => ps.colorSpeedD.color = value; }
        }

        internal struct SizeOverLifetimeData
        {
            public bool enabled;
            public MinMaxCurve size;
            public MinMaxCurve x;
            public MinMaxCurve y;
            public MinMaxCurve z;
            public static SizeOverLifetimeData Default()
            {
                var d = new SizeOverLifetimeData();
                d.size = 1f;
                d.x = 1f;
                d.y = 1f;
                d.z = 1f;
                return d;
            }
        }

        public partial struct SizeOverLifetimeModule
        {
            internal readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.sizeLifeD.enabled; set => ps.sizeLifeD.enabled = value; }
            public MinMaxCurve size { get => ps.sizeLifeD.size; set => ps.sizeLifeD.size = value; }
            public MinMaxCurve x { get => ps.sizeLifeD.x; set => ps.sizeLifeD.x = value; }
            public MinMaxCurve y { get => ps.sizeLifeD.y; set => ps.sizeLifeD.y = value; }
            public MinMaxCurve z { get => ps.sizeLifeD.z; set => ps.sizeLifeD.z = value; }
        }

        internal struct RotationOverLifetimeData
        {
            public bool enabled;
            public MinMaxCurve x;
            public MinMaxCurve y;
            public MinMaxCurve z;
            public static RotationOverLifetimeData Default()
            {
                var d = new RotationOverLifetimeData();
                return d;
            }
        }

        public partial struct RotationOverLifetimeModule
        {
            internal readonly ParticleSystem ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.rotLifeD.enabled; set => ps.rotLifeD.enabled = value; }
            public MinMaxCurve x { get => ps.rotLifeD.x; set => ps.rotLifeD.x = value; }
            public MinMaxCurve y { get => ps.rotLifeD.y; set => ps.rotLifeD.y = value; }
            public MinMaxCurve z { get => ps.rotLifeD.z; set => ps.rotLifeD.z = value; }
        }

        internal struct NoiseData
        {
            public bool enabled;
            public MinMaxCurve strength;
            public float frequency;
            public ParticleSystemNoiseQuality quality;
            public static NoiseData Default()
            {
                var d = new NoiseData();
                d.strength = 1f;
                d.frequency = 0.5f;
                d.quality = ParticleSystemNoiseQuality.High;
                return d;
            }
        }

        public partial struct NoiseModule
        {
            internal readonly ParticleSystem ps;
            internal NoiseModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.noiseD.enabled; set => ps.noiseD.enabled = value; }
            public MinMaxCurve strength { get => ps.noiseD.strength; set => ps.noiseD.strength = value; }
            public float frequency { get => ps.noiseD.frequency; set => ps.noiseD.frequency = value; }
            public ParticleSystemNoiseQuality quality { get => ps.noiseD.quality; set => ps.noiseD.quality = value; }
        }

        internal struct TextureSheetAnimationData
        {
            public bool enabled;
            public ParticleSystemAnimationMode mode;
            public int numTilesX;
            public int numTilesY;
            public ParticleSystemAnimationType animation;
            public ParticleSystemAnimationRowMode rowMode;
            public MinMaxCurve frameOverTime;
            public int cycleCount;
            public static TextureSheetAnimationData Default()
            {
                var d = new TextureSheetAnimationData();
                d.numTilesX = 1;
                d.numTilesY = 1;
                d.cycleCount = 1;
                return d;
            }
        }

        public partial struct TextureSheetAnimationModule
        {
            internal readonly ParticleSystem ps;
            internal TextureSheetAnimationModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.sheetD.enabled; set => ps.sheetD.enabled = value; }
            public ParticleSystemAnimationMode mode { get => ps.sheetD.mode; set => ps.sheetD.mode = value; }
            public int numTilesX { get => ps.sheetD.numTilesX; set => ps.sheetD.numTilesX = value; }
            public int numTilesY { get => ps.sheetD.numTilesY; set => ps.sheetD.numTilesY = value; }
            public ParticleSystemAnimationType animation { get => ps.sheetD.animation; set => ps.sheetD.animation = value; }
            public ParticleSystemAnimationRowMode rowMode { get => ps.sheetD.rowMode; set => ps.sheetD.rowMode = value; }
            public MinMaxCurve frameOverTime { get => ps.sheetD.frameOverTime; set => ps.sheetD.frameOverTime = value; }
            public int cycleCount { get => ps.sheetD.cycleCount; set => ps.sheetD.cycleCount = value; }
        }

        internal struct TrailData
        {
            public bool enabled;
            public ParticleSystemTrailMode mode;
            public MinMaxCurve lifetime;
            public MinMaxGradient colorOverLifetime;
            public MinMaxGradient colorOverTrail;
            public static TrailData Default()
            {
                var d = new TrailData();
                d.lifetime = 1f;
                d.colorOverLifetime = Color.white;
                d.colorOverTrail = Color.white;
                return d;
            }
        }

        public partial struct TrailModule
        {
            internal readonly ParticleSystem ps;
            internal TrailModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.trailD.enabled; set => ps.trailD.enabled = value; }
            public ParticleSystemTrailMode mode { get => ps.trailD.mode; set => ps.trailD.mode = value; }
            public MinMaxCurve lifetime { get => ps.trailD.lifetime; set => ps.trailD.lifetime = value; }
            public MinMaxGradient colorOverLifetime { get => ps.trailD.colorOverLifetime; set => ps.trailD.colorOverLifetime = value; }
            public MinMaxGradient colorOverTrail { get => ps.trailD.colorOverTrail; set => ps.trailD.colorOverTrail = value; }
        }

        internal MainData mainD = MainData.Default();
        public MainModule main => new MainModule(this);
        internal EmissionData emissionD = EmissionData.Default();
        public EmissionModule emission => new EmissionModule(this);
        internal ShapeData shapeD = ShapeData.Default();
        public ShapeModule shape => new ShapeModule(this);
        internal VelocityOverLifetimeData velocityD = VelocityOverLifetimeData.Default();
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        internal LimitVelocityOverLifetimeData limitD = LimitVelocityOverLifetimeData.Default();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        internal ForceOverLifetimeData forceD = ForceOverLifetimeData.Default();
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        internal ColorOverLifetimeData colorLifeD = ColorOverLifetimeData.Default();
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        internal ColorBySpeedData colorSpeedD = ColorBySpeedData.Default();
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        internal SizeOverLifetimeData sizeLifeD = SizeOverLifetimeData.Default();
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        internal RotationOverLifetimeData rotLifeD = RotationOverLifetimeData.Default();
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        internal NoiseData noiseD = NoiseData.Default();
        public NoiseModule noise => new NoiseModule(this);
        internal TextureSheetAnimationData sheetD = TextureSheetAnimationData.Default();
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        internal TrailData trailD = TrailData.Default();
        public TrailModule trails => new TrailModule(this);
    }
}
