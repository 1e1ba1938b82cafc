// The R6 avatar tests' helpers: spawn with a loadout, damage sums, keys held together, and the mod's members by name
// (the mod is loaded at run time, as the host loads it).
using System;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace EvriNia.Tests
{
    static class R6
    {
        public const string Body = "R6AvatarBody";
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        // Spawns a survivor as the player after clearing the scene of earlier tests' characters (allies with AI,
        // companions, targets) and the keys still held.
        public static CharacterBody SpawnAs(GameFixture f, string survivor, params string[] setUp)
        {
            Input.ResetInputAxes();
            foreach (var m in UnityEngine.Object.FindObjectsOfType<CharacterMaster>()) if (!EngineLoop.IsPrefab(m.gameObject)) UnityEngine.Object.DestroyImmediate(m.gameObject);
            foreach (var b in UnityEngine.Object.FindObjectsOfType<CharacterBody>()) if (!EngineLoop.IsPrefab(b.gameObject)) UnityEngine.Object.DestroyImmediate(b.gameObject);
            var body = f.Spawn(survivor, setUp);
            f.Step(0.6f);                                                  // past the spawn state
            return body;
        }

        // The R6 avatar with everything unlocked; no crits, so that damage is exact.
        public static CharacterBody Spawn(GameFixture f, params string[] setUp)
        {
            var body = SpawnAs(f, Body, setUp.Prepend("unlock:all").ToArray());
            body.baseCrit = 0f;
            body.RecalculateStats();
            return body;
        }

        public static float Dealt(GameFixture f, string victim = "LemurianBody") =>
            f.Game.Damage.Where(d => d.attacker == Body && d.victim == victim).Sum(d => d.damage);

        public static Type Type(GameFixture f, string name) => f.Game.Plugin.GetType().Assembly.GetTypes().Single(t => t.Name == name);

        public static Component Comp(GameFixture f, Component body, string name) => body.GetComponent(Type(f, name));

        // A field or property of an object, or a static one of a type.
        public static object Get(object o, string member)
        {
            var (t, target) = o is Type ty ? (ty, null) : (o.GetType(), o);
            for (; t != null; t = t.BaseType)
            {
                if (t.GetField(member, All) is FieldInfo fi) return fi.GetValue(target);
                if (t.GetProperty(member, All) is PropertyInfo pi) return pi.GetValue(target);
            }
            throw new MissingMemberException(o.ToString(), member);
        }

        public static T Get<T>(object o, string member) => (T)Get(o, member);

        // A [Progress] counter's value (a ConfigEntry) and a setter for it.
        public static object Counter(GameFixture f, string name) => Get(Get(Type(f, "R6Progress"), name), "Value");

        public static void SetCounter(GameFixture f, string name, object value)
        {
            var entry = Get(Type(f, "R6Progress"), name);
            entry.GetType().GetProperty("Value").SetValue(entry, value);
        }

        public static object Call(object o, string method, params object[] args)
        {
            var (t, target) = o is Type ty ? (ty, null) : (o.GetType(), o);
            return t.GetMethods(All).First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(target, args);
        }
    }
}
