// Stand-in for UnityEngine.ParticleSystem modules (main, emission, shape, ...): module data held by the system; module structs write through to it.
using System;

namespace UnityEngine
{
    public partial class ParticleSystem
    {
        internal struct MainData
        {
            public float duration;
            public bool loop;
            public bool prewarm;
            public MinMaxCurve startDelay;
            public float startDelayMultiplier;
            public MinMaxCurve startLifetime;
            public float startLifetimeMultiplier;
            public MinMaxCurve startSpeed;
            public float startSpeedMultiplier;
            public bool startSize3D;
            public MinMaxCurve startSize;
            public float startSizeMultiplier;
            public MinMaxCurve startSizeX;
            public float startSizeXMultiplier;
            public MinMaxCurve startSizeY;
            public float startSizeYMultiplier;
            public MinMaxCurve startSizeZ;
            public float startSizeZMultiplier;
            public bool startRotation3D;
            public MinMaxCurve startRotation;
            public float startRotationMultiplier;
            public MinMaxCurve startRotationX;
            public float startRotationXMultiplier;
            public MinMaxCurve startRotationY;
            public float startRotationYMultiplier;
            public MinMaxCurve startRotationZ;
            public float startRotationZMultiplier;
            public float flipRotation;
            public MinMaxGradient startColor;
            public MinMaxCurve gravityModifier;
            public float gravityModifierMultiplier;
            public ParticleSystemSimulationSpace simulationSpace;
            public Transform customSimulationSpace;
            public float simulationSpeed;
            public bool useUnscaledTime;
            public ParticleSystemScalingMode scalingMode;
            public bool playOnAwake;
            public int maxParticles;
            public ParticleSystemEmitterVelocityMode emitterVelocityMode;
            public ParticleSystemStopAction stopAction;
            public ParticleSystemRingBufferMode ringBufferMode;
            public Vector2 ringBufferLoopRange;
            public ParticleSystemCullingMode cullingMode;
            public static MainData Default()
            {
                var d = new MainData();
                d.duration = 5f;
                d.loop = true;
                d.startDelayMultiplier = 1f;
                d.startLifetime = 5f;
                d.startLifetimeMultiplier = 1f;
                d.startSpeed = 5f;
                d.startSpeedMultiplier = 1f;
                d.startSize = 1f;
                d.startSizeMultiplier = 1f;
                d.startSizeX = 1f;
                d.startSizeXMultiplier = 1f;
                d.startSizeY = 1f;
                d.startSizeYMultiplier = 1f;
                d.startSizeZ = 1f;
                d.startSizeZMultiplier = 1f;
                d.startRotationMultiplier = 1f;
                d.startRotationXMultiplier = 1f;
                d.startRotationYMultiplier = 1f;
                d.startRotationZMultiplier = 1f;
                d.startColor = Color.white;
                d.gravityModifierMultiplier = 1f;
                d.simulationSpeed = 1f;
                d.scalingMode = ParticleSystemScalingMode.Local;
                d.playOnAwake = true;
                d.maxParticles = 1000;
                d.emitterVelocityMode = ParticleSystemEmitterVelocityMode.Rigidbody;
                return d;
            }
        }

        public partial struct MainModule
        {
            internal readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public float duration { get => ps.mainD.duration; set => ps.mainD.duration = value; }
            public bool loop { get => ps.mainD.loop; set => ps.mainD.loop = value; }
            public bool prewarm { get => ps.mainD.prewarm; set => ps.mainD.prewarm = value; }
            public MinMaxCurve startDelay { get => ps.mainD.startDelay; set => ps.mainD.startDelay = value; }
            public float startDelayMultiplier { get => ps.mainD.startDelayMultiplier; set => ps.mainD.startDelayMultiplier = value; }
            public MinMaxCurve startLifetime { get => ps.mainD.startLifetime; set => ps.mainD.startLifetime = value; }
            public float startLifetimeMultiplier { get => ps.mainD.startLifetimeMultiplier; set => ps.mainD.startLifetimeMultiplier = value; }
            public MinMaxCurve startSpeed { get => ps.mainD.startSpeed; set => ps.mainD.startSpeed = value; }
            public float startSpeedMultiplier { get => ps.mainD.startSpeedMultiplier; set => ps.mainD.startSpeedMultiplier = value; }
            public bool startSize3D { get => ps.mainD.startSize3D; set => ps.mainD.startSize3D = value; }
            public MinMaxCurve startSize { get => ps.mainD.startSize; set => ps.mainD.startSize = value; }
            public float startSizeMultiplier { get => ps.mainD.startSizeMultiplier; set => ps.mainD.startSizeMultiplier = value; }
            public MinMaxCurve startSizeX { get => ps.mainD.startSizeX; set => ps.mainD.startSizeX = value; }
            public float startSizeXMultiplier { get => ps.mainD.startSizeXMultiplier; set => ps.mainD.startSizeXMultiplier = value; }
            public MinMaxCurve startSizeY { get => ps.mainD.startSizeY; set => ps.mainD.startSizeY = value; }
            public float startSizeYMultiplier { get => ps.mainD.startSizeYMultiplier; set => ps.mainD.startSizeYMultiplier = value; }
            public MinMaxCurve startSizeZ { get => ps.mainD.startSizeZ; set => ps.mainD.startSizeZ = value; }
            public float startSizeZMultiplier { get => ps.mainD.startSizeZMultiplier; set => ps.mainD.startSizeZMultiplier = value; }
            public bool startRotation3D { get => ps.mainD.startRotation3D; set => ps.mainD.startRotation3D = value; }
            public MinMaxCurve startRotation { get => ps.mainD.startRotation; set => ps.mainD.startRotation = value; }
            public float startRotationMultiplier { get => ps.mainD.startRotationMultiplier; set => ps.mainD.startRotationMultiplier = value; }
            public MinMaxCurve startRotationX { get => ps.mainD.startRotationX; set => ps.mainD.startRotationX = value; }
            public float startRotationXMultiplier { get => ps.mainD.startRotationXMultiplier; set => ps.mainD.startRotationXMultiplier = value; }
            public MinMaxCurve startRotationY { get => ps.mainD.startRotationY; set => ps.mainD.startRotationY = value; }
            public float startRotationYMultiplier { get => ps.mainD.startRotationYMultiplier; set => ps.mainD.startRotationYMultiplier = value; }
            public MinMaxCurve startRotationZ { get => ps.mainD.startRotationZ; set => ps.mainD.startRotationZ = value; }
            public float startRotationZMultiplier { get => ps.mainD.startRotationZMultiplier; set => ps.mainD.startRotationZMultiplier = value; }
            public float flipRotation { get => ps.mainD.flipRotation; set => ps.mainD.flipRotation = value; }
            public MinMaxGradient startColor { get => ps.mainD.startColor; set => ps.mainD.startColor = value; }
            public MinMaxCurve gravityModifier { get => ps.mainD.gravityModifier; set => ps.mainD.gravityModifier = value; }
            public float gravityModifierMultiplier { get => ps.mainD.gravityModifierMultiplier; set => ps.mainD.gravityModifierMultiplier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.mainD.simulationSpace; set => ps.mainD.simulationSpace = value; }
            public Transform customSimulationSpace { get => ps.mainD.customSimulationSpace; set => ps.mainD.customSimulationSpace = value; }
            public float simulationSpeed { get => ps.mainD.simulationSpeed; set => ps.mainD.simulationSpeed = value; }
            public bool useUnscaledTime { get => ps.mainD.useUnscaledTime; set => ps.mainD.useUnscaledTime = value; }
            public ParticleSystemScalingMode scalingMode { get => ps.mainD.scalingMode; set => ps.mainD.scalingMode = value; }
            public bool playOnAwake { get => ps.mainD.playOnAwake; set => ps.mainD.playOnAwake = value; }
            public int maxParticles { get => ps.mainD.maxParticles; set => ps.mainD.maxParticles = value; }
            public ParticleSystemEmitterVelocityMode emitterVelocityMode { get => ps.mainD.emitterVelocityMode; set => ps.mainD.emitterVelocityMode = value; }
            public ParticleSystemStopAction stopAction { get => ps.mainD.stopAction; set => ps.mainD.stopAction = value; }
            public ParticleSystemRingBufferMode ringBufferMode { get => ps.mainD.ringBufferMode; set => ps.mainD.ringBufferMode = value; }
            public Vector2 ringBufferLoopRange { get => ps.mainD.ringBufferLoopRange; set => ps.mainD.ringBufferLoopRange = value; }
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
            public float rateOverTimeMultiplier { get => ps.emissionD.rateOverTimeMultiplier; set => ps.emissionD.rateOverTimeMultiplier = value; }
            public MinMaxCurve rateOverDistance { get => ps.emissionD.rateOverDistance; set => ps.emissionD.rateOverDistance = value; }
            public float rateOverDistanceMultiplier { get => ps.emissionD.rateOverDistanceMultiplier; set => ps.emissionD.rateOverDistanceMultiplier = value; }
        }

