/*
 * Rewrites the alpha of every live particle of the ParticleSystem on the same object, each frame.
 * LateUpdate copies the particles into a buffer and multiplies the plane and camera-distance
 * factors into one keep value. It stores that value as the start colour's alpha and writes the
 * particles back.
 */
using UnityEngine;

namespace EvriNia
{
    /// <summary>
    /// Fades each particle of the attached ParticleSystem: particles below an optional
    /// ground plane or behind an optional wall plane fade out, and particles close to
    /// the camera are dimmed.
    /// </summary>
    public sealed class SasukeParticleFade : MonoBehaviour
    {
        public Vector3 normal = Vector3.up;
        public Vector3 ground;
        public Vector3 wall;
        public Vector3 wallNormal;
        public bool hasGround, hasWall;

        private ParticleSystem ps;
        private ParticleSystem.Particle[] buf;

        private void LateUpdate()
        {
            if (!ps)
            {
                ps = GetComponent<ParticleSystem>();
                if (!ps) return;
                // Sized once from maxParticles when the system is first found; later changes to
                // that limit are not picked up.
                buf = new ParticleSystem.Particle[ps.main.maxParticles];
            }
            int n = ps.GetParticles(buf);
            if (n == 0) return;
            Camera cam = Camera.main;
            Vector3 c = cam ? cam.transform.position : Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                Vector3 p = buf[i].position;
                float size = buf[i].GetCurrentSize(ps);
                float keep = 1f;
                // Particles on the plane keep their full alpha; those that fall below it fade out quickly.
                if (hasGround)
                {
                    float gd = Vector3.Dot(p - ground, normal);
                    // Signed distance is measured in particle sizes: for size 1, keep is 0 at 0.05
                    // below the plane, about 0.11 on it, and 1 from 0.4 above.
                    keep *= Mathf.Clamp01((gd + size * 0.05f) / (size * 0.45f));
                }
                if (hasWall)
                {
                    float wd = Vector3.Dot(p - wall, wallNormal);
                    keep *= Mathf.Clamp01((wd + size * 0.05f) / (size * 0.45f));
                }
                // Near the camera: down to 12% alpha at 3m, full alpha from 12m on.
                if (cam) keep *= Mathf.Lerp(0.12f, 1f, Mathf.Clamp01(((p - c).magnitude - 3f) / 9f));
                Color32 col = buf[i].startColor;
                // This replaces the start alpha instead of scaling it, so the result depends only
                // on this frame's position.
                col.a = (byte)(255f * keep);
                buf[i].startColor = col;
            }
            ps.SetParticles(buf, n);
        }
    }
}
