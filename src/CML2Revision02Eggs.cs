/*
 * The egg and melee phase of the second revision fixture (the rest of CML2Revision02Test is in
 * CML2Revision02Test.cs). A neutral vulture egg stands 1.2 units ahead of the origin: the first
 * Lion's Barrage step must damage it in the normal form, and each of the four CML2Melee steps must
 * deal exactly its coefficient in the transformed form. Checks go to the log as R02_CHECK lines.
 */
using System.Collections;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia
{
    public static partial class CML2Revision02Test
    {
        private static IEnumerator EggsAndMelee(CharacterBody b, EntityStateMachine weapon, CML2InputProbe input, Vector3 origin)
        {
            var c = b.GetComponent<CML2Controller>();
            var prefab = BodyCatalog.FindBodyPrefab("VultureEggBody");
            if (!prefab) { Check("EggsAndMelee", false, "no VultureEggBody"); yield break; }
            c.Revert("test-eggs-normal", true);
            yield return Ground(b, input, origin);
            input.aim = Vector3.forward;
            var eggObject = Object.Instantiate(prefab, origin + Vector3.forward * 1.2f, Quaternion.identity);
            NetworkServer.Spawn(eggObject);
            var egg = eggObject.GetComponent<CharacterBody>();
            yield return new WaitForSeconds(.2f);
            // A huge pool without armour or regeneration makes every health drop a hit.
            egg.baseMaxHealth = 100000f; egg.baseArmor = 0f; egg.baseRegen = 0f; egg.RecalculateStats(); egg.healthComponent.health = 100000f;
            // Each step starts from the body placed at the origin after a short settle, as PrimaryContact does.
            b.characterMotor.Motor.SetPosition(origin, true); b.characterMotor.velocity = Vector3.zero;
            yield return new WaitForSeconds(.1f);
            float before = egg.healthComponent.health;
            weapon.SetNextState(new LionCombo { step = 0 });
            yield return new WaitForSeconds(.6f);
            Check("EggNormalMelee", egg.healthComponent.health < before, "loss=" + (before - egg.healthComponent.health));
            weapon.SetNextStateToMain();
            b.skillLocator.special.stock = 1;
            b.skillLocator.special.ExecuteIfReady();
            yield return new WaitForSeconds(1.4f);
            for (int step = 0; step < 4; step++)
            {
                b.characterMotor.Motor.SetPosition(origin, true); b.characterMotor.velocity = Vector3.zero;
                yield return new WaitForSeconds(.1f);
                before = egg.healthComponent.health;
                float crit = b.crit; b.crit = 0f;
                weapon.SetNextState(new CML2Melee { step = step });
                yield return new WaitForSeconds(1.1f);
                b.crit = crit;
                float loss = before - egg.healthComponent.health, expected = b.damage * CML2Melee.Coefficient(step);
                Check("EggCML2Melee" + step, Mathf.Abs(loss - expected) < .1f, "loss=" + loss + " expected=" + expected);
            }
            weapon.SetNextStateToMain();
            Object.Destroy(eggObject);
            yield return new WaitForSeconds(.1f);
        }
    }
}
