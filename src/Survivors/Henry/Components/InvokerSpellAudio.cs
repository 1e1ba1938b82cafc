/*
 * Plays one sound for a spell effect kind on its own game object and stops it after a fixed
 * lifetime for that kind. Cue, Duration and Volume look up per-kind values; unlisted kinds get an
 * empty cue, zero duration and zero volume, so nothing plays. Begin is called from Start outside
 * batch mode, or directly. Storm fields hand playback to an InvokerStormAudio, which Update
 * advances with the elapsed age. Stop runs when the lifetime ends, on disable and on destroy.
 */
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    public sealed class InvokerSpellAudio : MonoBehaviour
    {
        /// <summary>
        /// This timestamp is shared by every instance. Starting at negative infinity guarantees the
        /// first impact plays.
        /// </summary>
        static float lastLanceImpact = float.NegativeInfinity;
        public InvokerSpellEffectKind kind;
        uint playing;
        float age;
        bool begun;
        InvokerStormAudio ritual;
        internal static string Cue(InvokerSpellEffectKind kind)
        {
            switch (kind)
            {
                case InvokerSpellEffectKind.LanceCast: return "Play_mage_m1_cast_lightning";
                case InvokerSpellEffectKind.LanceImpact: return "Play_mage_m1_impact_lightning";
                case InvokerSpellEffectKind.RiftSeal: return "Play_mage_m2_charge";
                case InvokerSpellEffectKind.RiftBlast: return "Play_mage_m2_impact";
                case InvokerSpellEffectKind.StormCast: return "Play_mage_m2_iceSpear_charge";
                case InvokerSpellEffectKind.StormField: return "Play_item_lunar_use_utilityReplacement_start";
                case InvokerSpellEffectKind.StormPulse: return "Play_mage_m2_zap";
            }
            return "";
        }
        internal static float Duration(InvokerSpellEffectKind kind)
        {
            switch (kind)
            {
                case InvokerSpellEffectKind.LanceCast: return 0.65f;
                case InvokerSpellEffectKind.LanceImpact: return 0.35f;
                case InvokerSpellEffectKind.RiftSeal: return 0.72f;
                case InvokerSpellEffectKind.RiftBlast: return 0.85f;
                case InvokerSpellEffectKind.StormCast: return 0.55f;
                case InvokerSpellEffectKind.StormField: return 4.75f;
                case InvokerSpellEffectKind.StormPulse: return 0.30f;
            }
            return 0f;
        }

        internal static float Volume(InvokerSpellEffectKind kind)
        {
            switch (kind)
            {
                case InvokerSpellEffectKind.LanceCast: return 0.47f;
                case InvokerSpellEffectKind.LanceImpact: return 0.20f;
                case InvokerSpellEffectKind.RiftSeal: return 0.34f;
                case InvokerSpellEffectKind.RiftBlast: return 0.52f;
                case InvokerSpellEffectKind.StormCast: return 0.24f;
                case InvokerSpellEffectKind.StormField: return 0.23f;
                case InvokerSpellEffectKind.StormPulse: return 0.16f;
            }
            return 0f;
        }

        void Start()
        {
            if (!Application.isBatchMode) Begin();
        }

        internal void Begin()
        {
            if (begun) return;
            begun = true;
            // begun is set before this check, so if the sound engine is not yet initialized, this
            // instance never tries again.
            if (!AkSoundEngine.IsInitialized() || Cue(kind).Length == 0) return;
            if (kind == InvokerSpellEffectKind.StormField)
            {
                ritual = new InvokerStormAudio(gameObject);
                ritual.Begin();
                return;
            }
            if (kind == InvokerSpellEffectKind.LanceImpact)
            {
                // Impacts arriving together play only once.
                if (Time.unscaledTime - lastLanceImpact < 0.075f) return;
                // The timestamp moves only when an impact actually plays. For impacts 0.05 s
                // apart, the one at 0.05 is dropped and the one at 0.10 plays, so every other one
                // is heard.
                lastLanceImpact = Time.unscaledTime;
            }
            // The game object needs an AkGameObj to serve as the sound's emitter.
            if (!GetComponent<AkGameObj>()) gameObject.AddComponent<AkGameObj>();
            // Set output bus volumes before posting the cue.
            foreach (var listener in AkAudioListener.DefaultListeners.ListenerList)
                if (listener) AkSoundEngine.SetGameObjectOutputBusVolume(gameObject, listener.gameObject, Volume(kind));
            playing = Util.PlaySound(Cue(kind), gameObject);
        }

        void Update()
        {
            // age counts from the first Update. For example, a lance cast is faded out over 100 ms
            // after 0.65 s, and a storm field after 4.75 s.
            age += Time.deltaTime;
            if (ritual != null) ritual.Tick(age);
            if (age >= Duration(kind)) Stop();
        }

        void Stop()
        {
            if (ritual != null) ritual.Stop();
            // The playing ID is stopped only while the sound engine is initialized; it is cleared
            // either way.
            if (playing != 0u && AkSoundEngine.IsInitialized()) AkSoundEngine.StopPlayingID(playing, 100);
            playing = 0u;
        }

        void OnDisable() => Stop();
        void OnDestroy() => Stop();
    }
}