        internal struct ShapeData
        {
            public bool enabled;
            public ParticleSystemShapeType shapeType;
            public float randomDirectionAmount;
            public float sphericalDirectionAmount;
            public float randomPositionAmount;
            public bool alignToDirection;
            public float radius;
            public ParticleSystemShapeMultiModeValue radiusMode;
            public float radiusSpread;
            public MinMaxCurve radiusSpeed;
            public float radiusSpeedMultiplier;
            public float radiusThickness;
            public float angle;
            public float length;
            public Vector3 boxThickness;
            public ParticleSystemMeshShapeType meshShapeType;
            public Mesh mesh;
            public MeshRenderer meshRenderer;
            public SkinnedMeshRenderer skinnedMeshRenderer;
            public Sprite sprite;
            public SpriteRenderer spriteRenderer;
            public bool useMeshMaterialIndex;
            public int meshMaterialIndex;
            public bool useMeshColors;
            public float normalOffset;
            public ParticleSystemShapeMultiModeValue meshSpawnMode;
            public float meshSpawnSpread;
            public float arc;
            public ParticleSystemShapeMultiModeValue arcMode;
            public float arcSpread;
            public MinMaxCurve arcSpeed;
            public float arcSpeedMultiplier;
            public float donutRadius;
            public Vector3 position;
            public Vector3 rotation;
            public Vector3 scale;
            public Texture2D texture;
            public float textureClipThreshold;
            public bool textureColorAffectsParticles;
            public bool textureAlphaAffectsParticles;
            public bool textureBilinearFiltering;
            public int textureUVChannel;
            public static ShapeData Default()
            {
                var d = new ShapeData();
                d.enabled = true;
                d.shapeType = ParticleSystemShapeType.Cone;
                d.radius = 1f;
                d.radiusSpeedMultiplier = 1f;
                d.radiusThickness = 1f;
                d.angle = 25f;
                d.length = 5f;
                d.useMeshColors = true;
                d.arc = 360f;
                d.arcSpeedMultiplier = 1f;
                d.donutRadius = 0.2f;
                d.scale = Vector3.one;
                d.textureColorAffectsParticles = true;
                d.textureAlphaAffectsParticles = true;
                return d;
            }
        }

