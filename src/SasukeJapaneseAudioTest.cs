/*
 * Drives the fireball and Chidori states through a fixed script while the Wwise output is captured
 * to a WAV file, then quits the application. Each step sets the next weapon state and then either
 * waits or records a segment through SasukeStormTest.Record. A SasukeSprintProbe holds or releases
 * the utility input for the charge states. Capture must stop before Application.Quit, and master
 * volume is set back to the console value read at the start.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using RoR2;
using UnityEngine;

namespace EvriNia
{
    public static class SasukeJapaneseAudioTest
    {
        public static IEnumerator Run(CharacterBody b, EntityStateMachine weapon)
        {
            float previousMaster = float.Parse(
                RoR2.Console.instance.FindConVar("volume_master").GetString(), CultureInfo.InvariantCulture);
            string folder = Path.Combine(SasukeVisual.Assets, "Animation02Evidence");
            Directory.CreateDirectory(folder);
            AkSoundEngine.SetRTPCValue("Volume_Master", 100f);
            Log.Info("JP_TEST_SESSION_MASTER 100; saved convar unchanged");
            AkSoundEngine.StartOutputCapture(Path.Combine(folder, "Approved-Japanese-Gameplay.wav"));
            Log.Info("JP_TEST_CAPTURE_START t=" + Time.time);

            // Fireball timing divides by attack speed, so at 1.5 the release comes at about 0.89 s
            // instead of 1.33 s.
            foreach (float rate in new[] { 1f, 1.5f })
            {
                b.baseAttackSpeed = rate; b.RecalculateStats();
                weapon.SetNextState(new Fireball());
                yield return SasukeStormTest.Record("ApprovedFireJP" + rate, 4.5f, b, "front");
            }
            b.baseAttackSpeed = 1f; b.RecalculateStats();
            // Leaving at 0.35 s, before the release point, and then casting again records a
            // cancelled cast followed by a recast.
            weapon.SetNextState(new Fireball()); yield return new WaitForSeconds(.35f);
            weapon.SetNextStateToMain(); yield return new WaitForSeconds(.15f);
            weapon.SetNextState(new Fireball());
            yield return SasukeStormTest.Record("ApprovedFireCancelRecast", 4.5f, b, "front");

            var driver = b.gameObject.AddComponent<SasukeSprintProbe>();
            driver.body = b; driver.sprint = false; driver.holdUtility = true;
            weapon.SetNextState(new ChidoriCharge());
            yield return SasukeStormTest.Record("ApprovedChidoriCharge", 3.3f, b, "front");
            // Releasing skill3 is what moves ChidoriCharge on to ChidoriCarry.
            driver.holdUtility = false; b.inputBank.skill3.PushState(false);
            yield return SasukeStormTest.Record("ApprovedChidoriHold", .5f, b, "side");
            // No point is given, so the strike lands one unit along the aim from the body's core.
            weapon.SetNextState(new ChidoriStrike { charge = 1 });
            yield return SasukeStormTest.Record("ApprovedChidoriStrike", 3.6f, b, "front");
            // Rapid reuse comes next: a charge cut short by recovery, then two short charges, each
            // released and forced into a 0.2-charge strike.
            driver.holdUtility = true; weapon.SetNextState(new ChidoriCharge());
            yield return new WaitForSeconds(.35f);
            weapon.SetNextState(new ChidoriRecovery()); yield return new WaitForSeconds(.7f);
            weapon.SetNextState(new ChidoriCharge()); yield return new WaitForSeconds(.5f);
            driver.holdUtility = false; b.inputBank.skill3.PushState(false); yield return new WaitForSeconds(.25f);
            weapon.SetNextState(new ChidoriStrike { charge = .2f });
            yield return new WaitForSeconds(1.5f);
            driver.holdUtility = true; weapon.SetNextState(new ChidoriCharge());
            yield return new WaitForSeconds(.5f);
            driver.holdUtility = false; b.inputBank.skill3.PushState(false); yield return new WaitForSeconds(.25f);
            weapon.SetNextState(new ChidoriStrike { charge = .2f });
            yield return SasukeStormTest.Record("ApprovedChidoriRapidReuse", 3.6f, b, "front");
            UnityEngine.Object.Destroy(driver);

            weapon.SetNextStateToMain();
            yield return new WaitForSeconds(.4f);
            AkSoundEngine.StopOutputCapture();
            Log.Info("JP_TEST_END t=" + Time.time);
            AkSoundEngine.SetRTPCValue("Volume_Master", previousMaster);
            UnityEngine.Application.Quit();
        }
    }
}
