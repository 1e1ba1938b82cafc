// Stand-in for the IL.* manipulator events MonoMod's HookGen makes for the host: manipulators are only stored, the stand-ins' IL is never rewritten.
using MonoMod.Cil;

namespace IL.EntityStates.ImpMonster
{
    public static class DoubleSlash
    {
        public static event ILContext.Manipulator OnEnter;
        public static ILContext.Manipulator Get_OnEnter() => OnEnter;
        public static event ILContext.Manipulator HandleSlash;
        public static ILContext.Manipulator Get_HandleSlash() => HandleSlash;
    }
}

namespace IL.EntityStates.ImpMonster
{
    public static class BlinkState
    {
        public static event ILContext.Manipulator CreateBlinkEffect;
        public static ILContext.Manipulator Get_CreateBlinkEffect() => CreateBlinkEffect;
    }
}

namespace IL.EntityStates.ImpMonster
{
    public static class SpawnState
    {
        public static event ILContext.Manipulator OnEnter;
        public static ILContext.Manipulator Get_OnEnter() => OnEnter;
    }
}

namespace IL.EntityStates.ImpMonster
{
    public static class DeathState
    {
        public static event ILContext.Manipulator OnEnter;
        public static ILContext.Manipulator Get_OnEnter() => OnEnter;
        public static event ILContext.Manipulator FixedUpdate;
        public static ILContext.Manipulator Get_FixedUpdate() => FixedUpdate;
    }
}

namespace IL.EntityStates.GolemMonster
{
    public static class ChargeLaser
    {
        public static event ILContext.Manipulator OnEnter;
        public static ILContext.Manipulator Get_OnEnter() => OnEnter;
    }
}

namespace IL.EntityStates.GolemMonster
{
    public static class FireLaser
    {
        public static event ILContext.Manipulator OnEnter;
        public static ILContext.Manipulator Get_OnEnter() => OnEnter;
    }
}