        public partial struct ShapeModule
        {
            internal readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.shapeD.enabled; set => ps.shapeD.enabled = value; }
            public ParticleSystemShapeType shapeType { get => ps.shapeD.shapeType; set => ps.shapeD.shapeType = value; }
            public float randomDirectionAmount { get => ps.shapeD.randomDirectionAmount; set => ps.shapeD.randomDirectionAmount = value; }
            public float sphericalDirectionAmount { get => ps.shapeD.sphericalDirectionAmount; set => ps.shapeD.sphericalDirectionAmount = value; }
            public float randomPositionAmount { get => ps.shapeD.randomPositionAmount; set => ps.shapeD.randomPositionAmount = value; }
            public bool alignToDirection { get => ps.shapeD.alignToDirection; set => ps.shapeD.alignToDirection = value; }
            public float radius { get => ps.shapeD.radius; set => ps.shapeD.radius = value; }
            public ParticleSystemShapeMultiModeValue radiusMode { get => ps.shapeD.radiusMode; set => ps.shapeD.radiusMode = value; }
            public float radiusSpread { get => ps.shapeD.radiusSpread; set => ps.shapeD.radiusSpread = value; }
            public MinMaxCurve radiusSpeed { get => ps.shapeD.radiusSpeed; set => ps.shapeD.radiusSpeed = value; }
            public float radiusSpeedMultiplier { get => ps.shapeD.radiusSpeedMultiplier; set => ps.shapeD.radiusSpeedMultiplier = value; }
            public float radiusThickness { get => ps.shapeD.radiusThickness; set => ps.shapeD.radiusThickness = value; }
            public float angle { get => ps.shapeD.angle; set => ps.shapeD.angle = value; }
            public float length { get => ps.shapeD.length; set => ps.shapeD.length = value; }
            public Vector3 boxThickness { get => ps.shapeD.boxThickness; set => ps.shapeD.boxThickness = value; }
            public ParticleSystemMeshShapeType meshShapeType { get => ps.shapeD.meshShapeType; set => ps.shapeD.meshShapeType = value; }
            public Mesh mesh { get => ps.shapeD.mesh; set => ps.shapeD.mesh = value; }
            public MeshRenderer meshRenderer { get => ps.shapeD.meshRenderer; set => ps.shapeD.meshRenderer = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => ps.shapeD.skinnedMeshRenderer; set => ps.shapeD.skinnedMeshRenderer = value; }
            public Sprite sprite { get => ps.shapeD.sprite; set => ps.shapeD.sprite = value; }
            public SpriteRenderer spriteRenderer { get => ps.shapeD.spriteRenderer; set => ps.shapeD.spriteRenderer = value; }
            public bool useMeshMaterialIndex { get => ps.shapeD.useMeshMaterialIndex; set => ps.shapeD.useMeshMaterialIndex = value; }
            public int meshMaterialIndex { get => ps.shapeD.meshMaterialIndex; set => ps.shapeD.meshMaterialIndex = value; }
            public bool useMeshColors { get => ps.shapeD.useMeshColors; set => ps.shapeD.useMeshColors = value; }
            public float normalOffset { get => ps.shapeD.normalOffset; set => ps.shapeD.normalOffset = value; }
            public ParticleSystemShapeMultiModeValue meshSpawnMode { get => ps.shapeD.meshSpawnMode; set => ps.shapeD.meshSpawnMode = value; }
            public float meshSpawnSpread { get => ps.shapeD.meshSpawnSpread; set => ps.shapeD.meshSpawnSpread = value; }
            public float arc { get => ps.shapeD.arc; set => ps.shapeD.arc = value; }
            public ParticleSystemShapeMultiModeValue arcMode { get => ps.shapeD.arcMode; set => ps.shapeD.arcMode = value; }
            public float arcSpread { get => ps.shapeD.arcSpread; set => ps.shapeD.arcSpread = value; }
            public MinMaxCurve arcSpeed { get => ps.shapeD.arcSpeed; set => ps.shapeD.arcSpeed = value; }
            public float arcSpeedMultiplier { get => ps.shapeD.arcSpeedMultiplier; set => ps.shapeD.arcSpeedMultiplier = value; }
            public float donutRadius { get => ps.shapeD.donutRadius; set => ps.shapeD.donutRadius = value; }
            public Vector3 position { get => ps.shapeD.position; set => ps.shapeD.position = value; }
            public Vector3 rotation { get => ps.shapeD.rotation; set => ps.shapeD.rotation = value; }
            public Vector3 scale { get => ps.shapeD.scale; set => ps.shapeD.scale = value; }
            public Texture2D texture { get => ps.shapeD.texture; set => ps.shapeD.texture = value; }
            public float textureClipThreshold { get => ps.shapeD.textureClipThreshold; set => ps.shapeD.textureClipThreshold = value; }
            public bool textureColorAffectsParticles { get => ps.shapeD.textureColorAffectsParticles; set => ps.shapeD.textureColorAffectsParticles = value; }
            public bool textureAlphaAffectsParticles { get => ps.shapeD.textureAlphaAffectsParticles; set => ps.shapeD.textureAlphaAffectsParticles = value; }
            public bool textureBilinearFiltering { get => ps.shapeD.textureBilinearFiltering; set => ps.shapeD.textureBilinearFiltering = value; }
            public int textureUVChannel { get => ps.shapeD.textureUVChannel; set => ps.shapeD.textureUVChannel = value; }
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
            public MinMaxCurve orbitalX;
            public MinMaxCurve orbitalY;
            public MinMaxCurve orbitalZ;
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
            public float xMultiplier { get => ps.velocityD.xMultiplier; set => ps.velocityD.xMultiplier = value; }
            public float yMultiplier { get => ps.velocityD.yMultiplier; set => ps.velocityD.yMultiplier = value; }
            public float zMultiplier { get => ps.velocityD.zMultiplier; set => ps.velocityD.zMultiplier = value; }
            public MinMaxCurve orbitalX { get => ps.velocityD.orbitalX; set => ps.velocityD.orbitalX = value; }
            public MinMaxCurve orbitalY { get => ps.velocityD.orbitalY; set => ps.velocityD.orbitalY = value; }
            public MinMaxCurve orbitalZ { get => ps.velocityD.orbitalZ; set => ps.velocityD.orbitalZ = value; }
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
            public MinMaxCurve limitX;
            public float limitXMultiplier;
            public MinMaxCurve limitY;
            public float limitYMultiplier;
            public MinMaxCurve limitZ;
            public float limitZMultiplier;
            public MinMaxCurve limit;
            public float limitMultiplier;
            public float dampen;
            public bool separateAxes;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve drag;
            public float dragMultiplier;
            public bool multiplyDragByParticleSize;
            public bool multiplyDragByParticleVelocity;
            public static LimitVelocityOverLifetimeData Default()
            {
                var d = new LimitVelocityOverLifetimeData();
                d.limitX = 1f;
                d.limitXMultiplier = 1f;
                d.limitY = 1f;
                d.limitYMultiplier = 1f;
                d.limitZ = 1f;
                d.limitZMultiplier = 1f;
                d.limit = 1f;
                d.limitMultiplier = 1f;
                d.dragMultiplier = 1f;
                d.multiplyDragByParticleSize = true;
                d.multiplyDragByParticleVelocity = true;
                return d;
            }
        }

