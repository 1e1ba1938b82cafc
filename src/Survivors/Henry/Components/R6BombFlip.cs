/*
 * Spins the character's visible model during a bomb jump and leaves the physics body alone. A
 * caller starts a spin with Begin, passing the launch direction and the time for one turn.
 * LateUpdate then adds to the angle each frame and turns the model's "Root" child around the
 * body's core position. The spin stops on ground contact, after a short spell with almost no
 * vertical motion, on death, when the component is disabled, or at a time cap. Spinning,
 * TotalAngle, Axis and CurrentRotation let other code read the current spin.
 */
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    // 폭탄 점프 중 모델의 Root 를 회전시킨다. 떠 있는 동안만 돌고, 땅에 닿으면 멈춘다.
    // 몸(키네마틱 컨트롤러)은 그대로 두고 모델(Root)만 몸 중심을 기준으로 돈다.
    public class R6BombFlip : MonoBehaviour
    {
        const float MinAirTime = 0.25f;   // 바로 땅에 닿는다고 종료하지 않는 구간
        const float MaxTime = 8f;         // 회전이 끝나지 않는 경우의 보험
        const float StillTime = 0.15f;    // 위아래로 거의 움직이지 않는 상태가 이만큼 지속되면 땅으로 본다

        CharacterBody body;
        CharacterMotor motor;
        Transform root;
        /// <summary>
        /// A negative value means idle. Begin sets it to 0, Stop sets it back to -1, and Spinning
        /// is derived from it.
        /// </summary>
        float time = -1f;
        float degPerSec = 360f / 0.7f;                // 기본 폭탄 점프는 0.7초에 한 바퀴
        Vector3 dir;                      // 수평 이동 방향 — 회전축은 위쪽과의 외적
        float angle;
        Vector3 lastPos;
        float stillTimer;

        public bool Spinning => time >= 0f;
        public float TotalAngle => angle;

        // 이동 방향의 오른쪽 수평 축 — 회전축.
        public Vector3 Axis => dir == Vector3.zero ? Vector3.zero : Vector3.Cross(Vector3.up, dir);

        // 현재 회전. 돌지 않으면 단위 회전을 돌려준다.
        public Quaternion CurrentRotation => Spinning && dir != Vector3.zero
            ? Quaternion.AngleAxis(angle, Axis) : Quaternion.identity;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
        }

        // flatDir : 폭탄 점프로 도약시킨 수평 방향. 위로 뛸 때는 Vector3.zero — 그때는
        //           실제 이동 방향으로 회전축을 잡는다.
        // secondsPerTurn : 한 바퀴 도는 데 걸리는 시간.
        public void Begin(Vector3 flatDir, float secondsPerTurn)
        {
            flatDir.y = 0f;
            // Directions shorter than 0.1 are treated as "no direction", so the axis is taken
            // later from the real movement.
            dir = flatDir.sqrMagnitude > 0.01f ? flatDir.normalized : Vector3.zero;
            // The 0.1 s floor caps the speed at 3600°/s. For example, secondsPerTurn 0.5 gives
            // 720°/s.
            degPerSec = 360f / Mathf.Max(0.1f, secondsPerTurn);
            time = 0f;
            angle = 0f;
            stillTimer = 0f;
            lastPos = transform.position;
        }

        public void Stop() => time = -1f;
        void OnDisable() => Stop();

        void LateUpdate()
        {
            if (time < 0f) return;
            // A destroyed body or a dead character ends the spin at once, so a corpse doesn't keep
            // turning.
            if (!body || (body.healthComponent && !body.healthComponent.alive)) { Stop(); return; }
            // Root is looked up on the first spinning frame and then cached. If the model has no
            // "Root" child, the spin is cancelled instead of retried every frame.
            if (!root)
            {
                var mdl = GetComponent<ModelLocator>();
                var cl = mdl && mdl.modelTransform ? mdl.modelTransform.GetComponent<ChildLocator>() : null;
                root = cl ? cl.FindChild("Root") : null;
                if (!root) { Stop(); return; }
            }

            float dt = Time.deltaTime;
            time += dt;
            var pos = transform.position;

            // 발사 방향을 받지 못했다면 실제 이동 방향으로 잡는다.
            if (dir == Vector3.zero && dt > 0f)
            {
                // Only horizontal speed above 2 units/s (sqrMagnitude > 4) sets the axis. Slower
                // drift leaves dir at zero, and then no rotation is applied.
                var v = (pos - lastPos) / dt;
                v.y = 0f;
                if (v.sqrMagnitude > 4f) dir = v.normalized;
            }

            // 발사 직후에는 착지로 보지 않는다.
            if (time >= MinAirTime)
            {
                bool grounded = motor && motor.isGrounded;
                // stillTimer grows while the height changes by less than 0.002 per frame, and any
                // larger change resets it. At 60 fps, about 9 quiet frames reach StillTime (0.15
                // s).
                stillTimer = Mathf.Abs(pos.y - lastPos.y) < 0.002f ? stillTimer + dt : 0f;
                if (grounded || stillTimer >= StillTime) { lastPos = pos; Stop(); return; }
            }
            // lastPos is refreshed every frame, so the speed and stillness checks always compare
            // two consecutive frames.
            lastPos = pos;

            if (time >= MaxTime) { Stop(); return; }
            if (dir == Vector3.zero) return;

            // The angle is never wrapped, so TotalAngle reports the full turn count. Only the
            // rotation built from it uses the value modulo 360.
            angle += degPerSec * dt;
            var rot = Quaternion.AngleAxis(angle % 360f, Vector3.Cross(Vector3.up, dir));

            // 몸 중심을 기준으로 Root 를 돌린다.
            var center = body.corePosition;
            // Both the offset from the core and the orientation are rotated, so Root orbits the
            // body centre instead of turning about its own pivot.
            root.position = center + rot * (root.position - center);
            root.rotation = rot * root.rotation;
        }
    }
}
