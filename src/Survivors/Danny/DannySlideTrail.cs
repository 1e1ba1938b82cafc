/*
 * Draws two blue trails at the feet while the driver reports sliding. Start builds both trail
 * objects once from a copy of a material in DannyJetpack's asset bundle; without that material no
 * trails exist and LateUpdate does nothing. Each frame, LateUpdate places the trails on either
 * side of the horizontal direction of travel and turns emission on or off with the slide flag.
 */
namespace EvriNia.Survivors.Danny
{
    using RoR2;
    using UnityEngine;

    public sealed class DannySlideTrail : MonoBehaviour
    {
        DannyBodyDriver driver;
        CharacterBody body;
        CharacterMotor motor;
        Material material;
        TrailRenderer[] trails;
        bool active;

        void Start()
        {
            driver = GetComponent<DannyBodyDriver>();
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            Material core = DannyJetpack.Assets ? DannyJetpack.Assets.LoadAsset<Material>("DannyJetFlame") : null;
            if (!core) return;
            // A private copy, so the texture change leaves the shared asset untouched; OnDestroy
            // frees it.
            material = new Material(core);
            Texture2D ring = DannyJetpack.Assets.LoadAsset<Texture2D>("beam_generic_2");
            if (ring) material.mainTexture = ring;
            trails = new TrailRenderer[2];
            for (int i = 0; i < 2; i++)
            {
                GameObject child = new GameObject("Danny Blue Slide Trail " + i);
                child.transform.SetParent(transform, false);
                TrailRenderer tr = child.AddComponent<TrailRenderer>();
                trails[i] = tr;
                tr.sharedMaterial = material;
                // Each trail lives 0.24 s and stays off until a slide begins.
                tr.time = .24f; tr.minVertexDistance = .08f; tr.emitting = false;
                tr.widthMultiplier = .55f;
                tr.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
                Gradient gradient = new Gradient();
                gradient.SetKeys(new[] { new GradientColorKey(new Color(.235f, .518f, .973f), 0f), new GradientColorKey(new Color(.12f, .3f, 1f), 1f) },
                    new[] { new GradientAlphaKey(.85f, 0f), new GradientAlphaKey(0f, 1f) });
                tr.colorGradient = gradient;
            }
        }

        void LateUpdate()
        {
            if (trails == null) return;
            bool slide = driver && driver.Sliding;
            Vector3 velocity = Vector3.ProjectOnPlane(motor.velocity, Vector3.up);
            // The side axis is up crossed with horizontal velocity. Below about 0.32 m/s (a
            // squared length of 0.1), world forward is used instead.
            Vector3 side = Vector3.Cross(Vector3.up, velocity.sqrMagnitude > .1f ? velocity.normalized : Vector3.forward);
            for (int i = 0; i < 2; i++)
            {
                // Trails sit 0.15 m above the feet and 0.35 m to each side.
                trails[i].transform.position = body.footPosition + Vector3.up * .15f + side * (i == 0 ? -.35f : .35f);
                // Clearing at the start of a slide drops old points, so no streak joins the
                // previous slide to this one.
                if (slide && !active) trails[i].Clear();
                trails[i].emitting = slide;
            }
            active = slide;
        }

        void OnDestroy()
        {
            if (material) Destroy(material);
        }
    }
}
