/*
 * Three trails follow the body and emit while the jetpack dives or the ultimate descends. Start
 * builds them only if the flame material loads, swapping in the beam_liquid_hot texture when
 * present; LateUpdate switches emission, and OnDestroy frees the material clone.
 */
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Danny;

/// Continuous energy ribbons for Danny's dive.
public sealed class DannyDiveTrail : MonoBehaviour
{
    private DannyJetpack jet;
    private DannyBodyDriver driver;
    private TrailRenderer[] trails;
    private Material material;
    private bool emitting;

    private void Start()
    {
        jet = GetComponent<DannyJetpack>();
        driver = GetComponent<DannyBodyDriver>();
        var source = DannyJetpack.Assets ? DannyJetpack.Assets.LoadAsset<Material>("DannyJetFlame") : null;
        if (!source) return;
        material = new Material(source);
        var trailTexture = DannyJetpack.Assets.LoadAsset<Texture2D>("beam_liquid_hot");
        if (trailTexture) material.mainTexture = trailTexture;
        trails = new TrailRenderer[3];
        for (var i = 0; i < trails.Length; i++)
        {
            var part = new GameObject("Danny Dive Energy Ribbon " + i);
            part.transform.SetParent(transform, false);
            // Spread at −.45, 0 and .45 across, .8 up and .15 behind; the middle trail is wider
            // (1.3 against .65).
            part.transform.localPosition = new Vector3((i - 1) * .45f, .8f, -.15f);
            var trail = part.AddComponent<TrailRenderer>();
            trails[i] = trail;
            trail.sharedMaterial = material;
            trail.time = .32f;
            trail.minVertexDistance = .12f;
            trail.widthMultiplier = i == 1 ? 1.3f : .65f;
            trail.emitting = false;
            // Width and alpha both taper to zero at the tail while colour shifts from gold to red.
            trail.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(new Color(1f, .85f, .25f), 0f), new GradientColorKey(new Color(1f, .18f, .02f), 1f) },
                new[] { new GradientAlphaKey(.9f, 0f), new GradientAlphaKey(0f, 1f) });
            trail.colorGradient = gradient;
        }
    }
    private void LateUpdate()
    {
        var active = (jet && jet.IsDiving) || (driver && driver.UltimateDescending);
        // trails stays null when the material failed to load, so nothing is driven.
        if (trails == null) return;
        foreach (var trail in trails)
        {
            // Clearing as emission starts drops old points so a new dive does not draw a ribbon
            // back to the last one.
            if (active && !emitting) trail.Clear();
            trail.emitting = active;
        }
        emitting = active;
    }
    private void OnDestroy() { if (material) Destroy(material); }
}
