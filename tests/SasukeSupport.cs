// The Young Sasuke tests' helpers: spawn past the spawn state with no crits, sturdy targets, damage lists, the visual
// (the mod's members by name through R6's helpers).
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace EvriNia.Tests
{
    static class Sk
    {
        public const string Body = "YoungSasukeBody";

        // Spawns Young Sasuke with everything unlocked; inputs given before the spawn state ends are ignored, so wait
        // that out. Crits are turned off so that every hit is its plain coefficient.
        public static CharacterBody Spawn(GameFixture f, params string[] setUp)
        {
            Input.ResetInputAxes();
            foreach (var b in UnityEngine.Object.FindObjectsOfType<CharacterBody>())     // targets left by earlier tests
                if (b.gameObject.activeInHierarchy && b.teamComponent && b.teamComponent.teamIndex == TeamIndex.Monster)
                    UnityEngine.Object.DestroyImmediate(b.master ? b.master.gameObject : b.gameObject);
            var body = f.Spawn(Body, setUp.Prepend("unlock:all").ToArray());
            f.Step(1f);
            body.baseCrit = 0f;
            body.levelCrit = 0f;
            body.RecalculateStats();
            return body;
        }

        // A still Lemurian that survives the hits, so that every hit and tick can be counted.
        public static CharacterBody Target(GameFixture f, float distance)
        {
            var t = f.SpawnTarget(distance: distance);
            t.baseMaxHealth = t.levelMaxHealth = 20000f;
            t.RecalculateStats();
            t.healthComponent.health = t.maxHealth;
            return t;
        }

        public static List<float> Hits(GameFixture f, string victim = "LemurianBody") =>
            f.Game.Damage.Where(d => d.attacker == Body && d.victim == victim).Select(d => d.damage).ToList();

        public static List<string> States(GameFixture f, string machine) =>
            f.Game.States.Where(s => s.body == Body && s.machine == machine).Select(s => s.state).ToList();

        // The SasukeVisual of a body (on the "ApprovedSasuke" root under the model).
        public static Component Visual(GameFixture f, CharacterBody body) => (Component)R6.Call(R6.Type(f, "SasukeVisual"), "Find", body);

        // The names of the costume roots that are switched on.
        public static string[] Costumes(Component visual) =>
            Enumerable.Range(0, visual.transform.childCount).Select(i => visual.transform.GetChild(i).gameObject)
                .Where(g => g.activeSelf && g.name.EndsWith("Costume")).Select(g => g.name).ToArray();

        // A config entry's value, e.g. Tune<float>(f, "SasukeTuning", "Punch").
        public static T Tune<T>(GameFixture f, string cls, string name) => (T)R6.Get(R6.Get(R6.Type(f, cls), name), "Value");

        public static BuffDef Buff(string name) => BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex(name));

        // Holds the keys together for the given seconds, then releases them.
        public static void Hold(GameFixture f, float seconds, params KeyCode[] keys)
        {
            foreach (var k in keys) Input.SetKey(k, true);
            f.Step(seconds);
            foreach (var k in keys) Input.SetKey(k, false);
            f.Step();
        }
    }
}
