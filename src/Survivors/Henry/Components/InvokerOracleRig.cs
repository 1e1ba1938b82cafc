/*
 * Retargets a 16-joint replacement skeleton onto a character's existing bones. Configure attaches
 * InvokerOracleRig and records the renderer's default bones and its foot support points. Swapping
 * the renderer's shared mesh to the oracle mesh switches modes. On first use, ApplyPose
 * instantiates the rig prefab and pairs each calibrated joint with a driver bone by name. Every
 * LateUpdate it then poses the oracle bones from those drivers and lifts the root so the lowest
 * foot point matches the driver skeleton's. InvokerOracleSockets runs afterwards and moves item
 * attachments, ChildLocator hand and muzzle entries, and face parts onto the posed joints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using R2API;

namespace EvriNia.Survivors.Henry.Components;

/// <summary>
/// This high execution order runs LateUpdate after scripts with the default order and before
/// InvokerOracleSockets (9997), which reads the joints posed here.
/// </summary>
[DefaultExecutionOrder(9991)]
public sealed class InvokerOracleRig : MonoBehaviour
{
    public SkinnedMeshRenderer skin;
    public Transform modelSpace;
    public Mesh oracleMesh;
    public GameObject rigPrefab;
    public TextAsset calibration;
    public Transform[] defaultBones;
    public Transform defaultRoot;
    public bool regentArms;

    /// <summary>
    /// Stays null until Initialize runs; ApplyPose uses that null as its lazy-initialisation check.
    /// </summary>
    Calibration data;
    /// <summary>
    /// sources, drivers, positions and deltas all share the index order of data.joints.
    /// </summary>
    Transform[] sources;
    Transform[] drivers;
    Transform[] oracleBones;
    Transform oracleRoot;
    Support[] sourceSoles;
    Support[] driverSoles;
    /// <summary>
    /// Serialized copies of driverSoles, so an instantiated clone can rebuild the non-serialized
    /// array in GetDriverSupports.
    /// </summary>
    [SerializeField] Transform[] driverSoleBones;
    [SerializeField] Vector3[] driverSolePoints;
    Vector3[] positions;
    Quaternion[] deltas;
    /// <summary>
    /// Holds the upper arm, lower arm and hand for the left side, then the right, as indices into
    /// data.joints. Array.FindIndex leaves -1 for any name it does not find.
    /// </summary>
    readonly int[] armIndices = new int[6];
    /// <summary>
    /// Records whether skin currently holds the oracle bones, so bone arrays are reassigned only on
    /// a mode change.
    /// </summary>
    bool selected;
    int chestIndex;

    public bool Selected => skin && skin.sharedMesh == oracleMesh;

    public Transform[] OracleBones => oracleBones;
    /// <summary>
    /// Gives the oracle foot points while the oracle mesh is shown, otherwise the default
    /// skeleton's.
    /// </summary>
    public Support[] CurrentBootSupports => Selected ? sourceSoles : GetDriverSupports();

    [Serializable]
    public class Joint
    {
        public string sourceName;
        public string driverName;
        public int parent;
        public Vector3 sourcePosition;
        public Vector3 driverPosition;
        public Quaternion sourceRotation;
        public Quaternion driverRotation;
        /// <summary>
        /// ApplyPose multiplies this in last, so it is the delta produced when a driver sits
        /// exactly at its calibrated rotation.
        /// </summary>
        public Quaternion neutralDelta;
    }

    [Serializable]
    public class Calibration
    {
        public Joint[] joints;
        public Vector3 facePosition;
    }

    [Serializable]
    public struct Support
    {
        public Transform bone;
        public Vector3 point;
    }

    /// <summary>
    /// Throws unless every input exists and the prefab's renderer has exactly 16 bones. Default
    /// bones and root are captured here, before any swap, so ApplyPose can restore them later.
    /// </summary>
    public static InvokerOracleRig Configure(SkinnedMeshRenderer renderer, Transform space, GameObject prefab, TextAsset json)
    {
        if (!renderer || !space || !prefab || !json) throw new InvalidOperationException("Missing Oracle rig inputs.");
        var source = prefab.GetComponentInChildren<SkinnedMeshRenderer>(true);
        if (!source || source.bones.Length != 16) throw new InvalidOperationException("Oracle model requires 16 fitted bones.");
        var rig = renderer.gameObject.AddComponent<InvokerOracleRig>();
        rig.skin = renderer;
        rig.modelSpace = space;
        rig.rigPrefab = prefab;
        rig.calibration = json;
        rig.oracleMesh = source.sharedMesh;
        rig.defaultBones = renderer.bones;
        rig.defaultRoot = renderer.rootBone;
        // For the mesh with this exact name, support points come from packaged data checked
        // against the mesh; any other mesh gets them derived from its own vertices.
        rig.driverSoles = renderer.sharedMesh.name == "meshInvokerArticulated" ? ReadDriverSupports(renderer) : CollectSupports(renderer);
        rig.driverSoleBones = new Transform[rig.driverSoles.Length];
        rig.driverSolePoints = new Vector3[rig.driverSoles.Length];
        for (var i = 0; i < rig.driverSoles.Length; i++)
        {
            rig.driverSoleBones[i] = rig.driverSoles[i].bone;
            rig.driverSolePoints[i] = rig.driverSoles[i].point;
        }
        return rig;
    }

    /// <summary>
    /// Rebuilds driverSoles from the serialized bone and point arrays when the field is null. The
    /// two arrays must be the same non-zero length, and every bone must still exist.
    /// </summary>
    Support[] GetDriverSupports()
    {
        if (driverSoles != null) return driverSoles;
        if (driverSoleBones == null || driverSolePoints == null || driverSoleBones.Length == 0 || driverSoleBones.Length != driverSolePoints.Length)
            throw new InvalidOperationException("Missing cloned Invoker boot supports.");
        driverSoles = new Support[driverSoleBones.Length];
        for (var i = 0; i < driverSoles.Length; i++)
        {
            if (!driverSoleBones[i]) throw new InvalidOperationException("Missing cloned Invoker support bone.");
            driverSoles[i] = new Support { bone = driverSoleBones[i], point = driverSolePoints[i] };
        }
        return driverSoles;
    }

    /// <summary>
    /// Reads the embedded JSON and rejects it unless its mesh name and vertex count equal the
    /// installed mesh's. Each stored bone name is then resolved against the renderer's bones; if
    /// two bones share a name, the later one wins.
    /// </summary>
    static Support[] ReadDriverSupports(SkinnedMeshRenderer renderer)
    {
        string json;
        using (var stream = typeof(InvokerOracleRig).Assembly.GetManifestResourceStream("Invoker.Oracle.DriverSupports.json"))
        {
            if (stream == null) throw new InvalidOperationException("Missing packaged Invoker support points.");
            using var reader = new StreamReader(stream);
            json = reader.ReadToEnd();
        }
        var stored = InvokerRigJson.Read<StoredSupports>(json);
        if (stored == null || stored.mesh != renderer.sharedMesh.name || stored.vertices != renderer.sharedMesh.vertexCount || stored.points == null || stored.points.Length == 0)
            throw new InvalidOperationException("Invoker support points do not match the installed mesh.");

        var bones = new Dictionary<string, Transform>();
        foreach (var bone in renderer.bones) if (bone) bones[bone.name] = bone;
        var points = new Support[stored.points.Length];
        for (var i = 0; i < points.Length; i++)
        {
            if (!bones.TryGetValue(stored.points[i].bone, out var bone)) throw new InvalidOperationException("Missing support bone: " + stored.points[i].bone);
            points[i] = new Support { bone = bone, point = stored.points[i].point };
        }
        return points;
    }

    void LateUpdate() => ApplyPose();

    public void ApplyPose()
    {
        if (!skin) return;
        if (!Selected)
        {
            // Also restores when the root differs from the default, even if this component never
            // switched, so bones changed elsewhere are put back.
            if (selected || skin.rootBone != defaultRoot)
            {
                skin.bones = defaultBones;
                skin.rootBone = defaultRoot;
                selected = false;
            }
            return;
        }
        if (data == null) Initialize();
        if (!selected)
        {
            skin.bones = oracleBones;
            skin.rootBone = oracleRoot;
            selected = true;
        }

        // Expresses each driver's rotation in model space and removes its calibrated rotation. At
        // the calibrated pose this leaves neutralDelta.
        var inverse = Quaternion.Inverse(modelSpace.rotation);
        for (var i = 0; i < sources.Length; i++)
        {
            var joint = data.joints[i];
            deltas[i] = inverse * drivers[i].rotation * Quaternion.Inverse(joint.driverRotation) * joint.neutralDelta;
        }
        // The arm override has to come before the position pass, because child positions are
        // rotated by their parents' deltas.
        if (regentArms) AlignRegentArms();
        for (var i = 0; i < sources.Length; i++)
        {
            var joint = data.joints[i];
            // The root joint follows its driver's offset from calibration. Each child keeps its
            // calibrated bone vector, rotated by the parent's delta. Example: parent rest (0,1,0),
            // child rest (0,1.5,0), identity delta gives the child the parent's position plus
            // (0,0.5,0). This is why parents must come first.
            positions[i] = joint.parent < 0
                ? joint.sourcePosition + modelSpace.InverseTransformPoint(drivers[i].position) - joint.driverPosition
                : positions[joint.parent] + deltas[joint.parent] * (joint.sourcePosition - data.joints[joint.parent].sourcePosition);
            sources[i].position = modelSpace.TransformPoint(positions[i]);
            sources[i].rotation = modelSpace.rotation * deltas[i] * joint.sourceRotation;
        }

        // Compares the lowest support in model-space y. Example: driver minimum 0.02 and oracle
        // minimum -0.05 give a lift of 0.07, which raises joint 0 by that amount.
        var lift = Minimum(GetDriverSupports()) - Minimum(sourceSoles);
        sources[0].position += modelSpace.TransformVector(Vector3.up * lift);
    }

    /// <summary>
    /// Rebuilds each arm's deltas relative to the chest. It measures the current upper-arm spread
    /// and the pitch of both segments in chest space, clamps them, and rotates each rest segment
    /// onto the result.
    /// </summary>
    void AlignRegentArms()
    {
        var chestDelta = deltas[chestIndex];
        var inverse = Quaternion.Inverse(chestDelta);
        for (var i = 0; i < 2; i++)
        {
            var upper = armIndices[i * 3];
            var lower = armIndices[i * 3 + 1];
            var hand = armIndices[i * 3 + 2];
            var upperBase = (data.joints[lower].sourcePosition - data.joints[upper].sourcePosition).normalized;
            var lowerBase = (data.joints[hand].sourcePosition - data.joints[lower].sourcePosition).normalized;
            var upperLocal = inverse * deltas[upper] * upperBase;
            var lowerLocal = inverse * deltas[lower] * lowerBase;
            // The sign of the rest upper-arm x picks the side, so spread mirrors between the two
            // arms.
            var sign = Mathf.Sign(upperBase.x);
            var spreadDegrees = Mathf.Asin(Mathf.Clamp(upperLocal.x * sign, -1f, 1f)) * Mathf.Rad2Deg;
            // Maps the measured spread into 12–26 degrees. For example, 25° maps to 14°, 80° to
            // 23.9°, and -25° gives 5°, which clamps to 12°.
            var spread = Mathf.Clamp(14f + (spreadDegrees - 25f) * 0.18f, 12f, 26f) * Mathf.Deg2Rad;
            // Pitch is measured from straight down (-y) towards +z.
            var upperPitch = Mathf.Atan2(upperLocal.z, -upperLocal.y);
            var lowerPitch = Mathf.Atan2(lowerLocal.z, -lowerLocal.y);
            // DeltaAngle wraps the difference into -180..180 before the elbow bend is clamped to
            // 10–75 degrees.
            var elbow = Mathf.Clamp(Mathf.DeltaAngle(upperPitch * Mathf.Rad2Deg, lowerPitch * Mathf.Rad2Deg), 10f, 75f) * Mathf.Deg2Rad;
            var upperDirection = ArmDirection(sign, spread, upperPitch);
            var lowerDirection = ArmDirection(sign, spread, upperPitch + elbow);
            deltas[upper] = chestDelta * Quaternion.FromToRotation(upperBase, upperDirection);
            deltas[lower] = chestDelta * Quaternion.FromToRotation(lowerBase, lowerDirection);
            // The hand copies the lower arm's delta, so wrist rotation from the driver is dropped.
            deltas[hand] = deltas[lower];
        }
    }

    /// <summary>
    /// Returns a unit vector: sin(spread) sideways, and cos(spread) in the y–z plane turned by
    /// pitch. Pitch 0 gives (sign·sin, -cos, 0), hanging down and slightly outward.
    /// </summary>
    static Vector3 ArmDirection(float sign, float spread, float pitch)
    {
        return new Vector3(sign * Mathf.Sin(spread), -Mathf.Cos(spread) * Mathf.Cos(pitch), Mathf.Cos(spread) * Mathf.Sin(pitch));
    }

    /// <summary>
    /// Returns the lowest support point as model-space y, or +infinity for an empty array.
    /// </summary>
    float Minimum(Support[] points)
    {
        var result = float.PositiveInfinity;
        foreach (var support in points)
            result = Mathf.Min(result, modelSpace.InverseTransformPoint(support.bone.TransformPoint(support.point)).y);
        return result;
    }

    /// <summary>
    /// Parses the calibration and requires exactly 16 joints. It instantiates the prefab under
    /// modelSpace with a reset transform and hides its renderer while keeping that renderer's bones
    /// for skin. Each joint is then matched to its source and driver bones by name.
    /// </summary>
    void Initialize()
    {
        data = InvokerRigJson.Read<Calibration>(calibration.text);
        if (data == null || data.joints == null || data.joints.Length != 16) throw new InvalidOperationException("Invalid Oracle calibration.");
        var display = Instantiate(rigPrefab, modelSpace);
        display.name = "OracleVisualRig";
        display.transform.localPosition = Vector3.zero;
        display.transform.localRotation = Quaternion.identity;
        display.transform.localScale = Vector3.one;
        // Animators are disabled so that ApplyPose is the only thing moving these bones.
        foreach (var animator in display.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
        var oracle = display.GetComponentInChildren<SkinnedMeshRenderer>(true);
        oracle.enabled = false;
        oracle.forceRenderingOff = true;
        oracleBones = oracle.bones;
        oracleRoot = oracle.rootBone;
        // This must run before sharedMesh is cleared below, because CollectSupports reads the
        // mesh.
        sourceSoles = CollectSupports(oracle);
        var sourceByName = new Dictionary<string, Transform>();
        foreach (var bone in oracleBones) sourceByName[bone.name] = bone;
        var driverByName = new Dictionary<string, Transform>();
        foreach (var bone in defaultBones) if (bone) driverByName[bone.name] = bone;
        sources = new Transform[16]; drivers = new Transform[16]; positions = new Vector3[16]; deltas = new Quaternion[16];
        for (var i = 0; i < 16; i++)
        {
            var joint = data.joints[i];
            // The dictionary indexer throws KeyNotFoundException when a calibrated source name is
            // absent.
            sources[i] = sourceByName[joint.sourceName];
            // Falls back to the "summon_"-prefixed bone when the plain driver name is missing.
            var driverName = driverByName.ContainsKey(joint.driverName) ? joint.driverName : "summon_" + joint.driverName;
            if (!driverByName.TryGetValue(driverName, out drivers[i])) throw new InvalidOperationException("Missing Oracle motion driver: " + driverName);
            // Each parent index must be lower than its child's; the root uses a negative parent.
            if (joint.parent >= i) throw new InvalidOperationException("Oracle joints must be ordered parent first.");
        }
        chestIndex = Array.FindIndex(data.joints, joint => joint.sourceName == "oracle_chest");
        for (var side = 0; side < 2; side++)
            for (var bone = 0; bone < 3; bone++)
            {
                var name = "oracle_" + new[] { "upper_arm", "lower_arm", "hand" }[bone] + (side == 0 ? ".l" : ".r");
                armIndices[side * 3 + bone] = Array.FindIndex(data.joints, joint => joint.sourceName == name);
            }
        // Only the hidden renderer is emptied; its bone transforms stay in use through
        // oracleBones.
        oracle.sharedMesh = null;
        oracle.bones = Array.Empty<Transform>();
    }

    /// <summary>
    /// Takes a name without the "oracle_" prefix. Returns null unless the rig is shown and
    /// initialised.
    /// </summary>
    public Transform FindJoint(string name)
    {
        if (!Selected || sources == null) return null;
        for (var i = 0; i < sources.Length; i++) if (data.joints[i].sourceName == "oracle_" + name) return sources[i];
        return null;
    }

    /// <summary>
    /// Unlike FindJoint, this answers after initialisation even when the oracle mesh is not shown.
    /// </summary>
    public Transform DriverFor(string name)
    {
        if (drivers == null) return null;
        for (var i = 0; i < drivers.Length; i++) if (data.joints[i].sourceName == "oracle_" + name) return drivers[i];
        return null;
    }

    /// <summary>
    /// Rotates the calibrated head-to-face offset by the head's delta and adds it to the head's
    /// position. It falls back to the model origin before initialisation or when no head joint
    /// exists.
    /// </summary>
    public Vector3 FacePosition()
    {
        if (sources == null) return modelSpace.position;
        for (var i = 0; i < sources.Length; i++)
            if (data.joints[i].sourceName == "oracle_head") return sources[i].position + modelSpace.TransformVector(deltas[i] * (data.facePosition - data.joints[i].sourcePosition));
        return modelSpace.position;
    }

    /// <summary>
    /// Searches from the last joint, so when several joints share a driver the highest index wins.
    /// </summary>
    public Transform JointForDriver(Transform driver)
    {
        if (!Selected || sources == null) return null;
        for (var i = sources.Length - 1; i >= 0; i--) if (drivers[i] == driver) return sources[i];
        return null;
    }

    /// <summary>
    /// For each foot side, keeps vertices whose first bone weight exceeds 0.99 on a bone ending in
    /// "foot.l" or "foot.r". Each is moved into that bone's local space through its bind pose. The
    /// extreme vertex along each of the 26 grid directions is then kept, giving at most 26 points
    /// per side.
    /// </summary>
    public static Support[] CollectSupports(SkinnedMeshRenderer renderer)
    {
        var mesh = renderer.sharedMesh;
        var vertices = mesh.vertices;
        var influences = mesh.boneWeights;
        var bindPoses = mesh.bindposes;
        var result = new List<Support>();
        foreach (var suffix in new[] { ".l", ".r" })
        {
            var candidates = new List<Support>();
            for (var i = 0; i < vertices.Length; i++)
            {
                var influence = influences[i];
                var boneIndex = influence.boneIndex0;
                if (influence.weight0 > 0.99f && renderer.bones[boneIndex].name.EndsWith("foot" + suffix, StringComparison.Ordinal))
                    candidates.Add(new Support { bone = renderer.bones[boneIndex], point = bindPoses[boneIndex].MultiplyPoint3x4(vertices[i]) });
            }
            // Every side must yield candidates, otherwise the call throws.
            if (candidates.Count == 0) throw new InvalidOperationException("Oracle boot support is missing: " + renderer.name + suffix);

            var selected = new HashSet<int>();
            for (var x = -1; x <= 1; x++)
                for (var y = -1; y <= 1; y++)
                    for (var z = -1; z <= 1; z++)
                    {
                        if (x == 0 && y == 0 && z == 0) continue;
                        var direction = new Vector3(x, y, z);
                        var best = 0;
                        var value = float.PositiveInfinity;
                        for (var i = 0; i < candidates.Count; i++)
                        {
                            var score = Vector3.Dot(candidates[i].point, direction);
                            // Keeps the smallest dot product, the vertex furthest against the
                            // direction. Covering all 26 directions makes the set symmetric
                            // anyway.
                            if (score < value) { value = score; best = i; }
                        }
                        // The set is per side, so a vertex extreme in several directions is added
                        // once.
                        if (selected.Add(best)) result.Add(candidates[best]);
                    }
        }
        return result.ToArray();
    }

    [Serializable]
    class StoredSupport
    {
        public string bone;
        public Vector3 point;
    }

    /// <summary>
    /// Shape of the packaged JSON that ReadDriverSupports matches against the installed mesh.
    /// </summary>
    [Serializable]
    class StoredSupports
    {
        public string mesh;
        public int vertices;
        public StoredSupport[] points;
    }
}

/// <summary>
/// Runs after InvokerOracleRig so it uses joints already posed in the same frame.
/// </summary>
[DefaultExecutionOrder(9997)]
public sealed class InvokerOracleSockets : MonoBehaviour
{
    public InvokerOracleRig rig;
    public bool regent;
    /// <summary>
    /// Each socket stores its original local position and scale, which Apply reapplies every frame
    /// before adding any offset.
    /// </summary>
    readonly List<Socket> items = new List<Socket>();
    readonly List<Cast> casts = new List<Cast>();
    readonly List<Socket> face = new List<Socket>();
    ChildLocator locator;
    bool initialized;
    bool wasSelected;

    sealed class Socket
    {
        public Transform transform;
        public Transform parent;
        public Transform driver;
        public Vector3 position;
        public Vector3 scale;
    }

    sealed class Cast
    {
        public int index;
        public Transform original;
        public Transform replacement;
        public string joint;
    }

    void LateUpdate() => Apply();

    /// <summary>
    /// Does nothing until the oracle mesh is first shown, then initialises once. Each frame it
    /// resets items to their original offsets, then shifts each by the gap between its driver and
    /// that driver's oracle joint.
    /// </summary>
    public void Apply()
    {
        if (!rig) return;
        var selected = rig.Selected;
        if (!initialized)
        {
            if (!selected) return;
            Initialize();
        }
        foreach (var socket in items)
            if (socket.transform && socket.parent)
            {
                socket.transform.localPosition = socket.position;
                // JointForDriver returns null when the rig is not shown, so the item stays at its
                // original offset.
                var joint = selected ? rig.JointForDriver(socket.driver) : null;
                if (joint) socket.transform.position += joint.position - socket.driver.position;
            }
        foreach (var cast in casts)
        {
            var hand = selected ? rig.FindJoint(cast.joint) : null;
            if (hand)
            {
                var lower = rig.FindJoint(cast.joint.Replace("hand", "lower_arm"));
                // Places the replacement past the wrist along the lower-arm-to-hand direction. At
                // a scale of 1, that is 0.035 units.
                cast.replacement.position = hand.position + (hand.position - lower.position).normalized * 0.035f * rig.modelSpace.lossyScale.x;
                cast.replacement.rotation = cast.original.rotation;
                // Points the locator entry at the replacement while oracle hands exist; otherwise
                // the entry is restored.
                locator.transformPairs[cast.index].transform = cast.replacement;
            }
            else locator.transformPairs[cast.index].transform = cast.original;
        }
        foreach (var socket in face)
            if (socket.transform)
            {
                socket.transform.localPosition = socket.position;
                socket.transform.localScale = socket.scale;
                if (selected)
                {
                    // Puts face parts slightly in front of the oracle face; the eye is also shrunk
                    // to 60%.
                    socket.transform.position = rig.FacePosition() + rig.modelSpace.forward * 0.012f;
                    if (socket.transform.name == "Eye") socket.transform.localScale = socket.scale * 0.6f;
                }
            }
        // Read by OnDisable to decide whether anything needs restoring.
        wasSelected = selected;
    }

    /// <summary>
    /// Needs rig.Selected, which Apply guarantees, because JointForDriver returns null otherwise.
    /// "Muzzle" is bound to the left hand.
    /// </summary>
    void Initialize()
    {
        locator = rig.modelSpace.GetComponent<ChildLocator>();
        if (locator)
            for (var c = 0; c < locator.transformPairs.Length; c++)
            {
                var pair = locator.transformPairs[c];
                // The "is" pattern binds before &&, so this requires one of the three names and a
                // non-null transform.
                if (pair.name is "HandL" or "HandR" or "Muzzle" && pair.transform)
                {
                    var replacement = new GameObject("OracleCast_" + pair.name).transform;
                    replacement.SetParent(rig.modelSpace, false);
                    casts.Add(new Cast { index = c, original = pair.transform, replacement = replacement, joint = pair.name == "HandR" ? "hand.r" : "hand.l" });
                }
            }
        foreach (var transform in rig.modelSpace.GetComponentsInChildren<Transform>(true))
        {
            if (transform.name.StartsWith("InvokerItem_", StringComparison.Ordinal))
            {
                // Walks up from the item's parent to the nearest transform that maps to an oracle
                // joint, stopping at modelSpace. Items with no such ancestor are skipped.
                var driver = transform.parent;
                while (driver && driver != rig.modelSpace && !rig.JointForDriver(driver)) driver = driver.parent;
                if (driver && driver != rig.modelSpace) items.Add(new Socket { transform = transform, parent = transform.parent, driver = driver, position = transform.localPosition, scale = transform.localScale });
            }
            // Face parts are collected only for the regent variant.
            if (regent && (transform.name == "Eye" || transform.name == "MuzzleLaser")) face.Add(new Socket { transform = transform, parent = transform.parent, position = transform.localPosition, scale = transform.localScale });
        }
        initialized = true;
    }

    void OnDisable()
    {
        // Restores offsets, scales and locator entries only if the last Apply ran with the oracle
        // shown.
        if (!initialized || !wasSelected) return;
        foreach (var socket in items)
            if (socket.transform) socket.transform.localPosition = socket.position;
        foreach (var socket in face)
            if (socket.transform)
            {
                socket.transform.localPosition = socket.position;
                socket.transform.localScale = socket.scale;
            }
        if (locator)
            foreach (var cast in casts) locator.transformPairs[cast.index].transform = cast.original;
    }
}

public static class InvokerPresentationLighting
{
    /// <summary>
    /// Returns early when the fill group already exists, so repeated calls add no more lights. The
    /// two lights sit on opposite sides, warm and brighter in front, cooler behind.
    /// </summary>
    public static void Apply(GameObject display)
    {
        if (!display || display.transform.Find("InvokerPresentationFill")) return;
        var parent = new GameObject("InvokerPresentationFill").transform;
        parent.SetParent(display.transform, false);
        Add(parent, "Key", new Vector3(-1.1f, 1.8f, 1.5f), new Color(1f, 0.91f, 0.85f), 2.8f);
        Add(parent, "Rim", new Vector3(1.1f, 1.5f, -0.8f), new Color(0.73f, 0.8f, 1f), 1.6f);
    }

    static void Add(Transform parent, string name, Vector3 position, Color color, float intensity)
    {
        var light = new GameObject(name).AddComponent<Light>();
        light.transform.SetParent(parent, false);
        light.transform.localPosition = position;
        light.type = LightType.Point;
        light.range = 3.2f;
        light.color = color;
        light.intensity = intensity;
        light.shadows = LightShadows.None;
    }
}
