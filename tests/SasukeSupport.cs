// The Young Sasuke tests' helpers: spawn past the spawn state, damage sums, the mod's members by name
// (the mod is loaded at run time, as the host loads it).
using System;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace EvriNia.Tests
{
    static class Sk
    {
        public const string Body = "YoungSasukeBody";
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        // Spawns Young Sasuke with everything unlocked; inputs before the spawn state ends are ignored, so wait it out.
        public static CharacterBody Spawn(GameFixture f, params string[] setUp)
        {
            Input.ResetInputAxes();
            var body = f.Spawn(Body, setUp.Prepend("unlock:all").ToArray());
            f.Step(1f);
            return body;
        }

        public static float Dealt(GameFixture f, string victim = "LemurianBody") =>
            f.Game.Damage.Where(d => d.attacker == Body && d.victim == victim).Sum(d => d.damage);

        public static bool Entered(GameFixture f, string state) => f.Game.States.Any(s => s.body == Body && s.state == state);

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

        public static object Call(object o, string method, params object[] args)
        {
            var (t, target) = o is Type ty ? (ty, null) : (o.GetType(), o);
            return t.GetMethods(All).First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(target, args);
        }

        // A tuning entry's value (SasukeTuning.X.Value).
        public static T Tune<T>(GameFixture f, string name, string cls = "SasukeTuning") => (T)Get(Get(Type(f, cls), name), "Value");

        public static BuffDef Buff(string name) => BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex(name));
    }
}
