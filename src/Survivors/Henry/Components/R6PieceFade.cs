/*
 * Shrinks a shattered piece to nothing over its last second, destroys it once R6Shatter.Lifetime
 * has passed, and destroys the piece's generated mesh along with it.
 */
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    // 조각이 서서히 작아지다가 사라짐
    public class R6PieceFade : MonoBehaviour
    {
        public Mesh mesh;
        private float age;
        private Vector3 baseScale;

        private void Start() => baseScale = transform.localScale;

        private void Update()
        {
            age += Time.deltaTime;
            float left = R6Shatter.Lifetime - age;
            // With 0.5 s left the scale is half the base; Max keeps the scale from going negative
            // on a late frame.
            if (left < 1f) transform.localScale = baseScale * Mathf.Max(0f, left);   // 끝 1초 동안 서서히 축소
            if (left <= 0f) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (mesh) Destroy(mesh);
        }
    }
}
