/*
 * Runs a scripted check of a character's fire projectiles as a coroutine. Run sets up an isolated
 * floor high above the body, turns off combat directors and map-zone colliders, then picks one
 * scenario from the text of the RUN_POLISH_TEST marker file. Each scenario fires shots through
 * Fire, records them with Clip as JPEG frames plus a CSV of timings, and reports results through
 * Check as FIRE_CHECK log lines. Impact counts compare the static SasukeStormFireImpact.Created
 * counter before and after each window, so shots measured together must not overlap. Every path
 * ends by quitting the application.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace EvriNia;

public static class SasukeFirePolishTest
{
    /// <summary>
    /// Evidence folder for frames and CSVs; Run creates it before any Clip writes into it.
    /// </summary>
    static string Dir => Path.Combine(SasukeVisual.Assets, "FirePolishEvidence");

    /// <summary>
    /// Only logs, never throws, so a failed check lets later scenarios keep running; each line
    /// reads FIRE_CHECK, the name, PASS or FAIL, then the optional detail.
    /// </summary>
    static void Check(string name, bool ok, string detail = "")
    {
        Log.Info($"FIRE_CHECK {name} {(ok ? "PASS" : "FAIL")} {detail}");
    }

    /// <summary>
    /// Records `seconds` of game time into 960x540 frames. In normal mode the disabled camera is
    /// placed at focus()+offset, looks at focus(), and renders on demand. In gameplay mode it
    /// copies the scene camera and grabs the real screen instead. begin runs once after the clocks
    /// start, so a shot fired there is recorded from its first frame. Frames stay in memory until
    /// the loop ends, which keeps disk writes out of the timed loop.
    /// </summary>
    public static IEnumerator Clip(string name, float seconds, Func<Vector3> focus, Vector3 offset, Action begin = null, bool gameplay = false)
    {
        var camGo = new GameObject("Fire polish capture camera");
        var cam = camGo.AddComponent<Camera>();
        cam.enabled = false;
        cam.depthTextureMode = DepthTextureMode.Depth;
        cam.fieldOfView = gameplay ? 60f : 45f;
        cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = new Color(0.09f, 0.13f, 0.20f);
        var rt = new RenderTexture(960, 540, 24);
        cam.targetTexture = rt;
        // Made only for gameplay capture and null otherwise, which is why it is destroyed
        // conditionally at the end.
        var screenRT = gameplay ? new RenderTexture(Screen.width, Screen.height, 0) : null;
        var tex = new Texture2D(960, 540, TextureFormat.RGB24, false);
        var frames = new List<byte[]>();
        var csv = new StringBuilder();
        float start = Time.time;
        float real = Time.realtimeSinceStartup;
        int index = 0;
        begin?.Invoke();
        // The loop is bounded by scaled game time, but the cadence check below uses real time;
        // timeScale is logged there so any gap between the two can be seen.
        while (Time.time - start < seconds)
        {
            // Waiting for end of frame lets the screen grab read a fully rendered frame.
            yield return new WaitForEndOfFrame();
            // focus is evaluated every frame so the camera follows moving targets; in gameplay
            // mode this pose stays only if no rig with a scene camera is found.
            cam.transform.position = focus() + offset;
            cam.transform.LookAt(focus());
            if (gameplay)
            {
                var main = UnityEngine.Object.FindObjectsOfType<CameraRigController>().FirstOrDefault(x => x.sceneCam);
                if (main)
                {
                    cam.transform.position = main.sceneCam.transform.position;
                    cam.transform.rotation = main.sceneCam.transform.rotation;
                    cam.fieldOfView = main.sceneCam.fieldOfView;
                    // Native camera settings are logged once, on the first frame only.
                    if (index == 0)
                    {
                        Log.Info($"FIRE_NATIVE_CAMERA path={main.sceneCam.actualRenderingPath} depth={main.sceneCam.depthTextureMode} softParticles={QualitySettings.softParticles} output={Screen.width}x{Screen.height}");
                    }
                }
            }
            if (gameplay)
            {
                ScreenCapture.CaptureScreenshotIntoRenderTexture(screenRT);
                // Scale (1,-1) with offset (0,1) flips the screen-sized capture vertically while
                // shrinking it into the 960x540 target.
                Graphics.Blit(screenRT, rt, new Vector2(1f, -1f), new Vector2(0f, 1f));
            }
            else cam.Render();
            // The active render texture is saved and restored around ReadPixels so other rendering
            // keeps its target.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            tex.ReadPixels(new Rect(0, 0, 960, 540), 0, 0);
            tex.Apply();
            frames.Add(tex.EncodeToJPG(91));
            RenderTexture.active = prev;
            // Row format is frame index, game seconds, real seconds, each to six decimals in
            // invariant culture so the separator is always a dot, e.g. "0,0.016667,0.016801".
            csv.AppendLine(index + "," + (Time.time - start).ToString("F6", CultureInfo.InvariantCulture) + "," + (Time.realtimeSinceStartup - real).ToString("F6", CultureInfo.InvariantCulture));
            index++;
        }
        float actualSeconds = Time.realtimeSinceStartup - real;
        // D4 pads indices to four digits (name_0000.jpg) so the files sort in capture order.
        for (int i = 0; i < frames.Count; i++) File.WriteAllBytes(Path.Combine(Dir, name + "_" + i.ToString("D4") + ".jpg"), frames[i]);
        File.WriteAllText(Path.Combine(Dir, name + ".csv"), csv.ToString());
        // Passes when the average real-time rate is at least 30 fps, e.g. 84 frames over 2.8 real
        // seconds gives exactly 30.
        Check("CaptureCadence-" + name, frames.Count / actualSeconds >= 30f, "frames=" + frames.Count + " realSeconds=" + actualSeconds + " fps=" + frames.Count / actualSeconds + " timeScale=" + Time.timeScale);
        UnityEngine.Object.Destroy(tex); if (screenRT) UnityEngine.Object.Destroy(screenRT); UnityEngine.Object.Destroy(rt); UnityEngine.Object.Destroy(camGo);
    }

    /// <summary>
    /// Fires with zero force and no crit, facing `direction`, with b as owner so later lookups by
    /// owner can find the projectile.
    /// </summary>
    static void Fire(CharacterBody b, GameObject prefab, Vector3 p, Vector3 direction, float damage)
    {
        ProjectileManager.instance.FireProjectile(prefab, p, Util.QuaternionSafeLookRotation(direction), b.gameObject, damage, 0f, false);
    }

    /// <summary>
    /// Casts the secondary through the real skill slot twice, once as-is and once after
    /// CML2Controller.Begin. It then fires six alternating shots straight down and one angled
    /// ground shot, checking impact counts and that effects clear.
    /// </summary>
    static IEnumerator CastCheck(CharacterBody b, CML2InputProbe input)
    {
        var slot = b.skillLocator.secondary;
        // Forces the family's first variant so the cast uses a known skill definition.
        slot.SetBaseSkill(slot.skillFamily.variants[0].skillDef);
        input.aim = new Vector3(0f, -0.085f, 1f).normalized;
        for (int large = 0; large < 2; large++)
        {
            // The second pass starts the controller and gives it 1.4 s before casting.
            if (large == 1) { b.GetComponent<CML2Controller>().Begin(); yield return new WaitForSeconds(1.4f); }
            var main = UnityEngine.Object.FindObjectsOfType<CameraRigController>().FirstOrDefault(x => x.sceneCam);
            // Aims at a point 30 units ahead of the scene camera, so the cast follows the view;
            // without a camera the slight downward aim above is kept.
            if (main) input.aim = (main.sceneCam.transform.position + main.sceneCam.transform.forward * 30f - b.corePosition).normalized;
            // Setting stock to 1 makes a charge available for ExecuteIfReady.
            slot.stock = 1;
            int before = SasukeStormFireImpact.Created;
            bool accepted = false;
            yield return Clip(large == 1 ? "GameplayCML2Cast" : "GameplayNormalCast", large == 1 ? 9.8f : 4.2f, () => b.corePosition, Vector3.zero,
                () => { accepted = slot.ExecuteIfReady(); }, true);
            // Passes only if the slot accepted the cast and exactly one new impact appeared during
            // the clip.
            Check("ActualCast" + large, accepted && SasukeStormFireImpact.Created == before + 1, "accepted=" + accepted + " impacts=" + (SasukeStormFireImpact.Created - before));
            if (large == 1) b.GetComponent<CML2Controller>().Revert("fire-polish-focused-check", true);
            yield return new WaitForSeconds(0.8f);
        }
        int afterInitialCaptures = SasukeStormFireImpact.Created;
        // Even i fires SasukeKit.fire at base fire damage, odd i fires CML2Fire.projectile with
        // the extra multiplier; all start 2 units above the core, aim straight down and are 0.12 s
        // apart.
        for (int i = 0; i < 6; i++)
        {
            Fire(b, i % 2 == 0 ? SasukeKit.fire : CML2Fire.projectile, b.corePosition + Vector3.up * 2f, Vector3.down, b.damage * SasukeTuning.FireDamage.Value * (i % 2 == 0 ? 1f : CML2Tuning.FireDamage.Value));
            yield return new WaitForSeconds(0.12f);
        }
        // The 8 s wait lets every impact and effect finish before counting and checking cleanup.
        yield return new WaitForSeconds(8f);
        Check("RepeatedImpactCount", SasukeStormFireImpact.Created == afterInitialCaptures + 6, "impacts=" + (SasukeStormFireImpact.Created - afterInitialCaptures));
        // Cleanup allows surface and flow objects to still exist as long as they are inactive in
        // the hierarchy; impact and burn-feed components must be gone entirely.
        Check("RepeatedCleanup", UnityEngine.Object.FindObjectsOfType<SasukeStormFireImpact>().Length == 0 && UnityEngine.Object.FindObjectsOfType<CML2BurnFeed>().Length == 0 && UnityEngine.Object.FindObjectsOfType<SasukeFireSurface>().All(x => !x.gameObject.activeInHierarchy) && UnityEngine.Object.FindObjectsOfType<SasukeFireFlow>().All(x => !x.gameObject.activeInHierarchy));
        // Target is 12 units right and 8 forward of the feet, fired from 9 units above them, so
        // the shot angles down to the ground.
        Vector3 finalHit = b.footPosition + Vector3.right * 12f + Vector3.forward * 8f;
        Vector3 finalFrom = b.footPosition + Vector3.up * 9f;
        int beforeFinal = SasukeStormFireImpact.Created;
        yield return Clip("CML2GroundFinal", 7.8f, () => finalHit + Vector3.up * 1.5f, new Vector3(15f, 9f, -16f), () => Fire(b, CML2Fire.projectile, finalFrom, (finalHit - finalFrom).normalized, b.damage * SasukeTuning.FireDamage.Value * CML2Tuning.FireDamage.Value));
        Check("FinalIgnitionOneImpact", SasukeStormFireImpact.Created == beforeFinal + 1);
        yield return new WaitForSeconds(1f);
        Check("FinalIgnitionCleanup", UnityEngine.Object.FindObjectsOfType<SasukeStormFireImpact>().Length == 0 && UnityEngine.Object.FindObjectsOfType<CML2BurnFeed>().Length == 0);
        Log.Info("FIRE_CAST_END");
    }

    public static IEnumerator Run(CharacterBody b)
    {
        Directory.CreateDirectory(Dir);
        // The 60 fps cap leaves headroom over the 30 fps cadence Clip requires.
        Application.targetFrameRate = 60;
        // Disabling directors stops spawns, and disabling map-zone colliders keeps a body placed
        // far above the stage from triggering them.
        foreach (var d in UnityEngine.Object.FindObjectsOfType<CombatDirector>()) d.enabled = false;
        foreach (var zone in UnityEngine.Object.FindObjectsOfType<MapZone>())
        {
            var collider = zone.GetComponent<Collider>();
            if (collider) collider.enabled = false;
        }
        var input = b.gameObject.AddComponent<CML2InputProbe>(); input.body = b; input.aim = Vector3.forward;
        Vector3 origin = b.footPosition + Vector3.up * 120f;
        // The 1-unit-thick cube centred 0.55 below origin has its top 0.05 below origin, giving a
        // 450x450 landing surface.
        var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        floor.layer = LayerIndex.world.intVal;
        floor.transform.position = origin - Vector3.up * 0.55f;
        floor.transform.localScale = new Vector3(450f, 1f, 450f);
        floor.GetComponent<Renderer>().material.color = new Color(0.24f, 0.27f, 0.31f);
        // The body is moved directly with zero velocity; SyncTransforms makes physics see the new
        // floor and position at once.
        b.characterMotor.Motor.SetPosition(origin);
        b.characterMotor.velocity = Vector3.zero;
        Physics.SyncTransforms();
        yield return new WaitForSeconds(0.5f);
        // Origin is re-read after 0.5 s of settling so later targets use where the body actually
        // stands.
        origin = b.footPosition;
        Log.Info($"FIRE_BASELINE level={b.level} difficulty={RoR2.Run.instance.selectedDifficulty} items={b.inventory.itemAcquisitionOrder.Count} damage={b.damage} fireCoefficient={SasukeTuning.FireDamage.Value} cml2Multiplier={CML2Tuning.FireDamage.Value}");
        // Scenario keywords are checked in this order and the first match wins, each branch
        // quitting; if the marker file is missing, ReadAllText throws and the coroutine stops
        // here.
        if (File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("FIRE_CURSE"))
        {
            yield return SasukeFireCurseTest.Run(b, input, origin);
            UnityEngine.Object.Destroy(input); UnityEngine.Object.Destroy(floor); Application.Quit(); yield break;
        }
        if (File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("FIRE_STRAIGHT"))
        {
            // Aims pair with names by index; cases 2 and 3 use the large projectile, and case 0
            // gets spin added and must deviate.
            Vector3[] aims = { Vector3.forward, Vector3.forward, Vector3.forward, new Vector3(0.4f,0.45f,1f).normalized, new Vector3(-0.4f,-0.35f,1f).normalized };
            string[] names = { "BeforeGrenadeSpin", "NormalStraight", "CML2Straight", "CML2UpOblique", "NormalDownOblique" };
            for (int i = 0; i < names.Length; i++)
            {
                ProjectileController shot = null; FireStraightProbe probe = null;
                bool large = i == 2 || i == 3;
                // Shots start 45 units above the floor; the camera trails the shot 2 units back
                // along its aim and watches `from` until it is found.
                Vector3 from = origin + Vector3.up * 45f;
                Vector3 aim = aims[i];
                yield return Clip(names[i], 1.25f, () => shot ? shot.transform.position - aim * 2f : from, new Vector3(11f, 4f, -3f) * (large ? 1.7f : 1f), () =>
                {
                    Fire(b, large ? CML2Fire.projectile : SasukeKit.fire, from, aim, b.damage * SasukeTuning.FireDamage.Value * (large ? CML2Tuning.FireDamage.Value : 1f));
                    // The shot is taken as the active projectile owned by b, named with "Sasuke",
                    // nearest to `from`; if none exists the check fails with "missing projectile".
                    shot = System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(UnityEngine.Object.FindObjectsOfType<ProjectileController>(), x => (UnityEngine.Object)x.owner == (UnityEngine.Object)b.gameObject && x.name.StartsWith("Sasuke") && x.gameObject.activeInHierarchy), x => (x.transform.position - from).sqrMagnitude).FirstOrDefault();
                    if (shot)
                    {
                        // Randomized torque of 300 per axis; the spin case passes only if the
                        // probe reports an angle above 10.
                        if (i == 0) { ApplyTorqueOnStart t = shot.gameObject.AddComponent<ApplyTorqueOnStart>(); t.localTorque = Vector3.one * 300f; t.randomize = true; }
                        probe = shot.gameObject.AddComponent<FireStraightProbe>(); probe.origin = from; probe.direction = aim;
                    }
                });
                // Straight cases need angle < 0.1, side < 0.03 and omega < 0.01 at the end of the
                // clip.
                Check(names[i], probe && (i == 0 ? probe.angle > 10f : probe.angle < 0.1f && probe.side < 0.03f && probe.omega < 0.01f), probe ? "angle=" + probe.angle + " side=" + probe.side + " angularVelocity=" + probe.omega + " speed=" + probe.speed : "missing projectile");
                // The shot is removed after measurement so it cannot land during the next case.
                if (shot) UnityEngine.Object.Destroy(shot.gameObject);
                yield return new WaitForSeconds(.8f);
            }
            Check("StraightCleanup", UnityEngine.Object.FindObjectsOfType<SasukeFireSurface>().All(x => !x.gameObject.activeInHierarchy) && UnityEngine.Object.FindObjectsOfType<SasukeFireFlow>().All(x => !x.gameObject.activeInHierarchy));
            Log.Info("FIRE_STRAIGHT_END");
            UnityEngine.Object.Destroy(input); UnityEngine.Object.Destroy(floor); Application.Quit(); yield break;
        }

        if (File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("FIRE_GROUND_ONLY"))
        {
            // Target is 25 units forward, fired from 9 units above origin.
            Vector3 hit = origin + Vector3.forward * 25f;
            Vector3 from = origin + Vector3.up * 9f;
            int before = SasukeStormFireImpact.Created;
            yield return Clip("CML2GroundFinal", 7.8f, () => hit + Vector3.up * 1.5f, new Vector3(21,12,-22), () => Fire(b, CML2Fire.projectile, from, (hit-from).normalized, b.damage*SasukeTuning.FireDamage.Value*CML2Tuning.FireDamage.Value));
            Check("GroundFinalOneImpact", SasukeStormFireImpact.Created == before + 1);
            yield return new WaitForSeconds(1f);
            Check("GroundFinalCleanup", UnityEngine.Object.FindObjectsOfType<CML2BurnFeed>().Length == 0 && UnityEngine.Object.FindObjectsOfType<SasukeStormFireImpact>().Length == 0);
            Log.Info("FIRE_GROUND_END"); UnityEngine.Object.Destroy(input); UnityEngine.Object.Destroy(floor); Application.Quit(); yield break;
        }
        if (File.ReadAllText(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")).Contains("FIRE_CAST_ONLY"))
        {
            yield return CastCheck(b, input);
            UnityEngine.Object.Destroy(input); UnityEngine.Object.Destroy(floor); Application.Quit(); yield break;
        }

        // Each subset builds projectile visuals on a bare carrier and flies it with
        // FirePolishMove. BodyOnly hides the three named wake children, WakeOnly hides all other
        // children, and the rest keep everything.
        string[] subtreeNames = { "BodyOnly", "WakeOnly", "NormalCombined", "CML2Combined", "CML2Oblique" };
        for (int subtreeIndex = 0; subtreeIndex < subtreeNames.Length; subtreeIndex++)
        {
            string subsetName = subtreeNames[subtreeIndex];
            var subsetCarrier = new GameObject("QA source VFX flight " + subsetName);
            subsetCarrier.transform.position = origin + Vector3.up * 5f;
            // CML2 subsets use scale 2.376 and the others 1.32; the camera offset is scaled too,
            // so framing stays proportional.
            float subsetScale = subsetName.StartsWith("CML2") ? 2.376f : 1.32f;
            subsetCarrier.transform.localScale = Vector3.one * subsetScale;
            SasukeStormFire.BuildProjectile(subsetCarrier);
            // Waits one frame after building before the children are filtered and the mover is
            // added.
            yield return null;
            foreach (Transform child in subsetCarrier.transform)
            {
                bool keep = child.name == "Source flame wake" || child.name == "Source smoke wake" || child.name == "Continuous source flame wake";
                // && binds tighter than ||, so this reads (BodyOnly and keep) or (WakeOnly and not
                // keep).
                if (subsetName == "BodyOnly" && keep || subsetName == "WakeOnly" && !keep) child.gameObject.SetActive(false);
            }
            subsetCarrier.AddComponent<FirePolishMove>();
            float duration = 1.5f;
            Vector3 forwardOffset = new Vector3(8, 2, 0);
            if (subsetName == "CML2Oblique")
            {
                forwardOffset = new Vector3(7, 4, 8);
            }
            yield return Clip(subsetName, duration, () => subsetCarrier.transform.position + Vector3.back * 1.7f, forwardOffset * subsetScale);
            UnityEngine.Object.Destroy(subsetCarrier);
            yield return new WaitForSeconds(0.7f);
        }

        // Writes PREVIEW_READY, then polls once per second for CONTINUE for up to 600 real
        // seconds; if it never appears, the run quits before the remaining checks.
        File.WriteAllText(Path.Combine(Dir, "PREVIEW_READY"), "Dense real-time moving VFX previews ready; no gameplay time scaling.");
        Log.Info("FIRE_PREVIEW_READY");
        float until = Time.realtimeSinceStartup + 600f;
        while (!File.Exists(Path.Combine(Dir, "CONTINUE")) && Time.realtimeSinceStartup < until)
            yield return new WaitForSeconds(1f);
        if (!File.Exists(Path.Combine(Dir, "CONTINUE"))) { Application.Quit(); yield break; }

        // Normal shot gets a 2.8 s clip and the large one 7.8 s; each expects exactly one new
        // impact.
        for (int large = 0; large < 2; large++)
        {
            Vector3 hit = origin + Vector3.forward * 25f;
            Vector3 from = origin + Vector3.up * 9f;
            int before = SasukeStormFireImpact.Created;
            yield return Clip(large == 1 ? "CML2FullChain" : "NormalFullChain", large == 1 ? 7.8f : 2.8f, () => hit + Vector3.up * 1.5f, new Vector3(21,12,-22), () => Fire(b, large == 1 ? CML2Fire.projectile : SasukeKit.fire, from, (hit-from).normalized, b.damage*SasukeTuning.FireDamage.Value*(large==1?CML2Tuning.FireDamage.Value:1f)));
            string passName = "OneImpact" + large;
            bool impactSatisfied = SasukeStormFireImpact.Created == before + 1;
            string impactDetail = "created=" + (SasukeStormFireImpact.Created - before);
            Check(passName, impactSatisfied, impactDetail);
            yield return new WaitForSeconds(1f);
        }

        // The wall is centred 20 forward and 5 up and spans heights 0 to 10, so a shot from 5 up
        // flying straight forward meets its face; SyncTransforms places the collider before the
        // shot.
        var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.layer = LayerIndex.world.intVal;
        wall.transform.position = origin + new Vector3(0f, 5f, 20f);
        wall.transform.localScale = new Vector3(25f, 10f, .8f);
        Physics.SyncTransforms();
        int beforeWall = SasukeStormFireImpact.Created;
        yield return Clip("CML2Wall", 2.8f, () => wall.transform.position, new Vector3(20,7,-22), () => Fire(b, CML2Fire.projectile, origin+Vector3.up*5f, Vector3.forward, b.damage*SasukeTuning.FireDamage.Value*CML2Tuning.FireDamage.Value));
        Check("WallOneImpact", SasukeStormFireImpact.Created == beforeWall + 1);
        UnityEngine.Object.Destroy(wall);
        yield return new WaitForSeconds(.2f);

        // The shot starts 0.8 units along the slightly downward aim from the core, recorded from
        // the gameplay camera.
        input.aim = new Vector3(0f, -.2f, 1f).normalized;
        yield return Clip("GameplayNormal", 2.8f, () => b.corePosition, Vector3.zero, () => Fire(b, SasukeKit.fire, b.corePosition + input.aim * 0.8f, input.aim, b.damage * SasukeTuning.FireDamage.Value), true);
        // The 7 s wait lets the last impact and its effects expire before the final cleanup
        // checks.
        yield return new WaitForSeconds(7f);
        Check("EffectsClean", UnityEngine.Object.FindObjectsOfType<SasukeStormFireImpact>().Length == 0 && UnityEngine.Object.FindObjectsOfType<CML2BurnFeed>().Length == 0);
        Check("NoOwnedPlumeMeshes", UnityEngine.Object.FindObjectsOfType<SasukeFireSurface>().All(x => !x.gameObject.activeInHierarchy));
        Log.Info("FIRE_END");
        UnityEngine.Object.Destroy(input); UnityEngine.Object.Destroy(floor); Application.Quit();
    }
}
