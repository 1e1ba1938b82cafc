/*
 * Names the effects of the lance, rift and storm spells, including each one's cast.
 */
namespace EvriNia.Survivors.Henry
{
    public enum InvokerSpellEffectKind { LanceTracer, LanceImpact, RiftSeal, RiftBlast, StormField, StormPulse, LanceCast, RiftCast, StormCast }
}
