/*
 * Shows a pipe weapon in the right hand when the pipe skill sits in the primary slot.
 * Primary-skill hits made before a set time also apply Pulverized to the target. Init subscribes
 * one static handler to the server damage event, and that handler finds the attacker's
 * R6PipeHolder and checks its pulverizeUntil time. For each body, Start checks the loadout and
 * disables the component if the pipe is not equipped. Otherwise it finds the GearPipe node on the
 * model, or builds a cylinder mesh if none exists. LateUpdate shows or hides the pipe based on
 * what the gear controller holds and on VR control, and it returns the gesture layer to GearHold.
 */
using EvriNia.Modules;
using EvriNia.Modules.Characters;
using EvriNia.Survivors.Henry.SkillStates.R6;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    // 쇠파이프 스킬이 primary 스킬 칸에 장착됐을 때만 동작한다(Start 에서 확인).
    public class R6PipeHolder : MonoBehaviour
    {
        // 번들에 GearPipe 가 포함됐으면 그 노드를 그대로 쓴다.
        // 없으면 임시 원기둥 파이프를 만든다.
        public static SkillDef pipeSkillDef;
        /// <summary>
        /// This name is used both for the node searched on the model and for the node built when
        /// none is found.
        /// </summary>
        public const string PipeChild = "GearPipe";

        public static float pipeLength = 1.0f;
        public static float pipeThickness = 0.08f;
        public static Color pipeColor = new Color(0.45f, 0.46f, 0.48f);

        static Material pipeMat;

        // 이 시각까지 들어간 공격만 맞은 대상에 Pulverized 를 건다.
        public float pulverizeUntil;

        /// <summary>
        /// The handler is static and covers every attacker in the game. It filters by looking for
        /// this component on the attacker.
        /// </summary>
        public static void Init()
        {
            // 서버에서 피해가 들어간 뒤, 쇠파이프 공격이면 대상의 방어력을 깎는다.
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
        }

        static void OnServerDamageDealt(DamageReport report)
        {
            try
            {
                // Reports missing an attacker, a victim or damage info are ignored, and any
                // exception is only logged, so one bad report can't break the damage event.
                if (report == null || !report.attackerBody || !report.victimBody || report.damageInfo == null) return;
                var holder = report.attackerBody.GetComponent<R6PipeHolder>();
                if (!holder || Time.time > holder.pulverizeUntil) return;

                // 이 공격이 primary 스킬에서 나온 것인지 본다.
                if (report.damageInfo.damageType.damageSource != DamageSource.Primary) return;

                // The buff is added again on every qualifying hit, with the duration set by
                // R6PipeSwing.pipePulverizeTime.
                report.victimBody.AddTimedBuff(RoR2Content.Buffs.Pulverized, R6PipeSwing.pipePulverizeTime);
            }
            catch (System.Exception e) { Log.Warning("[R6] 쇠파이프 방어력 감소 실패: " + e.Message); }
        }

        CharacterBody body;
        R6GearController gear;
        ChildLocator childLocator;
        Animator modelAnimator;
        GameObject pipeObj;
        bool equipped;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            gear = GetComponent<R6GearController>();
        }

        void Start()
        {
            var skills = GetComponent<SkillLocator>();
            // The check compares the primary slot's baseSkill, which is the skill set in the
            // loadout.
            equipped = skills && skills.primary
                && pipeSkillDef && skills.primary.baseSkill == pipeSkillDef;
            // Disabling the component stops LateUpdate, so the pipe is never shown or posed for
            // other loadouts.
            if (!equipped) { enabled = false; return; }

            var model = GetComponent<ModelLocator>();
            if (model && model.modelTransform)
            {
                childLocator = model.modelTransform.GetComponent<ChildLocator>();
                modelAnimator = model.modelTransform.GetComponent<Animator>();
                // GetLayerIndex returns -1 when the layer is missing, and KeepHoldPose then does
                // nothing.
                if (modelAnimator) gestureLayer = modelAnimator.GetLayerIndex("Gesture, Override");
            }
            pipeObj = childLocator ? childLocator.FindChildGameObject(PipeChild) : null;
            if (!pipeObj)
            {
                Log.Warning("[R6] 번들에 GearPipe 없음 → 임시 원기둥 사용 (r6.ps1 all 로 번들 다시 빌드)");
                try { BuildPipe(); } catch (System.Exception e) { Log.Warning("[R6] 쇠파이프 모델 실패: " + e.Message); }
            }
        }

        void BuildPipe()
        {
            // Without a ChildLocator or a HandR bone, nothing is built and pipeObj stays null.
            // LateUpdate then returns early and no pipe appears.
            if (!childLocator) return;
            var hand = childLocator.FindChild("HandR");
            if (!hand) return;
            // 위치와 축은 GearSword 의 것을 그대로 따른다.
            var basis = childLocator.FindChild("GearSword");

            // 재질은 한 번만 만들어 공유한다.
            if (!pipeMat)
            {
                Material src = null;
                try
                {
                    src = Materials.LoadMaterial(CharacterBase<HenrySurvivor>.instance.assetBundle, "matR6Gears");
                }
                catch { }
                // The copied material is shared by every pipe built later. If loading fails,
                // pipeMat stays null, the next build tries again, and the mesh keeps the default
                // primitive material.
                if (src) { pipeMat = new Material(src); pipeMat.mainTexture = null; pipeMat.color = pipeColor; }
            }

            var go = new GameObject(PipeChild);
            // The pipe is parented beside GearSword with the same local pose, so it sits where the
            // sword does. If there is no GearSword, it sits at the hand's origin.
            go.transform.SetParent(basis ? basis.parent : hand, false);
            if (basis) { go.transform.localPosition = basis.localPosition; go.transform.localRotation = basis.localRotation; }
            pipeObj = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            pipeObj.name = "PipeMesh";
            var col = pipeObj.GetComponent<Collider>();
            // The primitive's collider is removed, so the held pipe never collides with anything.
            if (col) Object.Destroy(col);
            pipeObj.transform.SetParent(go.transform, false);
            // The cylinder primitive is 2 units tall along Y and 1 unit wide. Rotating it lays it
            // along local Z, and a Y scale of half the length gives the full length. With the
            // defaults, it is 1 unit long and 0.08 wide, and its centre sits 0.4 units back.
            pipeObj.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            pipeObj.transform.localPosition = new Vector3(0f, 0f, -pipeLength * 0.4f);
            pipeObj.transform.localScale = new Vector3(pipeThickness, pipeLength * 0.5f, pipeThickness);
            var mr = pipeObj.GetComponent<MeshRenderer>();
            if (mr && pipeMat) mr.sharedMaterial = pipeMat;
        }

        /// <summary>
        /// Stays -1 until Start finds the animator layer.
        /// </summary>
        int gestureLayer = -1;

        void LateUpdate()
        {
            if (!pipeObj) return;
            // 다른 장비를 들고 있지 않거나 GearSword 자리일 때만 파이프를 보인다.
            bool holding = !gear || string.IsNullOrEmpty(gear.HeldChild) || gear.HeldChild == "GearSword";
            // VR 로 직접 조작하는 플레이어 본인에게는 파이프를 숨긴다.
            if (R6VRHand.Active && body && body.hasEffectiveAuthority && body.isPlayerControlled)
                holding = false;
            // SetActive is called only when the state changes, not every frame.
            if (pipeObj.activeSelf != holding) pipeObj.SetActive(holding);
            if (holding) KeepHoldPose();
        }

        // 제스처 레이어가 BufferEmpty 로 돌아오면 GearHold 자세로 다시 넘긴다.
        void KeepHoldPose()
        {
            // The pose is forced only when the gesture layer is idle in BufferEmpty and not
            // blending. A gesture that is already playing, such as a swing, is never cut off.
            if (!modelAnimator || gestureLayer < 0 || !modelAnimator.isActiveAndEnabled) return;
            if (modelAnimator.IsInTransition(gestureLayer)) return;
            if (!modelAnimator.GetCurrentAnimatorStateInfo(gestureLayer).IsName("BufferEmpty")) return;
            modelAnimator.CrossFadeInFixedTime("GearHold", 0.15f, gestureLayer);
        }
    }
}
