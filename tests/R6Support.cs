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

        // Spawns the R6 avatar with everything unlocked, past its spawn state.
        public static CharacterBody Spawn(GameFixture f, params string[] setUp)
        {
            Input.ResetInputAxes();
            var body = f.Spawn(Body, setUp.Prepend("unlock:all").ToArray());
            f.Step(0.6f);
            return body;
        }

        public static float Dealt(GameFixture f, string victim = "LemurianBody") =>
            f.Game.Damage.Where(d => d.attacker == Body && d.victim == victim).Sum(d => d.damage);

        // Holds the keys together for the given seconds, then releases them.
        public static void Hold(GameFixture f, float seconds, params KeyCode[] keys)
        {
            foreach (var k in keys) Input.SetKey(k, true);
            f.Step(seconds);
            foreach (var k in keys) Input.SetKey(k, false);
            f.Step();
        }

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
