using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using EvriNia;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    /// <summary>
    /// VR hands for the R6 avatar under VRMod. Each hand is an arm-block fist plus an aim muzzle; the dominant
    /// hand also carries copies of the avatar's held gear. Every VRMod type is reached by reflection.
    /// </summary>
    public static class R6VRHand
    {
        public const string BodyName = "R6AvatarBody";
        public static bool Active;

        public static ConfigEntry<float> handSize;
        public static ConfigEntry<float> gearSize;
        public static ConfigEntry<float> armLength;
        public static ConfigEntry<bool> swingPunch;
        public static ConfigEntry<float> swingSpeed;

        // Fallback model units per stud when the avatar's arm can't be measured.
        private const float Stud = 0.36f;

        public static readonly string[] SwingSkills =
        {
            "R6Punch", "R6RapidPunch", "R6FullPowerPunch", "R6ClassicSword"
        };

        // HandR children of the avatar: gears and the sword.
        public static readonly string[] HeldNames =
        {
            "GearRifle", "GearPistol", "GearSlingshot", "GearShotgun", "GearSword", "GearBomb"
        };

        /// <summary>Binds the VR config entries.</summary>
        public static void InitConfig()
        {
            handSize = HenryPlugin.instance.Config.Bind("VR", "HandSize", 0.12f,
                "VR 손 블록 크기(m). R6 팔 두께 1칸 = 이 값. 캐릭터 원래 비율은 0.36 (VR hand block size in meters)");
            gearSize = HenryPlugin.instance.Config.Bind("VR", "GearSize", 0.2f,
                "VR 손에 든 기어/검 크기 배율(m per stud). 캐릭터 원래 비율은 0.36 (VR held gear scale)");
            armLength = HenryPlugin.instance.Config.Bind("VR", "ArmLength", 2f,
                "VR 팔 블록 길이(stud, 0.3~2). 2 = 로블록스 팔 전체, 1 = 주먹 부분만 (VR arm block length in studs)");
            swingPunch = HenryPlugin.instance.Config.Bind("VR", "SwingPunch", true,
                "컨트롤러를 휘두르면 좌클릭(주먹/검) 발동. 총을 든 동안은 꺼짐 (Swing a controller to punch)");
            swingSpeed = HenryPlugin.instance.Config.Bind("VR", "SwingSpeed", 2.5f,
                "휘두르기로 인정하는 주먹 끝 속도(m/s). 낮을수록 살짝만 휘둘러도 나감 (Swing speed threshold)");
        }
        /// <summary>Two prefabs (one per hand). Every VRMod type (Hand, Muzzle, HandType, MeleeSkill) is reached by
        /// reflection so the file compiles, and the mod loads, whether or not the user installed VRMod.</summary>
        public static List<GameObject> BuildPrefabs(GameObject bodyPrefab)
        {
            // VRMod is looked up among already loaded assemblies, so this must run after VRMod has
            // loaded; otherwise it throws and no hands are built.
            Assembly vr = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "VRMod");
            if (vr == null) throw new Exception("VRMod assembly not found");
            Type handT = vr.GetType("VRMod.Hand"), muzzleT = vr.GetType("VRMod.Muzzle");
            Type handTypeT = vr.GetType("VRMod.HandType"), meleeT = vr.GetType("VRMod.MeleeSkill");
            // MeleeSkill is optional: a missing MeleeSkill only drops the swing attack, while a
            // missing Hand, Muzzle or HandType aborts the build.
            if (handT == null || muzzleT == null || handTypeT == null)
                throw new Exception($"VRMod types missing (Hand={handT != null}, Muzzle={muzzleT != null}, HandType={handTypeT != null})");
            if (!bodyPrefab) throw new Exception("body prefab not found");
            ModelLocator ml = bodyPrefab.GetComponent<ModelLocator>();
            Transform m = ml ? ml.modelTransform : null;
            if (!m) throw new Exception("model not found");
            ChildLocator cl = m.GetComponent<ChildLocator>();
            CharacterModel cm = m.GetComponent<CharacterModel>();
            // The fist uses the avatar's own material, so a body with no renderer named "Model"
            // and no skinned mesh cannot get VR hands.
            Material armMat = FindMaterial(cm, "Model");
            if (!armMat) throw new Exception("arm material not found");

            return new List<GameObject>
            {
                BuildHand("R6VRHandDominant", Enum.Parse(handTypeT, "Dominant"), true, armMat, m, cl, cm, handT, muzzleT, meleeT),
                BuildHand("R6VRHandNonDominant", Enum.Parse(handTypeT, "NonDominant"), false, armMat, m, cl, cm, handT, muzzleT, meleeT)
            };
        }

        private static GameObject BuildHand(string name, object handType, bool dominant, Material armMat,
            Transform model, ChildLocator cl, CharacterModel cm, Type handT, Type muzzleT, Type meleeT)
        {
            GameObject go = new GameObject(name) { };
            // The prefab stays inactive, so no component on it runs its Awake or Update until an
            // instance is activated.
            go.SetActive(false);
            // Kept across scene loads because the prefabs are built once and reused for every run.
            UnityEngine.Object.DontDestroyOnLoad(go);
            var infos = new List<CharacterModel.RendererInfo>();
            var muzzles = new List<Component>();

            // --- Fist: a box of the Roblox arm, one R6 stud = handSize meters wide. -----------
            float h = handSize != null ? handSize.Value : 0.12f;
            float arm = armLength != null ? armLength.Value : 2f;
            GameObject fist = new GameObject("Fist");
            fist.transform.SetParent(go.transform, false);
            fist.transform.localScale = Vector3.one * h;
            MeshFilter filter = fist.AddComponent<MeshFilter>();
            // The mesh spans 0 to arm studs along its length and one stud across; the localScale
            // of h turns studs into meters, so with h = 0.12 and arm = 2 the block is 0.12 m wide
            // and 0.24 m long.
            filter.sharedMesh = MakeArmMesh(dominant, arm);
            MeshRenderer fistRenderer = fist.AddComponent<MeshRenderer>();
            fistRenderer.sharedMaterial = armMat;
            fistRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            infos.Add(Info(fistRenderer, armMat));

            // --- AimMuzzle: the default aim origin, half a block ahead of the palm. ------------
            GameObject muzzleGo = new GameObject("AimMuzzle");
            muzzleGo.transform.SetParent(go.transform, false);
            // Half a block forward in hand space; with the default h = 0.12 this is 0.06 m.
            muzzleGo.transform.localPosition = new Vector3(0, 0, 0.5f * h);
            // An empty replace list, so the plain aim muzzle stands in for no gear muzzle.
            muzzles.Add(AddMuzzle(muzzleGo, muzzleT, new string[0]));

            // --- We borrow the avatar's own gear: the same visible models, at the same modeled place
            // and size relative to the avatar's HandR. ----------------------------------------------
            var parts = new List<R6VRHandSync.Part>();
            // Only the dominant hand carries gear, and only when the model has a ChildLocator to
            // find it by.
            if (dominant && cl)
            {
                Transform hand = cl.FindChild("HandR");
                Transform upper = cl.FindChild("UpperArmR");
                if (hand && upper)
                {
                    Vector3 handPos = model.InverseTransformPoint(hand.position);
                    Vector3 upperPos = model.InverseTransformPoint(upper.position);
                    // The HandR to UpperArmR distance is taken as 1.5 studs, so a distance of 0.54
                    // model units gives 0.36 units per stud.
                    float length = Vector3.Distance(handPos, upperPos) / 1.5f; // model units per stud
                    // A zero distance would make gearSizeScale infinite, so the fixed stud size is
                    // used instead.
                    if (length < 0.0001f) length = Stud;
                    // Roblox Y-up into VR Z-up: Y -> Z, Z -> -Y.
                    Quaternion model2VR = Quaternion.Euler(-90, 0, 0);
                    // By the avatar's actual stud size, so the drawn piece and the item match. Held scale is
                    // not part of R6 logic, so the config multiplier is free to change.
                    float gearSizeScale = (gearSize != null ? gearSize.Value : 0.2f) / length;
                    // Controller (hand) position in VR-local meters.
                    Vector3 handAnchor = new Vector3(0, 0, 0.5f * h);

                    foreach (string gearName in HeldNames)
                    {
                        Transform src = cl.FindChild(gearName);
                        // Gear the avatar lacks is skipped, so the parts list holds only the gear
                        // that exists.
                        if (!src) continue;
                        GameObject copy = UnityEngine.Object.Instantiate(src.gameObject) as GameObject;
                        copy.name = "R6VR_" + gearName;
                        // Strip colliders so a held copy can never block projectiles.
                        foreach (Collider c in copy.GetComponentsInChildren<Collider>(true))
                            UnityEngine.Object.DestroyImmediate(c);
                        copy.transform.SetParent(go.transform, false);
                        // The copy keeps its offset from HandR, rotated into VR axes and scaled to
                        // meters, then moved to the controller anchor.
                        copy.transform.localPosition = handAnchor +
                            model2VR * (model.InverseTransformPoint(src.position) - handPos) * gearSizeScale;
                        // The rotation is taken relative to the model, so the body's world
                        // rotation at build time does not carry over.
                        copy.transform.localRotation = model2VR * (Quaternion.Inverse(model.rotation) * src.rotation);
                        Vector3 a = src.lossyScale, e = model.lossyScale;
                        // The scale is relative to the model; Safe keeps a zero model axis from
                        // dividing by zero.
                        copy.transform.localScale = new Vector3(a.x / Safe(e.x), a.y / Safe(e.y), a.z / Safe(e.z)) * gearSizeScale;
                        // Hidden until R6VRHandSync sees this gear is held.
                        copy.SetActive(false);

                        foreach (MeshRenderer r in copy.GetComponentsInChildren<MeshRenderer>(true))
                        {
                            // Uses the avatar's registered default material for the gear root's
                            // renderer, falling back to the copy's current material.
                            Material mat = FindMaterialByRenderer(cm, src.GetComponent<Renderer>()) ?? r.sharedMaterial;
                            r.sharedMaterial = mat;
                            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                            // Each gear renderer is added so the hand's renderer list covers every
                            // copy.
                            infos.Add(Info(r, mat));
                        }
                        // The copied gear's own muzzle becomes a VRMod muzzle that replaces the gear's
                        // muzzle entry for the dominant hand.
                        Transform copiedMuzzle = copy.GetComponentsInChildren<Transform>(true)
                            .FirstOrDefault(t => t.name == gearName + "Muzzle");
                        // Muzzles are matched by the name gear + "Muzzle", so a renamed child
                        // loses its aim point silently.
                        if (copiedMuzzle) muzzles.Add(AddMuzzle(copiedMuzzle.gameObject, muzzleT, new[] { gearName + "Muzzle" }));
                        parts.Add(new R6VRHandSync.Part { name = gearName, go = copy });
                    }
                }
                else Log.Warning("[R6][VR] HandR/UpperArmR not in ChildLocator — VR 손에 기어 없음");
            }

            // --- Show the fist or the held gear, and fire the melee swing. ---------------------
            R6VRHandSync sync = go.AddComponent<R6VRHandSync>();
            // Even an empty parts array is set, so LateUpdate never meets null from this path.
            sync.parts = parts.ToArray();
            sync.dominant = dominant;

            // The swing is set up only with the config on; a null config counts as on.
            if (meleeT != null && (swingPunch == null || swingPunch.Value))
            {
                try
                {
                    // A failed swing setup is caught here, so the hand itself is still built.
                    Component melee = go.AddComponent(meleeT);
                    Set(melee, "weaponTip", muzzleGo.transform);
                    Set(melee, "speedThreshold", swingSpeed != null ? swingSpeed.Value : 2.5f);
                    // Swinging fires only these skill names.
                    Set(melee, "activatedSkills", SwingSkills);
                    Set(melee, "activationTime", 0.1f);
                    sync.melee = melee as Behaviour;
                }
                catch (Exception e) { Log.Warning("[R6][VR] 휘두르기 공격 설정 실패 (손은 정상): " + e.Message); }
            }

            // --- The hand component itself. -----------------------------------------------------
            Component handComp = go.AddComponent(handT);
            // Hand fields are set after the muzzles are made, because the muzzles array must list
            // them all.
            Set(handComp, "handType", handType);
            Set(handComp, "bodyName", BodyName);
            // Only the dominant hand gets the aim ray.
            Set(handComp, "useRay", dominant);
            // The field needs a typed Muzzle array, not a Component array, so it is built by
            // reflection.
            Array mArray = Array.CreateInstance(muzzleT, muzzles.Count);
            for (int i = 0; i < muzzles.Count; i++) mArray.SetValue(muzzles[i], i);
            Set(handComp, "muzzles", mArray);
            // The fist and every gear copy, so the hand can manage their rendering.
            Set(handComp, "rendererInfos", infos.ToArray());
            return go;
        }

        /// <summary>The horizontal forward of the local player's camera, for aiming. Only while VR is active and
        /// this body is played by a local user; otherwise returns false.</summary>
        public static bool TryGetHeadForward(CharacterBody body, out Vector3 dir)
        {
            dir = Vector3.zero;
            // False on dedicated or remote bodies, so callers keep their normal aim.
            if (!Active || !body || !body.hasEffectiveAuthority || !body.isPlayerControlled) return false;
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
            {
                if (user == null || user.cachedBody != body || !user.cameraRigController
                    || !user.cameraRigController.sceneCam) continue;
                dir = user.cameraRigController.sceneCam.transform.forward;
                // Pitch is dropped; looking straight up or down leaves a near-zero vector, and
                // that returns false rather than normalising it.
                dir.y = 0f;
                if (dir.sqrMagnitude < 0.0001f) return false;
                dir.Normalize();
                return true;
            }
            return false;
        }

        // Divides a transform's lossy scale by the model's, which may contain zeros.
        private static float Safe(float v) { return Mathf.Abs(v) < 1e-6f ? 1f : v; }

        // A VRMod muzzle; the replace list names the entries this muzzle stands in for on the dominant hand.
        private static Component AddMuzzle(GameObject go, Type muzzleT, string[] replaceDominant)
        {
            Component muzzle = go.AddComponent(muzzleT);
            Set(muzzle, "entriesToReplaceIfDominant", replaceDominant);
            Set(muzzle, "entriesToReplaceIfNonDominant", new string[0]);
            return muzzle;
        }

        // VRMod type objects are plain reflection targets; private fields included.
        private static void Set(object target, string field, object value)
        {
            // Private fields are included too; a missing field throws, so a renamed VRMod field
            // stops the build.
            FieldInfo f = target.GetType().GetField(field,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (f == null) throw new Exception($"field {target.GetType().Name}.{field} not found");
            f.SetValue(target, value);
        }

        private static CharacterModel.RendererInfo Info(Renderer renderer, Material material)
        {
            return new CharacterModel.RendererInfo
            {
                renderer = renderer,
                defaultMaterial = material,
                defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                ignoreOverlays = false
            };
        }

        // The avatar's arm material: its own "Model" mesh if it exists, else the SkinnedMesh body's.
        private static Material FindMaterial(CharacterModel cm, string childName)
        {
            // Null when the model has no renderer infos; the caller then throws.
            if (!cm || cm.baseRendererInfos == null) return null;
            foreach (CharacterModel.RendererInfo info in cm.baseRendererInfos)
                if (info.renderer && info.renderer.name == childName && info.defaultMaterial) return info.defaultMaterial;
            foreach (CharacterModel.RendererInfo info in cm.baseRendererInfos)
                if (info.renderer is SkinnedMeshRenderer && info.defaultMaterial) return info.defaultMaterial;
            return null;
        }

        private static Material FindMaterialByRenderer(CharacterModel cm, Renderer r)
        {
            if (!cm || !r || cm.baseRendererInfos == null) return null;
            foreach (CharacterModel.RendererInfo info in cm.baseRendererInfos)
                if (info.renderer == r && info.defaultMaterial) return info.defaultMaterial;
            return null;
        }

        // The player's arm as the VR hand: a cuboid with one arm's UVs. Per face, eight coefficients map
        // the corner position linearly to (u, v) on the arm texture; the right and left arms each have
        // their own table. The cube is unit sized; the hand's localScale is the block size, so one
        // R6 stud = handSize meters.
        private static readonly float[] UvCoefR =
        {
             0.00000f,  0.02428f,  0.00000f, 0.58412f,  0.00000f, -0.00000f, -0.06735f, 0.84375f,  0.00000f,  0.02428f,  0.00000f, 0.58412f, 0.00000f, -0.00000f,  0.06735f, 0.71875f,
            -0.02526f,  0.00000f,  0.00000f, 0.79004f,  0.00000f,  0.00000f,  0.06735f, 0.64844f, -0.02526f,  0.00000f,  0.00000f, 0.79004f, 0.00000f,  0.00000f,  0.06735f, 0.64844f,
             0.00000f,  0.02428f,  0.00000f, 0.58412f,  0.06735f,  0.00000f,  0.00000f, 0.78125f,  0.00000f,  0.02428f,  0.00000f, 0.58412f, -0.06735f, -0.00000f, 0.00000f, 0.90625f,
        };
        private static readonly float[] UvCoefL =
        {
            0.00000f,  0.02428f,  0.00000f,  0.65736f,  0.00000f,  0.00000f,  0.06735f, 0.84375f,  0.00000f,  0.02428f,  0.00000f, 0.65736f,  0.00000f, -0.00000f, -0.06735f, 0.96875f,
            0.02526f,  0.00000f,  0.00000f,  0.81641f, -0.00000f,  0.00000f,  0.06735f, 0.64844f,  0.02526f,  0.00000f,  0.00000f, 0.81641f, -0.00000f,  0.00000f,  0.06735f, 0.64844f,
           -0.00000f,  0.02428f,  0.00000f,  0.65736f, -0.06735f,  0.00000f,  0.00000f, 0.90625f,  0.00000f,  0.02428f,  0.00000f, 0.65736f,  0.06735f,  0.00000f, 0.00000f, 0.78125f,
        };

        /// <summary>
        /// Builds one 24-vertex, 12-triangle box with hard normals, four vertices per face; right
        /// selects UvCoefR.
        /// </summary>
        private static Mesh MakeArmMesh(bool right, float armLength)
        {
            float[] C = right ? UvCoefR : UvCoefL;
            // Limits the length to the range the UV tables are written for: 0.3 to 2 studs.
            float L = Mathf.Clamp(armLength, 0.3f, 2f);
            Vector3[] N = { new Vector3(1, 0, 0), new Vector3(-1, 0, 0), new Vector3(0, 1, 0),
                            new Vector3(0, -1, 0), new Vector3(0, 0, 1), new Vector3(0, 0, -1) };
            var verts = new List<Vector3>(); var norms = new List<Vector3>();
            var uvs = new List<Vector2>(); var tris = new List<int>();
            for (int f = 0; f < 6; f++)
            {
                Vector3 n = N[f];
                // ti is the face's normal axis; bi and vi are the other two axes, used as the
                // face's width and height.
                int ti = n.x != 0 ? 0 : n.y != 0 ? 1 : 2;                       // normal axis
                int bi = ti == 0 ? 1 : 0;                                        // 0 or 1
                int vi = ti == 2 ? 1 : 2;                                        // 1 or 2
                Vector3[] q = new Vector3[4];
                int[] su = { -1, 1, 1, -1 }, sv = { -1, -1, 1, 1 };
                for (int c = 0; c < 4; c++)
                {
                    Vector3 p = Vector3.zero;
                    p[ti] = AxisValue(ti, n[ti] > 0 ? 1 : -1, L);
                    p[bi] = AxisValue(bi, su[c], L);
                    p[vi] = AxisValue(vi, sv[c], L);
                    q[c] = p;
                }
                // Normal and corners in controller space; the winding is flipped where needed so each
                // face points outward.
                Vector3 ov = ToController(n) - ToController(Vector3.zero);
                Vector3[] oa = new Vector3[4];
                for (int c = 0; c < 4; c++) oa[c] = ToController(q[c]);
                int[] idx = { 0, 1, 2, 3 };
                // ToController swaps Y and Z, a mirror that flips handedness, so some faces need
                // the reversed order.
                if (Vector3.Dot(Vector3.Cross(oa[1] - oa[0], oa[2] - oa[0]), ov) < 0) idx = new[] { 0, 3, 2, 1 };
                int i0 = verts.Count;
                foreach (int c in idx)
                {
                    Vector3 p = q[c];
                    // Eight coefficients per face: four for u, four for v, both affine in the box
                    // position before conversion.
                    int k = f * 8;
                    float u = C[k] * p.x + C[k + 1] * p.y + C[k + 2] * p.z + C[k + 3];
                    float v = C[k + 4] * p.x + C[k + 5] * p.y + C[k + 6] * p.z + C[k + 7];
                    verts.Add(oa[c]); norms.Add(ov);
                    // Clamped just inside 0 to 1, so edge texels do not sample past the edge.
                    uvs.Add(new Vector2(Mathf.Clamp(u, .001f, .999f), Mathf.Clamp(v, .001f, .999f)));
                }
                tris.AddRange(new int[] { i0, i0 + 1, i0 + 2, i0, i0 + 2, i0 + 3 });
            }
            Mesh mesh = new Mesh { name = right ? "R6VRArmR" : "R6VRArmL" };
            mesh.SetVertices(verts); mesh.SetNormals(norms); mesh.SetUVs(0, uvs); mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        private static float AxisValue(int axis, int sign, float L)
        {
            // The Y axis runs along the arm, from 0 to the arm length; the other two axes span ±0.5.
            if (axis != 1) return sign * 0.5f;
            // So the box runs from the fist end at Y = 0 to Y = L, not centred on the origin.
            return sign > 0 ? L : 0f;
        }

        // Avatar mesh axes to controller axes.
        private static Vector3 ToController(Vector3 oaf) => new Vector3(oaf.x, oaf.z, .5f - oaf.y);
    }

    /// <summary>
    /// Shows the gear copy matching what the local avatar holds (none when empty-handed) and enables the
    /// melee swing only when it applies.
    /// </summary>
    public class R6VRHandSync : MonoBehaviour
    {
        [Serializable]
        public class Part
        {
            public string name;
            public GameObject go;
        }

        public Part[] parts = new Part[0];
        public bool dominant;
        public Behaviour melee;
        private R6GearController gear;
        private CharacterBody cachedBody;

        private void LateUpdate()
        {
            // Tracks the first local user's body, so respawns and body swaps refresh the cached
            // gear controller.
            CharacterBody body = LocalBody();
            if (body != cachedBody)
            {
                cachedBody = body;
                gear = body ? body.GetComponent<R6GearController>() : null;
            }
            string held = gear ? gear.HeldChild : null;

            if (parts != null) foreach (Part part in parts)
                if (part != null && part.go)
                {
                    // Only the part whose name equals HeldChild is shown; anything else held shows
                    // no copy.
                    bool show = held != null && part.name == held;
                    if (part.go.activeSelf != show) part.go.SetActive(show);
                }

            // Empty-handed, both hands punch; with the sword, only the dominant hand swings; guns disable it.
            if (melee)
            {
                bool swing = held == null;
                bool sword = held == "GearSword";
                // With no R6GearController present the swing stays off, even though nothing is
                // held.
                bool should = gear && (swing || (sword && dominant));
                if (melee.enabled != should) melee.enabled = should;
            }
        }

        private static CharacterBody LocalBody()
        {
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            return user != null ? user.cachedBody : null;
        }
    }
}
