/*
 * Holds the spell damage, range and timing constants and the helpers that schedule area pulses.
 * The rift fires a single pulse at RiftDelay, while the storm fires StormPulses pulses spaced
 * StormInterval apart.
 */
namespace EvriNia.Survivors.Henry
{
    internal static class InvokerSpellTuning
    {
        internal const float LanceDamage = 4.5f, LanceDuration = .8f, LanceRange = 100f;
        internal const float AreaRange = 60f, RiftDamage = 9f, RiftRadius = 7f, RiftDelay = .8f, RiftCooldown = 9f;
        internal const float StormDamage = 1.5f, StormRadius = 11f, StormInterval = .5f, StormCooldown = 14f, StormProcCoefficient = .4f;
        internal const int StormPulses = 8;
        internal static int PulseCount(bool storm) { return storm ? StormPulses : 1; }
        /// <summary>
        /// Storm pulse 0 fires at 0.5 s and pulse 7 at 4.0 s; the rift fires at 0.8 s for any
        /// pulse.
        /// </summary>
        internal static float PulseTime(bool storm, int pulse) { return storm ? (pulse + 1) * StormInterval : RiftDelay; }
        /// <summary>
        /// False for a negative or out-of-range pulse, so the storm never fires a ninth time.
        /// </summary>
        internal static bool PulseDue(bool storm, int pulse, float age) { return pulse >= 0 && pulse < PulseCount(storm) && age >= PulseTime(storm, pulse); }
    }
}
