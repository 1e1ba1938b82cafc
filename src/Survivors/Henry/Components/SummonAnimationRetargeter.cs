/*
 * Drives a separate visible skeleton from a donor rig. The static factory reads a 16-joint JSON
 * calibration, resolves source transforms under the model and target bones prefixed summon_,
 * precomputes per-joint rotation offsets and foot sole contact points, then adds the component to
 * the model. Each LateUpdate copies source rotations through those offsets, limits sideways leg
 * swing where leg directions exist, moves the hip by the scaled source hip motion, and shifts it
 * vertically so the lowest sole point meets the ground height. Sole points are rebuilt when the
 * target skin's mesh changes, and the calibration named Cinderling adds procedural arm and torso
 * sway read from the donor Animator.
 */
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components;

/// <summary>
/// Order 100 runs this LateUpdate after scripts at the default order 0 within the same frame.
/// </summary>
[DefaultExecutionOrder(100)]
public sealed class SummonAnimationRetargeter : MonoBehaviour {
	[System.Serializable]
	public class JointReference {
		public string target;
		public string sourcePath;
		public Quaternion rotation;
		public Vector3 position;
	}
	[System.Serializable]
	public class Calibration {
		public string name;
		public float groundY;
		public float sourceHeight;
		public float targetHeight;
		public JointReference[] joints;
	}

	[SerializeField] private Transform sourceModel;
	[SerializeField] private Transform[] sources;
	[SerializeField] private Transform[] targets;
	/// <summary>
	/// Offset is Inverse(calibrated rotation) * neutral, so when a source bone sits at its
	/// calibrated model-space rotation the target receives model.rotation * neutral, its rest
	/// rotation in the model's current orientation.
	/// </summary>
	[SerializeField] private Quaternion[] offsets;
	[SerializeField] private Vector3 hipRestLocal;
	[SerializeField] private Vector3 sourceHipReference;
	[SerializeField] private float translationScale;
	[SerializeField] private Renderer[] hiddenRenderers;
	[SerializeField] private Quaternion[] neutralRotations;
	/// <summary>
	/// Zero for every joint except thighs and calves of the OssuaryRegent calibration; a unit
	/// vector here (sqrMagnitude 1 &gt; 0.5) switches on the sideways clamp in ApplyPose.
	/// </summary>
	[SerializeField] private Vector3[] legDirections;
	[SerializeField] private float[] footReferenceY;
	/// <summary>
	/// Points in each foot bone's local space, placed later with TransformPoint; soleBones holds
	/// joint indices into targets, not skin bone indices.
	/// </summary>
	[SerializeField] private Vector3[] soleOffsets;
	[SerializeField] private int[] soleBones;
	[SerializeField] private int[] footIndices;
	[SerializeField] private float groundY;
	[SerializeField] private bool cinderling;
	[SerializeField] private int[] armIndices;
	[SerializeField] private int[] legIndices;
	[SerializeField] private float[] legForwardReference;
	[SerializeField] private SkinnedMeshRenderer contactSkin;
	[SerializeField] private Mesh contactMesh;
	/// <summary>
	/// Sole data built at setup, restored when the skin shows externalVisualMesh or a new mesh has
	/// a foot without rigid vertices.
	/// </summary>
	[SerializeField] private Mesh primaryContactMesh;
	[SerializeField] private Vector3[] primarySoleOffsets;
	[SerializeField] private int[] primarySoleBones;
	private Animator donorAnimator;
	private RuntimeAnimatorController motionController;
	/// <summary>
	/// Stays -1 when GetLayerIndex finds no such layer, which disables gesture detection.
	/// </summary>
	private int gestureLayer = -1;
	private float movementWeight;
	private float landingWeight;
	private bool wasGrounded = true;
	private float relaxedWeight;
	public Mesh externalVisualMesh;
	/// <summary>
	/// Set from outside; when false the hip is lifted by the source feet's scaled height above
	/// their calibrated level.
	/// </summary>
	public bool IsGrounded = true;
	private static readonly int Moving = Animator.StringToHash("isMoving");
	private static readonly int Empty = Animator.StringToHash("Empty");
	private static readonly int BufferEmpty = Animator.StringToHash("BufferEmpty");

