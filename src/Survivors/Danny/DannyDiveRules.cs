/*
 * Dive geometry and its markers. DannyDiveRules turns an aim into a dive direction at least the
 * tuned minimum angle below horizontal, grows the impact radius with height, raises damage with
 * heat, and finds a landing by sweeping a capsule along that direction and confirming floor with a
 * downward ray. DannyDiveMarker draws a ring, plus optionally a clone of the Huntress arrow-rain
 * indicator, placed on that surface and tinted by heat. DannyDivePulse spawns the impact effect
 * scaled to the radius.
 */
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Danny;

public static class DannyDiveRules
{
    public static float Radius => DannyTuning.DiveRadius;
    public static float RadiusForHeight(float height)
    {
        // Height 0 gives Radius and DiveHeightForMaximum or more gives the maximum; the Max keeps
        // the result from falling below Radius.
        return Mathf.Lerp(Radius, Mathf.Max(Radius, DannyTuning.DiveMaximumRadius), Mathf.Clamp01(height / DannyTuning.DiveHeightForMaximum));
    }
    public static float Speed => DannyTuning.DiveSpeed;
    /// <summary>
    /// Heat is clamped to 0–100, so heat 50 adds half the bonus.
    /// </summary>
    public static float DamageCoefficient(float heat) { return DannyTuning.DiveBaseDamage + Mathf.Clamp01(heat / 100f) * DannyTuning.DiveHeatBonus; }
    public static Vector3 Direction(Vector3 aim)
    {
        var horizontal = Vector3.ProjectOnPlane(aim, Vector3.up);
        // Aim with no horizontal part dives straight down.
        if (horizontal.sqrMagnitude < .0001f) return Vector3.down;
        // Atan2(−y, horizontal) is the angle below horizontal; aiming up or shallower than the
        // minimum is raised to the minimum.
        var angle = Mathf.Max(DannyTuning.DiveMinimumAngle * Mathf.Deg2Rad, Mathf.Atan2(-aim.y, horizontal.magnitude));
        return horizontal.normalized * Mathf.Cos(angle) + Vector3.down * Mathf.Sin(angle);
    }
    public static bool FindLanding(Vector3 feet, Vector3 aim, out Vector3 point, out Vector3 normal)
    {
        // Default capsule: radius 0.48 with sphere centres 0.52 and 1.65 above the feet.
        return FindLanding(feet, aim, 0.48f, 0.52f, 1.65f, out point, out normal);
    }
    public static bool FindLanding(CharacterBody body, Vector3 aim, out Vector3 point, out Vector3 normal)
    {
        var bounds = body.characterMotor.Motor.Capsule.bounds;
        // Radius is the widest horizontal extent plus .02; bottom and top are the sphere-centre
        // heights relative to the feet.
        var radius = Mathf.Max(bounds.extents.x, bounds.extents.z) + 0.02f;
        return FindLanding(body.footPosition, aim, radius, bounds.min.y + radius - body.footPosition.y, bounds.max.y - radius - body.footPosition.y, out point, out normal);
    }
    private static bool FindLanding(Vector3 feet, Vector3 aim, float radius, float bottom, float top, out Vector3 point, out Vector3 normal)
    {
        var direction = Direction(aim);
        point = feet;
        normal = Vector3.up;
        // Max keeps the upper point from falling below the lower one; the sweep reaches 600 units
        // and ignores triggers.
        if (!Physics.CapsuleCast(feet + Vector3.up * bottom, feet + Vector3.up * Mathf.Max(top, bottom), radius, direction, out var hit, 600f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return false;
        // Surfaces steeper than about 69.5° (normal y < .35) are rejected.
        if (hit.normal.y < .35f) return false;
        // Steps .03 short of the hit, rises .75 and casts down 1.6 to find floor; on any failure
        // point stays at the feet and normal up.
        if (!Physics.Raycast(feet + direction * Mathf.Max(0f, hit.distance - .03f) + Vector3.up * .75f, Vector3.down, out var surface, 1.6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || surface.normal.y < .35f) return false;
        point = surface.point;
        normal = surface.normal;
        return true;
    }
}

public sealed class DannyDiveMarker : MonoBehaviour
{
    private LineRenderer ring;
    private Material material;
    private GameObject bubble;
    public void Initialize(bool useBubble, float radius = 0f)
    {
        var ringMaterial = DannyJetpack.Assets ? DannyJetpack.Assets.LoadAsset<Material>("DannyJetFlame") : null;
        // Without the flame material no ring is made, leaving only the bubble if requested; the
        // ring is a unit circle that SetRadius scales.
        if (ringMaterial)
        {
            material = new Material(ringMaterial);
            material.mainTexture = Texture2D.whiteTexture;
            ring = gameObject.AddComponent<LineRenderer>();
            ring.sharedMaterial = material;
            ring.useWorldSpace = false;
            ring.loop = true;
            ring.positionCount = 96;
            ring.widthMultiplier = .12f;
            ring.startColor = ring.endColor = new Color(1f, .65f, .08f, .8f);
            for (var i = 0; i < 96; i++)
            {
                var angle = i * Mathf.PI * 2f / 96f;
                ring.SetPosition(i, new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)));
            }
        }
        var template = EntityStates.Huntress.ArrowRain.areaIndicatorPrefab;
        if (useBubble && template)
        {
            // Use Huntress' exact hemisphere mesh and material, then only alter
            // the existing clone's transform.
            bubble = Instantiate(template);
            bubble.name = "Danny Dive Area Indicator";
            bubble.transform.localScale = Vector3.one;
        }
        SetRadius(radius > 0f ? radius : DannyDiveRules.Radius);
    }
    public void SetRadius(float radius)
    {
        if (ring)
            for (var i = 0; i < 96; i++)
            {
                var angle = i * Mathf.PI * 2f / 96f;
                ring.SetPosition(i, new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius);
            }
        if (bubble) bubble.transform.localScale = Vector3.one * radius;
    }
    public void Place(Vector3 point, Vector3 normal, float heat)
    {
        // Lifted .08 along the normal so the ring sits just above the surface.
        transform.position = point + normal * .08f;
        transform.rotation = Quaternion.FromToRotation(Vector3.up, normal);
        if (bubble)
        {
            bubble.transform.position = point;
            bubble.transform.up = normal;
        }
        if (ring)
        {
            // Heat 0 gives gold and 100 red; heat is not clamped here.
            var color = Color.Lerp(new Color(1f, .75f, .1f, .8f), new Color(1f, .15f, .03f, 1f), heat / 100f);
            ring.startColor = ring.endColor = color;
        }
    }
    public void Scale(float value, float alpha)
    {
        // Scales the marker and its ring only; the unparented bubble keeps its own scale.
        transform.localScale = Vector3.one * value;
        if (ring)
        {
            var color = ring.startColor;
            color.a = alpha;
            ring.startColor = ring.endColor = color;
        }
    }
    private void OnDestroy()
    {
        if (material) Destroy(material);
        if (bubble) Destroy(bubble);
    }
}

public static class DannyDivePulse
{
    public static void Spawn(Vector3 point, float heat, float radius = 0f)
    {
        // Does nothing if the impact prefab is unset; scale falls back to the base dive radius.
        if (DannyOriginalEffects.ImpactPrefab)
            EffectManager.SpawnEffect(DannyOriginalEffects.ImpactPrefab, new EffectData { origin = point, scale = radius > 0f ? radius : DannyDiveRules.Radius }, false);
    }
}
