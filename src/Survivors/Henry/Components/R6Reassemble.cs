/*
 * When added to a body, it pulls nearby shattered pieces back onto the model. It claims recent
 * pieces from R6Shatter, hides the character model and freezes each piece's physics and fade. Over
 * Duration seconds it moves each piece toward the bone for its group, or toward the body's
 * position, while turning it upright. At the end it destroys the pieces and unhides the model. The
 * invisibility counter goes up once and down once, so counts held by other code stay balanced.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using RoR2;

namespace EvriNia.Survivors.Henry.Components
{
    // 몸에 붙이면 최근 흩어진 조각들이 몸으로 돌아옴.
    public class R6Reassemble : MonoBehaviour
    {
        public const float Duration = 0.5f;
        public const float SearchRadius = 25f;

        private IEnumerator Start()
        {
            // Only pieces under 6 seconds old qualify. Taking them also removes them from
            // R6Shatter's list, so a second reassembly cannot claim the same pieces.
            var pieces = R6Shatter.TakeRecentPieces(transform.position, SearchRadius, 6f);
            // Returning before the counter is raised means the model is never hidden when there is
            // nothing to animate.
            if (pieces.Count == 0) yield break;

            var modelLocator = GetComponent<ModelLocator>();
            var model = modelLocator ? modelLocator.modelTransform : null;
            var characterModel = model ? model.GetComponent<CharacterModel>() : null;
            if (characterModel) characterModel.invisibilityCount++;   // 원본 모델 숨기기 (조각만 보이게)

            // Start positions and rotations are captured once, so each frame interpolates from a
            // fixed point instead of compounding.
            int n = pieces.Count;
            var from = new Vector3[n];
            var fromRot = new Quaternion[n];
            var targets = new Transform[n];
            for (int i = 0; i < n; i++)
            {
                var piece = pieces[i];
                if (!piece) continue;
                var rb = piece.GetComponent<Rigidbody>();
                if (rb) { rb.isKinematic = true; rb.detectCollisions = false; }   // 날아가는 중 끄집여 돌려도 밀어내지지 않게
                var fade = piece.GetComponent<R6PieceFade>();
                if (fade) fade.enabled = false;      // 합체 중 사라지지 않게
                from[i] = piece.transform.position;
                fromRot[i] = piece.transform.rotation;
                int g = R6Shatter.PieceGroup(piece);
                // The group number parsed from the piece name picks a bone name; -1 or an
                // out-of-range number leaves the target null.
                targets[i] = model && g >= 0 && g < GroupBones.Length ? FindDeep(model, GroupBones[g]) : null;
            }

            float t = 0f;
            while (t < Duration)
            {
                t += Time.deltaTime;
                // SmoothStep eases in and out; at t = 0.125 the raw 0.25 becomes 0.15625.
                float p = Mathf.SmoothStep(0f, 1f, t / Duration);
                // Read every frame so pieces follow a body that is moving.
                var center = transform.position;
                for (int i = 0; i < n; i++)
                {
                    var piece = pieces[i];
                    if (!piece) continue;
                    var goal = targets[i] ? targets[i].position : center;   // 본을 못 찾으면 몸 중심으로 모음
                    piece.transform.position = Vector3.Lerp(from[i], goal, p);
                    piece.transform.rotation = Quaternion.Slerp(fromRot[i], Quaternion.identity, p);   // 끝나면 모델처럼 바로 세움
                }
                yield return null;
            }

            foreach (var piece in pieces) if (piece) Destroy(piece);
            if (characterModel) characterModel.invisibilityCount--;   // 다시 보이기
        }

        // 본 이름으로 자식을 뒤짐 (genericModel 안에 모델이 한 번 더 들어가 있어서 직계가 아님)
        private static Transform FindDeep(Transform root, string name)
        {
            // Depth-first search; the first match in child order wins.
            if (root.name == name) return root;
            foreach (Transform child in root)
            {
                var deep = FindDeep(child, name);
                if (deep) return deep;
            }
            return null;
        }

        // 조각 그룹 번호 → 돌아갈 모델 본 이름
        private static readonly string[] GroupBones = { "Head", "Torso", "ArmL", "ArmR", "LegL", "LegR" };
    }
}