        public partial struct LimitVelocityOverLifetimeModule
        {
            internal readonly ParticleSystem ps;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.limitD.enabled; set => ps.limitD.enabled = value; }
            public MinMaxCurve limitX { get => ps.limitD.limitX; set => ps.limitD.limitX = value; }
            public float limitXMultiplier { get => ps.limitD.limitXMultiplier; set => ps.limitD.limitXMultiplier = value; }
            public MinMaxCurve limitY { get => ps.limitD.limitY; set => ps.limitD.limitY = value; }
            public float limitYMultiplier { get => ps.limitD.limitYMultiplier; set => ps.limitD.limitYMultiplier = value; }
            public MinMaxCurve limitZ { get => ps.limitD.limitZ; set => ps.limitD.limitZ = value; }
            public float limitZMultiplier { get => ps.limitD.limitZMultiplier; set => ps.limitD.limitZMultiplier = value; }
            public MinMaxCurve limit { get => ps.limitD.limit; set => ps.limitD.limit = value; }
            public float limitMultiplier { get => ps.limitD.limitMultiplier; set => ps.limitD.limitMultiplier = value; }
            public float dampen { get => ps.limitD.dampen; set => ps.limitD.dampen = value; }
            public bool separateAxes { get => ps.limitD.separateAxes; set => ps.limitD.separateAxes = value; }
            public ParticleSystemSimulationSpace space { get => ps.limitD.space; set => ps.limitD.space = value; }
            public MinMaxCurve drag { get => ps.limitD.drag; set => ps.limitD.drag = value; }
            public float dragMultiplier { get => ps.limitD.dragMultiplier; set => ps.limitD.dragMultiplier = value; }
            public bool multiplyDragByParticleSize { get => ps.limitD.multiplyDragByParticleSize; set => ps.limitD.multiplyDragByParticleSize = value; }
            public bool multiplyDragByParticleVelocity { get => ps.limitD.multiplyDragByParticleVelocity; set => ps.limitD.multiplyDragByParticleVelocity = value; }
        }

        internal struct InheritVelocityData
        {
            public bool enabled;
            public ParticleSystemInheritVelocityMode mode;
            public MinMaxCurve curve;
            public float curveMultiplier;
            public static InheritVelocityData Default()
            {
                var d = new InheritVelocityData();
                d.curveMultiplier = 1f;
                return d;
            }
        }

        public partial struct InheritVelocityModule
        {
            internal readonly ParticleSystem ps;
            internal InheritVelocityModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.inheritD.enabled; set => ps.inheritD.enabled = value; }
            public ParticleSystemInheritVelocityMode mode { get => ps.inheritD.mode; set => ps.inheritD.mode = value; }
            public MinMaxCurve curve { get => ps.inheritD.curve; set => ps.inheritD.curve = value; }
            public float curveMultiplier { get => ps.inheritD.curveMultiplier; set => ps.inheritD.curveMultiplier = value; }
        }

        internal struct ForceOverLifetimeData
        {
            public bool enabled;
            public MinMaxCurve x;
            public MinMaxCurve y;
            public MinMaxCurve z;
            public float xMultiplier;
            public float yMultiplier;
            public float zMultiplier;
            public ParticleSystemSimulationSpace space;
            public bool randomized;
            public static ForceOverLifetimeData Default()
            {
                var d = new ForceOverLifetimeData();
                d.xMultiplier = 1f;
                d.yMultiplier = 1f;
                d.zMultiplier = 1f;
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
            public float xMultiplier { get => ps.forceD.xMultiplier; set => ps.forceD.xMultiplier = value; }
            public float yMultiplier { get => ps.forceD.yMultiplier; set => ps.forceD.yMultiplier = value; }
            public float zMultiplier { get => ps.forceD.zMultiplier; set => ps.forceD.zMultiplier = value; }
            public ParticleSystemSimulationSpace space { get => ps.forceD.space; set => ps.forceD.space = value; }
            public bool randomized { get => ps.forceD.randomized; set => ps.forceD.randomized = value; }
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
            public Vector2 range;
            public static ColorBySpeedData Default()
            {
                var d = new ColorBySpeedData();
                d.color = Color.white;
                d.range = new Vector2(0f, 1f);
                return d;
            }
        }

        public partial struct ColorBySpeedModule
        {
            internal readonly ParticleSystem ps;
            internal ColorBySpeedModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.colorSpeedD.enabled; set => ps.colorSpeedD.enabled = value; }
            public MinMaxGradient color { get => ps.colorSpeedD.color; set => ps.colorSpeedD.color = value; }
            public Vector2 range { get => ps.colorSpeedD.range; set => ps.colorSpeedD.range = value; }
        }

        internal struct SizeOverLifetimeData
        {
            public bool enabled;
            public MinMaxCurve size;
            public float sizeMultiplier;
            public MinMaxCurve x;
            public float xMultiplier;
            public MinMaxCurve y;
            public float yMultiplier;
            public MinMaxCurve z;
            public float zMultiplier;
            public bool separateAxes;
            public static SizeOverLifetimeData Default()
            {
                var d = new SizeOverLifetimeData();
                d.size = 1f;
                d.sizeMultiplier = 1f;
                d.x = 1f;
                d.xMultiplier = 1f;
                d.y = 1f;
                d.yMultiplier = 1f;
                d.z = 1f;
                d.zMultiplier = 1f;
                return d;
            }
        }

        public partial struct SizeOverLifetimeModule
        {
            internal readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.sizeLifeD.enabled; set => ps.sizeLifeD.enabled = value; }
            public MinMaxCurve size { get => ps.sizeLifeD.size; set => ps.sizeLifeD.size = value; }
            public float sizeMultiplier { get => ps.sizeLifeD.sizeMultiplier; set => ps.sizeLifeD.sizeMultiplier = value; }
            public MinMaxCurve x { get => ps.sizeLifeD.x; set => ps.sizeLifeD.x = value; }
            public float xMultiplier { get => ps.sizeLifeD.xMultiplier; set => ps.sizeLifeD.xMultiplier = value; }
            public MinMaxCurve y { get => ps.sizeLifeD.y; set => ps.sizeLifeD.y = value; }
            public float yMultiplier { get => ps.sizeLifeD.yMultiplier; set => ps.sizeLifeD.yMultiplier = value; }
            public MinMaxCurve z { get => ps.sizeLifeD.z; set => ps.sizeLifeD.z = value; }
            public float zMultiplier { get => ps.sizeLifeD.zMultiplier; set => ps.sizeLifeD.zMultiplier = value; }
            public bool separateAxes { get => ps.sizeLifeD.separateAxes; set => ps.sizeLifeD.separateAxes = value; }
        }

        internal struct SizeBySpeedData
        {
            public bool enabled;
            public MinMaxCurve size;
            public float sizeMultiplier;
            public MinMaxCurve x;
            public float xMultiplier;
            public MinMaxCurve y;
            public float yMultiplier;
            public MinMaxCurve z;
            public float zMultiplier;
            public bool separateAxes;
            public Vector2 range;
            public static SizeBySpeedData Default()
            {
                var d = new SizeBySpeedData();
                d.size = 1f;
                d.sizeMultiplier = 1f;
                d.x = 1f;
                d.xMultiplier = 1f;
                d.y = 1f;
                d.yMultiplier = 1f;
                d.z = 1f;
                d.zMultiplier = 1f;
                d.range = new Vector2(0f, 1f);
                return d;
            }
        }

        public partial struct SizeBySpeedModule
        {
            internal readonly ParticleSystem ps;
            internal SizeBySpeedModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.sizeSpeedD.enabled; set => ps.sizeSpeedD.enabled = value; }
            public MinMaxCurve size { get => ps.sizeSpeedD.size; set => ps.sizeSpeedD.size = value; }
            public float sizeMultiplier { get => ps.sizeSpeedD.sizeMultiplier; set => ps.sizeSpeedD.sizeMultiplier = value; }
            public MinMaxCurve x { get => ps.sizeSpeedD.x; set => ps.sizeSpeedD.x = value; }
            public float xMultiplier { get => ps.sizeSpeedD.xMultiplier; set => ps.sizeSpeedD.xMultiplier = value; }
            public MinMaxCurve y { get => ps.sizeSpeedD.y; set => ps.sizeSpeedD.y = value; }
            public float yMultiplier { get => ps.sizeSpeedD.yMultiplier; set => ps.sizeSpeedD.yMultiplier = value; }
            public MinMaxCurve z { get => ps.sizeSpeedD.z; set => ps.sizeSpeedD.z = value; }
            public float zMultiplier { get => ps.sizeSpeedD.zMultiplier; set => ps.sizeSpeedD.zMultiplier = value; }
            public bool separateAxes { get => ps.sizeSpeedD.separateAxes; set => ps.sizeSpeedD.separateAxes = value; }
            public Vector2 range { get => ps.sizeSpeedD.range; set => ps.sizeSpeedD.range = value; }
        }

        internal struct RotationOverLifetimeData
        {
            public bool enabled;
            public MinMaxCurve x;
            public float xMultiplier;
            public MinMaxCurve y;
            public float yMultiplier;
            public MinMaxCurve z;
            public float zMultiplier;
            public bool separateAxes;
            public static RotationOverLifetimeData Default()
            {
                var d = new RotationOverLifetimeData();
                d.xMultiplier = 1f;
                d.yMultiplier = 1f;
                d.zMultiplier = 1f;
                return d;
            }
        }

        public partial struct RotationOverLifetimeModule
        {
            internal readonly ParticleSystem ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.rotLifeD.enabled; set => ps.rotLifeD.enabled = value; }
            public MinMaxCurve x { get => ps.rotLifeD.x; set => ps.rotLifeD.x = value; }
            public float xMultiplier { get => ps.rotLifeD.xMultiplier; set => ps.rotLifeD.xMultiplier = value; }
            public MinMaxCurve y { get => ps.rotLifeD.y; set => ps.rotLifeD.y = value; }
            public float yMultiplier { get => ps.rotLifeD.yMultiplier; set => ps.rotLifeD.yMultiplier = value; }
            public MinMaxCurve z { get => ps.rotLifeD.z; set => ps.rotLifeD.z = value; }
            public float zMultiplier { get => ps.rotLifeD.zMultiplier; set => ps.rotLifeD.zMultiplier = value; }
            public bool separateAxes { get => ps.rotLifeD.separateAxes; set => ps.rotLifeD.separateAxes = value; }
        }

        internal struct RotationBySpeedData
        {
            public bool enabled;
            public MinMaxCurve x;
            public float xMultiplier;
            public MinMaxCurve y;
            public float yMultiplier;
            public MinMaxCurve z;
            public float zMultiplier;
            public bool separateAxes;
            public Vector2 range;
            public static RotationBySpeedData Default()
            {
                var d = new RotationBySpeedData();
                d.xMultiplier = 1f;
                d.yMultiplier = 1f;
                d.zMultiplier = 1f;
                d.range = new Vector2(0f, 1f);
                return d;
            }
        }

        public partial struct RotationBySpeedModule
        {
            internal readonly ParticleSystem ps;
            internal RotationBySpeedModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.rotSpeedD.enabled; set => ps.rotSpeedD.enabled = value; }
            public MinMaxCurve x { get => ps.rotSpeedD.x; set => ps.rotSpeedD.x = value; }
            public float xMultiplier { get => ps.rotSpeedD.xMultiplier; set => ps.rotSpeedD.xMultiplier = value; }
            public MinMaxCurve y { get => ps.rotSpeedD.y; set => ps.rotSpeedD.y = value; }
            public float yMultiplier { get => ps.rotSpeedD.yMultiplier; set => ps.rotSpeedD.yMultiplier = value; }
            public MinMaxCurve z { get => ps.rotSpeedD.z; set => ps.rotSpeedD.z = value; }
            public float zMultiplier { get => ps.rotSpeedD.zMultiplier; set => ps.rotSpeedD.zMultiplier = value; }
            public bool separateAxes { get => ps.rotSpeedD.separateAxes; set => ps.rotSpeedD.separateAxes = value; }
            public Vector2 range { get => ps.rotSpeedD.range; set => ps.rotSpeedD.range = value; }
        }

        internal struct ExternalForcesData
        {
            public bool enabled;
            public float multiplier;
            public MinMaxCurve multiplierCurve;
            public LayerMask influenceMask;
            public static ExternalForcesData Default()
            {
                var d = new ExternalForcesData();
                d.multiplier = 1f;
                d.multiplierCurve = 1f;
                return d;
            }
        }

        public partial struct ExternalForcesModule
        {
            internal readonly ParticleSystem ps;
            internal ExternalForcesModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.externalD.enabled; set => ps.externalD.enabled = value; }
            public float multiplier { get => ps.externalD.multiplier; set => ps.externalD.multiplier = value; }
            public MinMaxCurve multiplierCurve { get => ps.externalD.multiplierCurve; set => ps.externalD.multiplierCurve = value; }
            public LayerMask influenceMask { get => ps.externalD.influenceMask; set => ps.externalD.influenceMask = value; }
        }

        internal struct NoiseData
        {
            public bool enabled;
            public bool separateAxes;
            public MinMaxCurve strength;
            public float strengthMultiplier;
            public MinMaxCurve strengthX;
            public float strengthXMultiplier;
            public MinMaxCurve strengthY;
            public float strengthYMultiplier;
            public MinMaxCurve strengthZ;
            public float strengthZMultiplier;
            public float frequency;
            public bool damping;
            public int octaveCount;
            public float octaveMultiplier;
            public float octaveScale;
            public ParticleSystemNoiseQuality quality;
            public MinMaxCurve scrollSpeed;
            public float scrollSpeedMultiplier;
            public bool remapEnabled;
            public MinMaxCurve remap;
            public float remapMultiplier;
            public MinMaxCurve remapX;
            public float remapXMultiplier;
            public MinMaxCurve remapY;
            public float remapYMultiplier;
            public MinMaxCurve remapZ;
            public float remapZMultiplier;
            public MinMaxCurve positionAmount;
            public MinMaxCurve rotationAmount;
            public MinMaxCurve sizeAmount;
            public static NoiseData Default()
            {
                var d = new NoiseData();
                d.strength = 1f;
                d.strengthMultiplier = 1f;
                d.strengthX = 1f;
                d.strengthXMultiplier = 1f;
                d.strengthY = 1f;
                d.strengthYMultiplier = 1f;
                d.strengthZ = 1f;
                d.strengthZMultiplier = 1f;
                d.frequency = 0.5f;
                d.damping = true;
                d.octaveCount = 1;
                d.octaveMultiplier = 0.5f;
                d.octaveScale = 2f;
                d.quality = ParticleSystemNoiseQuality.High;
                d.scrollSpeedMultiplier = 1f;
                d.remapMultiplier = 1f;
                d.remapXMultiplier = 1f;
                d.remapYMultiplier = 1f;
                d.remapZMultiplier = 1f;
                d.positionAmount = 1f;
                return d;
            }
        }

        public partial struct NoiseModule
        {
            internal readonly ParticleSystem ps;
            internal NoiseModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.noiseD.enabled; set => ps.noiseD.enabled = value; }
            public bool separateAxes { get => ps.noiseD.separateAxes; set => ps.noiseD.separateAxes = value; }
            public MinMaxCurve strength { get => ps.noiseD.strength; set => ps.noiseD.strength = value; }
            public float strengthMultiplier { get => ps.noiseD.strengthMultiplier; set => ps.noiseD.strengthMultiplier = value; }
            public MinMaxCurve strengthX { get => ps.noiseD.strengthX; set => ps.noiseD.strengthX = value; }
            public float strengthXMultiplier { get => ps.noiseD.strengthXMultiplier; set => ps.noiseD.strengthXMultiplier = value; }
            public MinMaxCurve strengthY { get => ps.noiseD.strengthY; set => ps.noiseD.strengthY = value; }
            public float strengthYMultiplier { get => ps.noiseD.strengthYMultiplier; set => ps.noiseD.strengthYMultiplier = value; }
            public MinMaxCurve strengthZ { get => ps.noiseD.strengthZ; set => ps.noiseD.strengthZ = value; }
            public float strengthZMultiplier { get => ps.noiseD.strengthZMultiplier; set => ps.noiseD.strengthZMultiplier = value; }
            public float frequency { get => ps.noiseD.frequency; set => ps.noiseD.frequency = value; }
            public bool damping { get => ps.noiseD.damping; set => ps.noiseD.damping = value; }
            public int octaveCount { get => ps.noiseD.octaveCount; set => ps.noiseD.octaveCount = value; }
            public float octaveMultiplier { get => ps.noiseD.octaveMultiplier; set => ps.noiseD.octaveMultiplier = value; }
            public float octaveScale { get => ps.noiseD.octaveScale; set => ps.noiseD.octaveScale = value; }
            public ParticleSystemNoiseQuality quality { get => ps.noiseD.quality; set => ps.noiseD.quality = value; }
            public MinMaxCurve scrollSpeed { get => ps.noiseD.scrollSpeed; set => ps.noiseD.scrollSpeed = value; }
            public float scrollSpeedMultiplier { get => ps.noiseD.scrollSpeedMultiplier; set => ps.noiseD.scrollSpeedMultiplier = value; }
            public bool remapEnabled { get => ps.noiseD.remapEnabled; set => ps.noiseD.remapEnabled = value; }
            public MinMaxCurve remap { get => ps.noiseD.remap; set => ps.noiseD.remap = value; }
            public float remapMultiplier { get => ps.noiseD.remapMultiplier; set => ps.noiseD.remapMultiplier = value; }
            public MinMaxCurve remapX { get => ps.noiseD.remapX; set => ps.noiseD.remapX = value; }
            public float remapXMultiplier { get => ps.noiseD.remapXMultiplier; set => ps.noiseD.remapXMultiplier = value; }
            public MinMaxCurve remapY { get => ps.noiseD.remapY; set => ps.noiseD.remapY = value; }
            public float remapYMultiplier { get => ps.noiseD.remapYMultiplier; set => ps.noiseD.remapYMultiplier = value; }
            public MinMaxCurve remapZ { get => ps.noiseD.remapZ; set => ps.noiseD.remapZ = value; }
            public float remapZMultiplier { get => ps.noiseD.remapZMultiplier; set => ps.noiseD.remapZMultiplier = value; }
            public MinMaxCurve positionAmount { get => ps.noiseD.positionAmount; set => ps.noiseD.positionAmount = value; }
            public MinMaxCurve rotationAmount { get => ps.noiseD.rotationAmount; set => ps.noiseD.rotationAmount = value; }
            public MinMaxCurve sizeAmount { get => ps.noiseD.sizeAmount; set => ps.noiseD.sizeAmount = value; }
        }

        internal struct CollisionData
        {
            public bool enabled;
            public ParticleSystemCollisionType type;
            public ParticleSystemCollisionMode mode;
            public MinMaxCurve dampen;
            public float dampenMultiplier;
            public MinMaxCurve bounce;
            public float bounceMultiplier;
            public MinMaxCurve lifetimeLoss;
            public float lifetimeLossMultiplier;
            public float minKillSpeed;
            public float maxKillSpeed;
            public LayerMask collidesWith;
            public bool enableDynamicColliders;
            public int maxCollisionShapes;
            public ParticleSystemCollisionQuality quality;
            public float voxelSize;
            public float radiusScale;
            public bool sendCollisionMessages;
            public float colliderForce;
            public bool multiplyColliderForceByCollisionAngle;
            public bool multiplyColliderForceByParticleSpeed;
            public bool multiplyColliderForceByParticleSize;
            public static CollisionData Default()
            {
                var d = new CollisionData();
                d.dampenMultiplier = 1f;
                d.bounce = 1f;
                d.bounceMultiplier = 1f;
                d.lifetimeLossMultiplier = 1f;
                d.maxKillSpeed = 10000f;
                d.enableDynamicColliders = true;
                d.maxCollisionShapes = 256;
                d.voxelSize = 0.5f;
                d.radiusScale = 1f;
                d.multiplyColliderForceByCollisionAngle = true;
                return d;
            }
        }

        public partial struct CollisionModule
        {
            internal readonly ParticleSystem ps;
            internal CollisionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.collisionD.enabled; set => ps.collisionD.enabled = value; }
            public ParticleSystemCollisionType type { get => ps.collisionD.type; set => ps.collisionD.type = value; }
            public ParticleSystemCollisionMode mode { get => ps.collisionD.mode; set => ps.collisionD.mode = value; }
            public MinMaxCurve dampen { get => ps.collisionD.dampen; set => ps.collisionD.dampen = value; }
            public float dampenMultiplier { get => ps.collisionD.dampenMultiplier; set => ps.collisionD.dampenMultiplier = value; }
            public MinMaxCurve bounce { get => ps.collisionD.bounce; set => ps.collisionD.bounce = value; }
            public float bounceMultiplier { get => ps.collisionD.bounceMultiplier; set => ps.collisionD.bounceMultiplier = value; }
            public MinMaxCurve lifetimeLoss { get => ps.collisionD.lifetimeLoss; set => ps.collisionD.lifetimeLoss = value; }
            public float lifetimeLossMultiplier { get => ps.collisionD.lifetimeLossMultiplier; set => ps.collisionD.lifetimeLossMultiplier = value; }
            public float minKillSpeed { get => ps.collisionD.minKillSpeed; set => ps.collisionD.minKillSpeed = value; }
            public float maxKillSpeed { get => ps.collisionD.maxKillSpeed; set => ps.collisionD.maxKillSpeed = value; }
            public LayerMask collidesWith { get => ps.collisionD.collidesWith; set => ps.collisionD.collidesWith = value; }
            public bool enableDynamicColliders { get => ps.collisionD.enableDynamicColliders; set => ps.collisionD.enableDynamicColliders = value; }
            public int maxCollisionShapes { get => ps.collisionD.maxCollisionShapes; set => ps.collisionD.maxCollisionShapes = value; }
            public ParticleSystemCollisionQuality quality { get => ps.collisionD.quality; set => ps.collisionD.quality = value; }
            public float voxelSize { get => ps.collisionD.voxelSize; set => ps.collisionD.voxelSize = value; }
            public float radiusScale { get => ps.collisionD.radiusScale; set => ps.collisionD.radiusScale = value; }
            public bool sendCollisionMessages { get => ps.collisionD.sendCollisionMessages; set => ps.collisionD.sendCollisionMessages = value; }
            public float colliderForce { get => ps.collisionD.colliderForce; set => ps.collisionD.colliderForce = value; }
            public bool multiplyColliderForceByCollisionAngle { get => ps.collisionD.multiplyColliderForceByCollisionAngle; set => ps.collisionD.multiplyColliderForceByCollisionAngle = value; }
            public bool multiplyColliderForceByParticleSpeed { get => ps.collisionD.multiplyColliderForceByParticleSpeed; set => ps.collisionD.multiplyColliderForceByParticleSpeed = value; }
            public bool multiplyColliderForceByParticleSize { get => ps.collisionD.multiplyColliderForceByParticleSize; set => ps.collisionD.multiplyColliderForceByParticleSize = value; }
        }

        internal struct TriggerData
        {
            public bool enabled;
            public ParticleSystemOverlapAction inside;
            public ParticleSystemOverlapAction outside;
            public ParticleSystemOverlapAction enter;
            public ParticleSystemOverlapAction exit;
            public float radiusScale;
            public static TriggerData Default()
            {
                var d = new TriggerData();
                d.radiusScale = 1f;
                return d;
            }
        }

        public partial struct TriggerModule
        {
            internal readonly ParticleSystem ps;
            internal TriggerModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.triggerD.enabled; set => ps.triggerD.enabled = value; }
            public ParticleSystemOverlapAction inside { get => ps.triggerD.inside; set => ps.triggerD.inside = value; }
            public ParticleSystemOverlapAction outside { get => ps.triggerD.outside; set => ps.triggerD.outside = value; }
            public ParticleSystemOverlapAction enter { get => ps.triggerD.enter; set => ps.triggerD.enter = value; }
            public ParticleSystemOverlapAction exit { get => ps.triggerD.exit; set => ps.triggerD.exit = value; }
            public float radiusScale { get => ps.triggerD.radiusScale; set => ps.triggerD.radiusScale = value; }
        }

        internal struct TextureSheetAnimationData
        {
            public bool enabled;
            public ParticleSystemAnimationMode mode;
            public ParticleSystemAnimationTimeMode timeMode;
            public float fps;
            public int numTilesX;
            public int numTilesY;
            public ParticleSystemAnimationType animation;
            public ParticleSystemAnimationRowMode rowMode;
            public MinMaxCurve frameOverTime;
            public float frameOverTimeMultiplier;
            public MinMaxCurve startFrame;
            public float startFrameMultiplier;
            public int cycleCount;
            public int rowIndex;
            public UVChannelFlags uvChannelMask;
            public Vector2 speedRange;
            public static TextureSheetAnimationData Default()
            {
                var d = new TextureSheetAnimationData();
                d.fps = 30f;
                d.numTilesX = 1;
                d.numTilesY = 1;
                d.frameOverTimeMultiplier = 1f;
                d.startFrameMultiplier = 1f;
                d.cycleCount = 1;
                d.uvChannelMask = (UVChannelFlags)(-1);
                d.speedRange = new Vector2(0f, 1f);
                return d;
            }
        }

        public partial struct TextureSheetAnimationModule
        {
            internal readonly ParticleSystem ps;
            internal TextureSheetAnimationModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.sheetD.enabled; set => ps.sheetD.enabled = value; }
            public ParticleSystemAnimationMode mode { get => ps.sheetD.mode; set => ps.sheetD.mode = value; }
            public ParticleSystemAnimationTimeMode timeMode { get => ps.sheetD.timeMode; set => ps.sheetD.timeMode = value; }
            public float fps { get => ps.sheetD.fps; set => ps.sheetD.fps = value; }
            public int numTilesX { get => ps.sheetD.numTilesX; set => ps.sheetD.numTilesX = value; }
            public int numTilesY { get => ps.sheetD.numTilesY; set => ps.sheetD.numTilesY = value; }
            public ParticleSystemAnimationType animation { get => ps.sheetD.animation; set => ps.sheetD.animation = value; }
            public ParticleSystemAnimationRowMode rowMode { get => ps.sheetD.rowMode; set => ps.sheetD.rowMode = value; }
            public MinMaxCurve frameOverTime { get => ps.sheetD.frameOverTime; set => ps.sheetD.frameOverTime = value; }
            public float frameOverTimeMultiplier { get => ps.sheetD.frameOverTimeMultiplier; set => ps.sheetD.frameOverTimeMultiplier = value; }
            public MinMaxCurve startFrame { get => ps.sheetD.startFrame; set => ps.sheetD.startFrame = value; }
            public float startFrameMultiplier { get => ps.sheetD.startFrameMultiplier; set => ps.sheetD.startFrameMultiplier = value; }
            public int cycleCount { get => ps.sheetD.cycleCount; set => ps.sheetD.cycleCount = value; }
            public int rowIndex { get => ps.sheetD.rowIndex; set => ps.sheetD.rowIndex = value; }
            public UVChannelFlags uvChannelMask { get => ps.sheetD.uvChannelMask; set => ps.sheetD.uvChannelMask = value; }
            public Vector2 speedRange { get => ps.sheetD.speedRange; set => ps.sheetD.speedRange = value; }
        }

        internal struct LightsData
        {
            public bool enabled;
            public float ratio;
            public bool useRandomDistribution;
            public Light light;
            public bool useParticleColor;
            public bool sizeAffectsRange;
            public bool alphaAffectsIntensity;
            public MinMaxCurve range;
            public float rangeMultiplier;
            public MinMaxCurve intensity;
            public float intensityMultiplier;
            public int maxLights;
            public static LightsData Default()
            {
                var d = new LightsData();
                d.useRandomDistribution = true;
                d.useParticleColor = true;
                d.sizeAffectsRange = true;
                d.alphaAffectsIntensity = true;
                d.range = 1f;
                d.rangeMultiplier = 1f;
                d.intensity = 1f;
                d.intensityMultiplier = 1f;
                d.maxLights = 20;
                return d;
            }
        }

        public partial struct LightsModule
        {
            internal readonly ParticleSystem ps;
            internal LightsModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.lightsD.enabled; set => ps.lightsD.enabled = value; }
            public float ratio { get => ps.lightsD.ratio; set => ps.lightsD.ratio = value; }
            public bool useRandomDistribution { get => ps.lightsD.useRandomDistribution; set => ps.lightsD.useRandomDistribution = value; }
            public Light light { get => ps.lightsD.light; set => ps.lightsD.light = value; }
            public bool useParticleColor { get => ps.lightsD.useParticleColor; set => ps.lightsD.useParticleColor = value; }
            public bool sizeAffectsRange { get => ps.lightsD.sizeAffectsRange; set => ps.lightsD.sizeAffectsRange = value; }
            public bool alphaAffectsIntensity { get => ps.lightsD.alphaAffectsIntensity; set => ps.lightsD.alphaAffectsIntensity = value; }
            public MinMaxCurve range { get => ps.lightsD.range; set => ps.lightsD.range = value; }
            public float rangeMultiplier { get => ps.lightsD.rangeMultiplier; set => ps.lightsD.rangeMultiplier = value; }
            public MinMaxCurve intensity { get => ps.lightsD.intensity; set => ps.lightsD.intensity = value; }
            public float intensityMultiplier { get => ps.lightsD.intensityMultiplier; set => ps.lightsD.intensityMultiplier = value; }
            public int maxLights { get => ps.lightsD.maxLights; set => ps.lightsD.maxLights = value; }
        }

        internal struct TrailData
        {
            public bool enabled;
            public ParticleSystemTrailMode mode;
            public float ratio;
            public MinMaxCurve lifetime;
            public float lifetimeMultiplier;
            public float minVertexDistance;
            public ParticleSystemTrailTextureMode textureMode;
            public bool worldSpace;
            public bool dieWithParticles;
            public bool sizeAffectsWidth;
            public bool sizeAffectsLifetime;
            public bool inheritParticleColor;
            public MinMaxGradient colorOverLifetime;
            public MinMaxCurve widthOverTrail;
            public float widthOverTrailMultiplier;
            public MinMaxGradient colorOverTrail;
            public bool generateLightingData;
            public int ribbonCount;
            public float shadowBias;
            public bool splitSubEmitterRibbons;
            public bool attachRibbonsToTransform;
            public static TrailData Default()
            {
                var d = new TrailData();
                d.ratio = 1f;
                d.lifetime = 1f;
                d.lifetimeMultiplier = 1f;
                d.minVertexDistance = 0.2f;
                d.dieWithParticles = true;
                d.sizeAffectsWidth = true;
                d.inheritParticleColor = true;
                d.colorOverLifetime = Color.white;
                d.widthOverTrail = 1f;
                d.widthOverTrailMultiplier = 1f;
                d.colorOverTrail = Color.white;
                d.ribbonCount = 1;
                d.shadowBias = 0.5f;
                return d;
            }
        }

        public partial struct TrailModule
        {
            internal readonly ParticleSystem ps;
            internal TrailModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.trailD.enabled; set => ps.trailD.enabled = value; }
            public ParticleSystemTrailMode mode { get => ps.trailD.mode; set => ps.trailD.mode = value; }
            public float ratio { get => ps.trailD.ratio; set => ps.trailD.ratio = value; }
            public MinMaxCurve lifetime { get => ps.trailD.lifetime; set => ps.trailD.lifetime = value; }
            public float lifetimeMultiplier { get => ps.trailD.lifetimeMultiplier; set => ps.trailD.lifetimeMultiplier = value; }
            public float minVertexDistance { get => ps.trailD.minVertexDistance; set => ps.trailD.minVertexDistance = value; }
            public ParticleSystemTrailTextureMode textureMode { get => ps.trailD.textureMode; set => ps.trailD.textureMode = value; }
            public bool worldSpace { get => ps.trailD.worldSpace; set => ps.trailD.worldSpace = value; }
            public bool dieWithParticles { get => ps.trailD.dieWithParticles; set => ps.trailD.dieWithParticles = value; }
            public bool sizeAffectsWidth { get => ps.trailD.sizeAffectsWidth; set => ps.trailD.sizeAffectsWidth = value; }
            public bool sizeAffectsLifetime { get => ps.trailD.sizeAffectsLifetime; set => ps.trailD.sizeAffectsLifetime = value; }
            public bool inheritParticleColor { get => ps.trailD.inheritParticleColor; set => ps.trailD.inheritParticleColor = value; }
            public MinMaxGradient colorOverLifetime { get => ps.trailD.colorOverLifetime; set => ps.trailD.colorOverLifetime = value; }
            public MinMaxCurve widthOverTrail { get => ps.trailD.widthOverTrail; set => ps.trailD.widthOverTrail = value; }
            public float widthOverTrailMultiplier { get => ps.trailD.widthOverTrailMultiplier; set => ps.trailD.widthOverTrailMultiplier = value; }
            public MinMaxGradient colorOverTrail { get => ps.trailD.colorOverTrail; set => ps.trailD.colorOverTrail = value; }
            public bool generateLightingData { get => ps.trailD.generateLightingData; set => ps.trailD.generateLightingData = value; }
            public int ribbonCount { get => ps.trailD.ribbonCount; set => ps.trailD.ribbonCount = value; }
            public float shadowBias { get => ps.trailD.shadowBias; set => ps.trailD.shadowBias = value; }
            public bool splitSubEmitterRibbons { get => ps.trailD.splitSubEmitterRibbons; set => ps.trailD.splitSubEmitterRibbons = value; }
            public bool attachRibbonsToTransform { get => ps.trailD.attachRibbonsToTransform; set => ps.trailD.attachRibbonsToTransform = value; }
        }

        internal struct CustomDataData
        {
            public bool enabled;
            public static CustomDataData Default()
            {
                var d = new CustomDataData();
                return d;
            }
        }

        public partial struct CustomDataModule
        {
            internal readonly ParticleSystem ps;
            internal CustomDataModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.customD.enabled; set => ps.customD.enabled = value; }
        }

        internal struct LifetimeByEmitterSpeedData
        {
            public bool enabled;
            public MinMaxCurve curve;
            public float curveMultiplier;
            public Vector2 range;
            public static LifetimeByEmitterSpeedData Default()
            {
                var d = new LifetimeByEmitterSpeedData();
                d.curve = 1f;
                d.curveMultiplier = 1f;
                d.range = new Vector2(0f, 1f);
                return d;
            }
        }

        public partial struct LifetimeByEmitterSpeedModule
        {
            internal readonly ParticleSystem ps;
            internal LifetimeByEmitterSpeedModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.lifeSpeedD.enabled; set => ps.lifeSpeedD.enabled = value; }
            public MinMaxCurve curve { get => ps.lifeSpeedD.curve; set => ps.lifeSpeedD.curve = value; }
            public float curveMultiplier { get => ps.lifeSpeedD.curveMultiplier; set => ps.lifeSpeedD.curveMultiplier = value; }
            public Vector2 range { get => ps.lifeSpeedD.range; set => ps.lifeSpeedD.range = value; }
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
        internal InheritVelocityData inheritD = InheritVelocityData.Default();
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule(this);
        internal ForceOverLifetimeData forceD = ForceOverLifetimeData.Default();
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        internal ColorOverLifetimeData colorLifeD = ColorOverLifetimeData.Default();
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        internal ColorBySpeedData colorSpeedD = ColorBySpeedData.Default();
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        internal SizeOverLifetimeData sizeLifeD = SizeOverLifetimeData.Default();
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        internal SizeBySpeedData sizeSpeedD = SizeBySpeedData.Default();
        public SizeBySpeedModule sizeBySpeed => new SizeBySpeedModule(this);
        internal RotationOverLifetimeData rotLifeD = RotationOverLifetimeData.Default();
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        internal RotationBySpeedData rotSpeedD = RotationBySpeedData.Default();
        public RotationBySpeedModule rotationBySpeed => new RotationBySpeedModule(this);
        internal ExternalForcesData externalD = ExternalForcesData.Default();
        public ExternalForcesModule externalForces => new ExternalForcesModule(this);
        internal NoiseData noiseD = NoiseData.Default();
        public NoiseModule noise => new NoiseModule(this);
        internal CollisionData collisionD = CollisionData.Default();
        public CollisionModule collision => new CollisionModule(this);
        internal TriggerData triggerD = TriggerData.Default();
        public TriggerModule trigger => new TriggerModule(this);
        internal TextureSheetAnimationData sheetD = TextureSheetAnimationData.Default();
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        internal LightsData lightsD = LightsData.Default();
        public LightsModule lights => new LightsModule(this);
        internal TrailData trailD = TrailData.Default();
        public TrailModule trails => new TrailModule(this);
        internal CustomDataData customD = CustomDataData.Default();
        public CustomDataModule customData => new CustomDataModule(this);
        internal LifetimeByEmitterSpeedData lifeSpeedD = LifetimeByEmitterSpeedData.Default();
        public LifetimeByEmitterSpeedModule lifetimeByEmitterSpeed => new LifetimeByEmitterSpeedModule(this);
    }
}
