/*
 * Starts a guard when the configured key is pressed and lets it last only while the key is held.
 * On the local player body's authority, a press interrupts the "Guard" state machine with
 * ZentatecGuardState, unless the body is dead, already guarding, or within 1 s of the last guard
 * ending. That state polls KeyHeld to decide when to stop, and on exit calls NoteGuardEnd to start
 * the lockout. InitConfig must run first, because with no key bound both the press check and
 * KeyHeld stay inert.
 */
using BepInEx.Configuration;
using EntityStates;
using EvriNia.Modules;
using EvriNia.Survivors.Henry.SkillStates.R6;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Zentatec
{
    // 다스톤 가드 키: 키(기본 F)를 누르고 있는 동안만 가드, 놓으면 가드 종료.
    public class ZentatecGuardKey : MonoBehaviour
    {
        // 가드 키 설정
        public static ConfigEntry<KeyCode> key;

        private CharacterBody body;
        private EntityStateMachine guardMachine;
        /// <summary>
        /// Time.time before which a new press is ignored.
        /// </summary>
        private float readyTime;                    // 가드가 끝난 뒤 1초 동안 재시작 차단

        public static void InitConfig()
        {
            // Binding only once keeps repeat calls from replacing the entry.
            if (key != null) return;
            key = HenryPlugin.instance.Config.Bind("Zentatec", "GuardKey", KeyCode.F,
                "zentatec109: 이 키를 누르고 있으면 가드");
        }

        /// <summary>
        /// False before InitConfig, so a guard started without config ends on its first check.
        /// </summary>
        public static bool KeyHeld => key != null && Input.GetKey(key.Value);

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void Start()
        {
            guardMachine = EntityStateMachine.FindByCustomName(gameObject, "Guard");
            if (!guardMachine) Log.Warning("[Zentatec] Guard 상태 머신이 없음 → F 키 가드 안 됨");
        }

        private void Update()
        {
            if (key == null || !body || !guardMachine) return;
            if (!body.hasEffectiveAuthority || !body.isPlayerControlled) return;
            // Acts only on the frame the key goes down. Holding the key does not restart the
            // guard.
            if (!Input.GetKeyDown(key.Value)) return;
            if (Time.time < readyTime) return;
            if (body.healthComponent && !body.healthComponent.alive) return;
            // Any R6GuardState, including this derived one, counts as already guarding.
            if (guardMachine.state is R6GuardState) return;
            guardMachine.SetInterruptState(new ZentatecGuardState(), InterruptPriority.Skill);
        }

        // 가드 종료 후 1초 동안 다시 누르기를 막는다
        public void NoteGuardEnd() => readyTime = Time.time + 1f;
    }

    // 키 판정을 ZentatecGuardKey로 바꾼 R6GuardState 파생
    public class ZentatecGuardState : R6GuardState
    {
        protected override bool IsHeld() => ZentatecGuardKey.KeyHeld;

        public override void OnExit()
        {
            var guardKey = GetComponent<ZentatecGuardKey>();
            // Only the authority, whose Update checks readyTime, records the end.
            if (guardKey && isAuthority) guardKey.NoteGuardEnd();
            base.OnExit();
        }
    }
}
