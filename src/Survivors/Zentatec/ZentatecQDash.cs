using EntityStates;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Zentatec
{
    // Q 대쉬 — 장비 키 입력을 갈래별 대쉬로 나누는 입력 라우터.
    //   앞      → 들이받기 (6s)  : moveVector ≈ 0 또는 앞 성분이 절반 넘김
    //   좌·우·후 → 빠른 대쉬 (2s)  : moveVector 안의 기울임 각도로 분기
    // 쿨은 갈래마다 따로 관리한다.
    public class ZentatecQDash : MonoBehaviour
    {
        public const float FrontCooldown = 6f;
        public const float SideCooldown = 2f;

        private CharacterBody body;
        private RoR2.EntityStateMachine bodyMachine;

        private float frontReady;
        private float sideReady;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        private void Start()
        {
            // Looked up in Start rather than Awake; until it is found, Update does nothing.
            bodyMachine = RoR2.EntityStateMachine.FindByCustomName(gameObject, "Body");
        }

        private void Update()
        {
            if (!body || !bodyMachine || !body.inputBank) return;
            // Only the owning player's client reads input and starts the dash; other clients see
            // the state through the machine's sync.
            if (!body.hasEffectiveAuthority || !body.isPlayerControlled) return;
            if (!body.inputBank.activateEquipment.justPressed) return;
            if (body.healthComponent && !body.healthComponent.alive) return;
            // A press during either dash is dropped outright; it neither queues nor starts a
            // cooldown.
            if (bodyMachine.state is ZentatecFrontDashState || bodyMachine.state is ZentatecSideDashState) return;

            Vector3 aim = ZentatecDashUtil.AimFlat(body.inputBank, transform);
            Vector3 move = body.inputBank.moveVector; move.y = 0f;

            // 앞 기울기 — 입력 없음 또는 앞 성분이 절반 넘김
            if (move.sqrMagnitude < 0.01f || Vector3.Dot(move.normalized, aim) > 0.5f)
            {
                // A front press on cooldown is dropped; it never falls through to the side dash.
                if (Time.time < frontReady) return;
                // The cooldown starts only if the interrupt was accepted, so a refused press costs
                // nothing.
                if (bodyMachine.SetInterruptState(new ZentatecFrontDashState(), InterruptPriority.PrioritySkill))
                    frontReady = Time.time + FrontCooldown;
                return;
            }

            if (Time.time < sideReady) return;
            // Signed angle about up, from aim to move: positive is right, negative is left, near
            // ±180 is back.
            float relativeAngle = Vector3.SignedAngle(aim, move.normalized, Vector3.up);
            if (bodyMachine.SetInterruptState(new ZentatecSideDashState { relativeAngle = relativeAngle }, InterruptPriority.PrioritySkill))
                sideReady = Time.time + SideCooldown;
        }
    }
}