	/// <summary>
	/// Throws unless the calibration has exactly 16 joints and every joint resolves. The joint
	/// lookups further down also expect foot, thigh, calf, upper_arm, lower_arm and hand for both
	/// sides, and index with the FindIndex results.
	/// </summary>
	public static SummonAnimationRetargeter Configure(Transform model, Transform visibleRoot, TextAsset reference) {
		var json = InvokerRigJson.Read<Calibration>(reference.text);
		if (json == null || json.joints == null || json.joints.Length != 16) {
			throw new System.InvalidOperationException("Invalid summon rig calibration: " + reference.name);
		}
		var targetsByName = new System.Collections.Generic.Dictionary<string, Transform>();
		// Duplicate bone names overwrite earlier ones, so the last bone in hierarchy order wins.
		foreach (var bone in visibleRoot.GetComponentsInChildren<Transform>(true)) targetsByName[bone.name] = bone;
		var sources = new Transform[json.joints.Length]; var targets = new Transform[json.joints.Length];
		var offsets = new Quaternion[json.joints.Length]; var restRotations = new Quaternion[json.joints.Length];
		var legDirections = new Vector3[json.joints.Length];
		for (int i = 0; i < sources.Length; i++) {
			sources[i] = model.Find(json.joints[i].sourcePath);
			if (!sources[i] || !targetsByName.TryGetValue("summon_" + json.joints[i].target, out targets[i])) {
				throw new System.InvalidOperationException("Missing summon joint: " + json.joints[i].target);
			}
			// Rest rotation of the target relative to the model's rotation, captured before any
			// pose is applied.
			var neutral = Quaternion.Inverse(model.rotation) * targets[i].rotation;
			var side = json.joints[i].target;
			if (side.StartsWith("upper_arm.") || side.StartsWith("lower_arm.") || side.StartsWith("hand.")) {
				// Mathf.Sign returns 1 for zero, so a bone exactly on the centre line is treated
				// as lying on the +x side.
				float sign = Mathf.Sign(model.InverseTransformPoint(targets[i].position).x);
				// This vector points mostly down and slightly outward toward the bone's side;
				// rotating the side axis onto it swings the arm's rest pose downward.
				var forward = new Vector3(sign * 0.4226183f, -0.9063078f, 0f);
				neutral = Quaternion.FromToRotation(Vector3.right * sign, forward) * neutral;
			}
			offsets[i] = Quaternion.Inverse(json.joints[i].rotation) * neutral;
			restRotations[i] = neutral;
			if (json.name == "OssuaryRegent" && (side.StartsWith("thigh.") || side.StartsWith("calf."))) {
				// The last character carries the side, so thigh.l pairs with calf.l and calf.r
				// pairs with foot.r.
				var tailKey = (side.StartsWith("thigh.") ? "calf." : "foot.") + side.Substring(side.Length - 1);
				legDirections[i] = model.InverseTransformDirection(targetsByName["summon_" + tailKey].position - targets[i].position).normalized;
			}
		}
		visibleRoot.localPosition = new Vector3(0f, json.groundY, 0f);
		var footIndices = new int[2]; var footY = new float[2];
		var soleVertices = new System.Collections.Generic.List<Vector3>();
		var soleBones = new System.Collections.Generic.List<int>();
		var skin = visibleRoot.GetComponentInChildren<SkinnedMeshRenderer>();
		var mesh = skin.sharedMesh;
		var verts = mesh.vertices; var weights = mesh.boneWeights; var poses = mesh.bindposes;
		for (int foot = 0; foot < 2; foot++) {
			// Foot 0 is the left foot and foot 1 the right; footIndices keeps that order.
			int sourceIndex = System.Array.FindIndex(json.joints, j => j.target == (foot == 0 ? "foot.l" : "foot.r"));
			footIndices[foot] = sourceIndex; footY[foot] = json.joints[sourceIndex].position.y;
			var meshBone = System.Array.IndexOf(skin.bones, targets[sourceIndex]);
			var rigidSole = new System.Collections.Generic.List<Vector3>();
			for (int i = 0; i < verts.Length; i++) {
				// Only vertices bound almost entirely to the foot bone are kept; the bindpose
				// moves them into that bone's local space.
				if (weights[i].boneIndex0 == meshBone && weights[i].weight0 > 0.99f) rigidSole.Add(poses[meshBone].MultiplyPoint3x4(verts[i]));
			}
			if (rigidSole.Count == 0) throw new System.InvalidOperationException("Summon foot has no rigid sole vertices");
			var extremes = new System.Collections.Generic.HashSet<int>();
			// Tests the 26 directions of a 3×3×3 grid around the origin, keeping the vertex with
			// the smallest dot product for each, i.e. the furthest point opposite that direction.
			// The HashSet drops repeats, giving up to 26 hull-like points per foot, so the lowest
			// one stays valid however the foot tilts.
			for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++) for (int z = -1; z <= 1; z++) {
				if (x == 0 && y == 0 && z == 0) continue;
				var direction = new Vector3(x, y, z); int best = 0; float lowest = float.PositiveInfinity;
				for (int i = 0; i < rigidSole.Count; i++) { float score = Vector3.Dot(rigidSole[i], direction); if (score < lowest) { lowest = score; best = i; } }
				if (extremes.Add(best)) { soleVertices.Add(rigidSole[best]); soleBones.Add(sourceIndex); }
			}
		}
		var retargeter = model.gameObject.AddComponent<SummonAnimationRetargeter>();
		retargeter.sourceModel = model; retargeter.sources = sources; retargeter.targets = targets; retargeter.offsets = offsets;
		// The hip is joint 0; its local position is captured unposed as the base for translation.
		retargeter.hipRestLocal = targets[0].localPosition; retargeter.sourceHipReference = json.joints[0].position;
		// Example: targetHeight 1.2 and sourceHeight 2 give 0.6, so a 0.5 rise of the source hip
		// moves the target hip 0.3.
		retargeter.translationScale = json.targetHeight / json.sourceHeight;
		retargeter.neutralRotations = restRotations; retargeter.legDirections = legDirections;
		retargeter.groundY = json.groundY; retargeter.footIndices = footIndices; retargeter.footReferenceY = footY;
		retargeter.soleOffsets = soleVertices.ToArray(); retargeter.soleBones = soleBones.ToArray();
		retargeter.contactSkin = skin; retargeter.contactMesh = mesh;
		// The primary arrays are the same instances as the current ones until a different mesh
		// replaces them.
		retargeter.primaryContactMesh = mesh; retargeter.primarySoleOffsets = retargeter.soleOffsets; retargeter.primarySoleBones = retargeter.soleBones;
		retargeter.cinderling = json.name == "Cinderling";
		retargeter.armIndices = new int[6];
		retargeter.legIndices = new int[4];
		retargeter.legForwardReference = new float[2];
		for (int side = 0; side < 2; side++) {
			var suffix = side == 0 ? ".l" : ".r";
			var arms = new[] { "upper_arm", "lower_arm", "hand" };
			// Layout is side * 3 + {0 upper, 1 lower, 2 hand}, side 0 being .l; the right lower
			// arm lands at index 4.
			for (int i = 0; i < 3; i++) retargeter.armIndices[side * 3 + i] = System.Array.FindIndex(json.joints, x => x.target == arms[i] + suffix);
			int thigh = System.Array.FindIndex(json.joints, x => x.target == "thigh" + suffix);
			int calf = System.Array.FindIndex(json.joints, x => x.target == "calf" + suffix);
			retargeter.legIndices[side * 2] = thigh; retargeter.legIndices[side * 2 + 1] = calf;
			// Forward (z) component of the calibrated thigh-to-calf direction, the baseline the
			// Cinderling swing measures deviation from.
			retargeter.legForwardReference[side] = ((json.joints[calf].position - json.joints[thigh].position).normalized).z;
		}
		return retargeter;
	}

	public void HideOriginalRenderers(Renderer[] renderers) {
		// Kept so ApplyPose can disable these renderers again every frame.
		hiddenRenderers = renderers;
		foreach (var renderer in renderers) if (renderer) renderer.enabled = false;
	}

	private void LateUpdate() {
		ApplyPose(Time.deltaTime);
	}
	/// <summary>
	/// Fixed 1/60 s step for callers outside LateUpdate; the step only affects Cinderling
	/// smoothing.
	/// </summary>
	public void ApplyPose() { ApplyPose(1f / 60f); }
	public void ApplyPose(float deltaTime) {
		if (!sourceModel || sources == null || targets == null || sources.Length != targets.Length) return;
		// Runs before posing so the contact pass below uses soles that match the current mesh.
		RefreshSkinContacts();
		// Replacement skins can reassign their material list after prefab setup.
		// Keep the source meshes invisible every frame so no flat ghost remains.
		if (hiddenRenderers != null) foreach (var renderer in hiddenRenderers) if (renderer) renderer.enabled = false;
		for (int i = 0; i < sources.Length; i++) {
			if (!sources[i] || !targets[i]) continue;
			var desired = sources[i].rotation * offsets[i];
			if (legDirections[i].sqrMagnitude > 0.5f) {
				// Carries the rest leg direction through the pose's change from neutral, expressed
				// in model space.
				var local = Quaternion.Inverse(sourceModel.rotation) * desired * Quaternion.Inverse(neutralRotations[i]) * legDirections[i];
				// Limits the sideways component to ±0.12 of rest: rest x 0.1 and posed x 0.4
				// become 0.22 before renormalizing.
				local.x = Mathf.Clamp(local.x, legDirections[i].x - 0.12f, legDirections[i].x + 0.12f); local.Normalize();
				// Rebuilt as a swing from the rest direction, so any twist about the leg axis in
				// the source pose is dropped.
				desired = sourceModel.rotation * Quaternion.FromToRotation(legDirections[i], local) * neutralRotations[i];
			}
			targets[i].rotation = desired;
		}
		if (sources[0] && targets[0]) {
			// Source hip displacement from its calibrated position, in source model space, scaled
			// to the target's size.
			var sourceLocal = (sourceModel.InverseTransformPoint(sources[0].position) - sourceHipReference) * translationScale;
			targets[0].localPosition = hipRestLocal + targets[0].parent.InverseTransformVector(sourceModel.TransformVector(sourceLocal));
			float sourceContact = float.PositiveInfinity; float destinationContact = float.PositiveInfinity;
			for (int foot = 0; foot < 2; foot++) {
				// Lowest height of either source foot above its calibrated height; negative means
				// that foot sits below calibration.
				int source = footIndices[foot]; sourceContact = Mathf.Min(sourceContact, sourceModel.InverseTransformPoint(sources[source].position).y - footReferenceY[foot]);
			}
			// Lowest sole point in model space, measured after rotations and hip translation are
			// applied.
			for (int i = 0; i < soleOffsets.Length; i++) destinationContact = Mathf.Min(destinationContact, sourceModel.InverseTransformPoint(targets[soleBones[i]].TransformPoint(soleOffsets[i])).y);
			// Grounded: pull the lowest sole to groundY. Airborne: groundY plus the scaled source
			// lift, with negative lift ignored. Example: groundY 0.05, feet raised 1.0, scale 0.6
			// gives a target of 0.65.
			float correction = groundY + (IsGrounded ? 0f : Mathf.Max(0f, sourceContact) * translationScale) - destinationContact;
			targets[0].position += sourceModel.TransformVector(Vector3.up * correction);
		}
		if (cinderling) ApplyCinderlingMotion(deltaTime);
	}
	private void ApplyCinderlingMotion(float deltaTime) {
		if (!donorAnimator) donorAnimator = sourceModel.GetComponent<Animator>();
		if (!donorAnimator || !donorAnimator.isActiveAndEnabled || !donorAnimator.runtimeAnimatorController) return;
		// A new controller resets weights and the layer index so blending from the old one does
		// not carry over.
		if (motionController != donorAnimator.runtimeAnimatorController) {
			motionController = donorAnimator.runtimeAnimatorController;
			gestureLayer = donorAnimator.GetLayerIndex("Gesture, Override");
			movementWeight = landingWeight = relaxedWeight = 0f;
			wasGrounded = IsGrounded;
		}
		var body = donorAnimator.GetCurrentAnimatorStateInfo(0);
		bool normalLocomotion = body.IsName("Body.Walk") || body.IsName("Body.Idle") || body.IsName("Body.Run");
		// Counts a gesture that is playing or one the layer is transitioning into.
		bool gesturing = gestureLayer >= 0 && (HasGesture(donorAnimator.GetCurrentAnimatorStateInfo(gestureLayer))
			|| donorAnimator.IsInTransition(gestureLayer) && HasGesture(donorAnimator.GetNextAnimatorStateInfo(gestureLayer)));
		float targetMovement = normalLocomotion && !gesturing && IsGrounded && donorAnimator.GetBool(Moving) ? 1f : 0f;
		// Frame-rate independent smoothing: at 1/60 s this is about 0.18 per frame.
		float blend = 1f - Mathf.Exp(-12f * Mathf.Max(0f, deltaTime));
		movementWeight = gesturing || !normalLocomotion ? 0f : Mathf.Lerp(movementWeight, targetMovement, blend);
		relaxedWeight = gesturing || !normalLocomotion ? 0f : Mathf.Lerp(relaxedWeight, 1f, blend);
		// A one-frame pulse on the airborne-to-grounded edge, which then decays by about 0.79 per
		// frame at 1/60 s.
		if (IsGrounded && !wasGrounded && normalLocomotion && !gesturing) landingWeight = 1f;
		wasGrounded = IsGrounded;
		landingWeight *= Mathf.Exp(-14f * Mathf.Max(0f, deltaTime));
		if (gesturing || !normalLocomotion) landingWeight = 0f;
		// With all weights negligible the retargeted pose is left untouched.
		if (movementWeight < 0.001f && landingWeight < 0.001f && relaxedWeight < 0.001f) return;
		float swingDrive = 0f;
		for (int i = 0; i < 2; i++) {
			// Arm i is driven by the opposite leg, so the left arm follows the right thigh-to-calf
			// direction, which also feeds swingDrive.
			int side = 1 - i;
			float raw = Vector3.Dot((sources[legIndices[side * 2 + 1]].position - sources[legIndices[side * 2]].position).normalized, sourceModel.forward) - legForwardReference[side];
			// Example: a raw deviation of 0.2 becomes 0.52; results outside ±1 are clamped.
			float sample = Mathf.Clamp(raw * 2.6f, -1f, 1f);
			if (i == 0) swingDrive = sample;
			var upper = targets[armIndices[i * 3]]; var lower = targets[armIndices[i * 3 + 1]];
			upper.rotation = Quaternion.AngleAxis(-8f * sample * movementWeight, sourceModel.right) * upper.rotation;
			// The elbow bends steadily by relaxedWeight and further with swing and landing.
			lower.rotation = Quaternion.AngleAxis(-20f * relaxedWeight - (8f + 6f * sample) * movementWeight - 3f * landingWeight, sourceModel.right) * lower.rotation;
		}
		// Joint 2 of the calibration receives the torso pitch and yaw.
		var torso = targets[2];
		torso.rotation = Quaternion.AngleAxis(3f * movementWeight + 4f * landingWeight, sourceModel.right) * Quaternion.AngleAxis(2f * swingDrive * movementWeight, sourceModel.up) * torso.rotation;
	}
	private void RefreshSkinContacts() {
		if (!contactSkin || !contactSkin.sharedMesh) return;
		// The external visual mesh always uses the setup soles.
		if (contactSkin.sharedMesh == externalVisualMesh) {
			soleOffsets = primarySoleOffsets; soleBones = primarySoleBones; contactMesh = primaryContactMesh; return;
		}
		// The same mesh as last time keeps its cached soles.
		if (contactSkin.sharedMesh == contactMesh) return;
		// Do not laterally substitute a foot or arm. Only complete compatible skins may
		// use their own weighted geometry; otherwise the authored neutral soles remain.
		foreach (var foot in footIndices) if (System.Array.IndexOf(contactSkin.bones, targets[foot]) < 0) return;
		var mesh = contactSkin.sharedMesh; var verts = mesh.vertices; var weights = mesh.boneWeights; var poses = mesh.bindposes;
		var contacts = new System.Collections.Generic.List<Vector3>(); var bones = new System.Collections.Generic.List<int>();
		foreach (var foot in footIndices) {
			var bone = System.Array.IndexOf(contactSkin.bones, targets[foot]); var rigid = new System.Collections.Generic.List<Vector3>();
			for (int i = 0; i < verts.Length; i++) if (weights[i].boneIndex0 == bone && weights[i].weight0 > 0.99f) rigid.Add(poses[bone].MultiplyPoint3x4(verts[i]));
			// A foot without rigid vertices falls back to setup soles and drops any points already
			// gathered; recording the mesh stops the scan from repeating every frame.
			if (rigid.Count == 0) { soleOffsets = primarySoleOffsets; soleBones = primarySoleBones; contactMesh = mesh; return; }
			var extremes = new System.Collections.Generic.HashSet<int>();
			for (int x = -1; x <= 1; x++) for (int y = -1; y <= 1; y++) for (int z = -1; z <= 1; z++) {
				if (x == 0 && y == 0 && z == 0) continue;
				var direction = new Vector3(x, y, z); int best = 0; float low = float.PositiveInfinity;
				for (int i = 0; i < rigid.Count; i++) { float score = Vector3.Dot(rigid[i], direction); if (score < low) { low = score; best = i; } }
				if (extremes.Add(best)) { contacts.Add(rigid[best]); bones.Add(foot); }
			}
		}
		soleOffsets = contacts.ToArray(); soleBones = bones.ToArray(); contactMesh = mesh;
	}
	/// <summary>
	/// Hash 0 means no state; Empty and BufferEmpty count as idle.
	/// </summary>
	private static bool HasGesture(AnimatorStateInfo state) { return state.shortNameHash != 0 && state.shortNameHash != Empty && state.shortNameHash != BufferEmpty; }
}
