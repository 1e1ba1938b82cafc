/*
 * Runs a scripted contact test for a thrown projectile inside a live run and ends the game when it
 * finishes. Run is a coroutine that lifts the player's body onto a flat cube arena and spawns a
 * Lemurian. It pins that Lemurian and gives it a single 0.1 m hurtbox. It then fires projectiles
 * through Fire and reads health loss and static counters after short waits. Each outcome goes
 * through Check as a QUALITY_CHECK log line. A RUN_POLISH_TEST file containing WALL cuts the run
 * down to the wall-block check alone.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using UnityEngine;

namespace EvriNia
{
    public static class SasukeQualityContact
    {
        /// <summary>
        /// Every result is one log line, "QUALITY_CHECK name PASS|FAIL detail", so an external
        /// reader can scan the log.
        /// </summary>
        private static void Check(string name, bool ok, string detail = "")
        { Log.Info("QUALITY_CHECK " + name + " " + (ok ? "PASS" : "FAIL") + " " + detail); }

        /// <summary>
        /// Fires with 84 damage, no force and no crit, owned by the player's body. The disc checks
        /// below compare health loss against this 84.
        /// </summary>
        private static void Fire(CharacterBody b, Vector3 p, Vector3 direction)
        { ProjectileManager.instance.FireProjectile(DemonWindShuriken.projectile, p, DemonWindShuriken.FlightRotation(direction), b.gameObject, 84f, 0f, false); }

        /// <summary>
        /// Must be driven as a coroutine, because every phase yields so physics and projectiles can
        /// act before a reading. It always ends in Application.Quit.
        /// </summary>
        public static IEnumerator Run(CharacterBody b)
        {
            Directory.CreateDirectory(Path.Combine(SasukeVisual.Assets, "QualityEvidence"));
            // Disabling directors keeps other monsters from spawning into the arena and changing
            // the measured health.
            foreach (var director in UnityEngine.Object.FindObjectsOfType<CombatDirector>()) director.enabled = false;
            // Zone colliders are switched off so they cannot act on the body once it is lifted 120
            // m above its start.
            foreach (var zone in UnityEngine.Object.FindObjectsOfType<MapZone>()) { Collider z = zone.GetComponent<Collider>(); if (z) z.enabled = false; }
            var probe = b.gameObject.AddComponent<CML2InputProbe>(); probe.body = b; probe.aim = Vector3.forward;
            Vector3 origin = b.footPosition + Vector3.up * 120f;
            GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ground.name = "QA flat ground"; ground.layer = LayerIndex.world.intVal;
            // The cube is 1 m tall with its centre 0.55 m below origin, so its top sits at origin
            // - 0.05 and the body lands almost in place.
            ground.transform.position = origin - Vector3.up * 0.55f; ground.transform.localScale = new Vector3(160f, 1f, 160f);
            b.characterMotor.Motor.SetPosition(origin, true);
            b.characterMotor.velocity = Vector3.zero;
            // Syncs transforms so the new ground collider and body position count before the next
            // physics step.
            Physics.SyncTransforms();
            yield return new WaitForSeconds(.4f);

            // Re-read after settling, so later positions are measured from the real foot height.
            origin = b.footPosition;
            CharacterMaster master = new MasterSummon {
                masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/LemurianMaster"),
                position = origin + Vector3.forward * 12f, rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true
            }.Perform();
            yield return new WaitForSeconds(.3f);
            CharacterBody target = master.GetBody();
            foreach (BaseAI ai in master.GetComponents<BaseAI>()) ai.enabled = false;
            // With zero armor and zero regen, health loss equals projectile damage exactly. The
            // large pool keeps repeated 84-damage hits from killing the target.
            target.baseMaxHealth = 100000f; target.baseRegen = 0f; target.baseArmor = 0f; target.RecalculateStats();
            target.healthComponent.health = 100000f;
            var pin = target.gameObject.AddComponent<SasukeStormTest.StormTargetPin>(); pin.body = target;
            pin.point = origin + Vector3.forward * 12f;
            foreach (HurtBox box in target.GetComponentsInChildren<HurtBox>()) {
                Collider c = box.GetComponent<Collider>();
                // Original hurtboxes are logged, then disabled, so only the known sphere below can
                // register a hit.
                if (c) { Log.Info("QUALITY_ORIGINAL_HURTBOX name=" + box.name + " center=" + c.bounds.center + " extent=" + c.bounds.extents); c.enabled = false; }
            }
            GameObject precise = new GameObject("QA known .1m hurtbox");
            precise.layer = LayerIndex.entityPrecise.intVal;
            precise.transform.SetParent(target.transform, false);
            precise.transform.position = origin + Vector3.forward * 12f + Vector3.up * 4f;
            // Radius 0.1 m on the entityPrecise layer, set 4 m above the pin point, gives each
            // shot a small, exact target.
            SphereCollider sphere = precise.AddComponent<SphereCollider>(); sphere.radius = .1f; sphere.isTrigger = true;
            HurtBox box2 = precise.AddComponent<HurtBox>(); box2.healthComponent = target.healthComponent;
            box2.teamIndex = TeamIndex.Monster; box2.hurtBoxGroup = target.hurtBoxGroup;
            Physics.SyncTransforms(); yield return new WaitForSeconds(.2f);

            bool right = File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("WALL");
            int foreground = 0;
            // In wall mode the array is empty and both disc checks are skipped. Otherwise it tests
            // forward, up-forward, down-forward and a sideways diagonal.
            Vector3[] horizontal = right ? new Vector3[0]
                : new[] { Vector3.forward, new Vector3(0, .7f, .7f).normalized, new Vector3(0, -.7f, .7f).normalized, new Vector3(.6f, .4f, .7f).normalized };
            foreach (Vector3 d in horizontal) {
                Quaternion r = DemonWindShuriken.FlightRotation(d);
                foreach (float offset in new[] { .85f, 1.3f }) {
                    // Launches 12 m back along the flight direction, shifted sideways along the
                    // disc's rotated right axis. At offset 0.85 the shot must deal 84 damage
                    // within 0.1; at 1.3 it must deal none.
                    Vector3 p = precise.transform.position - d * 12f + r * Vector3.right * offset;
                    float old = target.healthComponent.health; int hits = DemonWindImpact.Hits;
                    Fire(b, p, d); yield return new WaitForSeconds(.2f);
                    float loss = old - target.healthComponent.health;
                    string tag = "ControlledDisc" + foreground + "Offset" + offset;
                    bool expected = offset < 1f ? Mathf.Abs(loss - 84f) < .1f : loss == 0f;
                    Check(tag, expected, "loss=" + loss + " targetRadius=.1 centerOffset=" + offset + " hits=" + (DemonWindImpact.Hits - hits));
                    yield return new WaitForSeconds(3.1f);
                }
                foreground++;
            }
            if (!right) {
                float old = target.healthComponent.health;
                // Launched 0.5 m above the target line instead of sideways. Any damage here fails,
                // even though a 0.85 m sideways offset still hits.
                Fire(b, precise.transform.position - Vector3.forward * 12f + Vector3.up * .5f, Vector3.forward);
                yield return new WaitForSeconds(.25f);
                Check("ThinDiscVerticalMiss", old == target.healthComponent.health, "");
                yield return new WaitForSeconds(3.1f);
            }

            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = "QA real obstruction"; wall.layer = LayerIndex.world.intVal;
            // The 8×9×0.5 m wall stands halfway along the 12 m path, so the shot must be stopped
            // before the target.
            wall.transform.position = precise.transform.position - Vector3.forward * 6f; wall.transform.localScale = new Vector3(8f, 9f, .5f);
            Physics.SyncTransforms();
            Log.Info("QUALITY_WALL_GEOMETRY target=" + precise.transform.position + " wall=" + wall.GetComponent<Collider>().bounds +
                     " launch=" + (precise.transform.position - Vector3.forward * 12f));
            float before = target.healthComponent.health;
            Fire(b, precise.transform.position - Vector3.forward * 12f, Vector3.forward);
            yield return new WaitForSeconds(.3f);
            Check("ControlledWorldBlock", before == target.healthComponent.health, "");
            // Wall-only mode ends the run here.
            if (right) { Log.Info("QUALITY_WALL_END"); Application.Quit(); yield break; }
            UnityEngine.Object.Destroy(wall); yield return new WaitForSeconds(.15f); Physics.SyncTransforms();

            int before10 = DemonWindRemnant.Created;
            // Fired straight down from 5 m up, to hit the ground and leave exactly one remnant.
            Fire(b, origin + new Vector3(4, 5, 6), Vector3.down);
            yield return new WaitForSeconds(.3f);
            Check("GroundRemnantCreated", DemonWindRemnant.Created == before10 + 1, "created=" + (DemonWindRemnant.Created - before10) + " impact=" + DemonWindImpact.LastPoint);
            DemonWindRemnant remnant = UnityEngine.Object.FindObjectsOfType<DemonWindRemnant>().FirstOrDefault();
            // A remnant counts as cosmetic only when it has no colliders and no ProjectileDamage
            // anywhere under it.
            if (remnant) Check("RemnantCosmetic", remnant.GetComponentsInChildren<Collider>().Length == 0 && remnant.GetComponentsInChildren<ProjectileDamage>().Length == 0, "");
            yield return SasukeStormTest.Record("GroundRemnant", 1.2f, b, "effect");
            yield return new WaitForSeconds(7.5f);
            // The Unity bool test is false once the remnant is destroyed, or when none was found.
            // So the pair requires it alive at the first check and gone at the second.
            Check("RemnantBeforeTen", remnant, "");
            yield return new WaitForSeconds(1.4f);
            Check("RemnantAfterTen", !remnant, "");

            UnityEngine.Object.Destroy(precise);
            // Target and hurtbox are removed first, so the 420-damage shot lands on bare ground.
            UnityEngine.Object.Destroy(master.gameObject);
            yield return new WaitForSeconds(.2f);
            Vector3 point = origin + Vector3.forward * 12f;
            ProjectileManager.instance.FireProjectile(CML2Fire.projectile, point + Vector3.up * 5f, Quaternion.LookRotation(Vector3.down), b.gameObject, 420f, 0f, false);
            yield return SasukeStormTest.Record("CML2FinalGroundBridge", 7.5f, b, "blast");
            // After the 7.5 s recording, no burn-feed or fire-impact objects may remain.
            Check("BridgeCleanup", UnityEngine.Object.FindObjectsOfType<CML2BurnFeed>().Length == 0 && UnityEngine.Object.FindObjectsOfType<SasukeStormFireImpact>().Length == 0, "");
            Log.Info("QUALITY_CONTACT_END");
            UnityEngine.Object.Destroy(probe); UnityEngine.Object.Destroy(ground);
            Application.Quit();
        }
    }
}
