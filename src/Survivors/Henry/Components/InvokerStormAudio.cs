/*
 * Plays a layered, positional storm sound for one owner object: Begin admits the instance and
 * starts a wind loop, then Tick, called with the effect's age in seconds, shapes the wind volume
 * and triggers one chime and a closing release cue on a fixed timeline. Each cue plays on its own
 * child emitter so its volume can be set separately. A static list shared by all instances caps
 * concurrent storms, and Stop frees the instance's place in it. Tick does nothing unless Begin
 * admitted the instance.
 */
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    internal sealed class InvokerStormAudio
    {
        internal const string WindCue = "Play_item_lunar_use_utilityReplacement_start";
        internal const string ChimeCue = "Play_bellBody_attackCreate";
        internal const string ReleaseCue = "Play_item_lunar_use_utilityReplacement_end";
        internal const float Lifetime = 4.75f;
        /// <summary>
        /// Instances currently sounding; entries with destroyed or stopped owners are pruned before
        /// each admission check.
        /// </summary>
        private static readonly System.Collections.Generic.List<InvokerStormAudio> active = new System.Collections.Generic.List<InvokerStormAudio>(2);

        private readonly GameObject owner;
        private GameObject wind, chime, release;
        private uint windId, chimeId, releaseId;
        /// <summary>
        /// begun makes Begin run only once even when admission fails; admitted gates all later Tick
        /// work.
        /// </summary>
        private bool begun, stopped, admitted, chimed, released;

        internal InvokerStormAudio(GameObject owner) { this.owner = owner; }

        internal void Begin()
        {
            if (begun || stopped) return;
            begun = true;
            if (!owner || !AkSoundEngine.IsInitialized()) return;
            active.RemoveAll(a => !a.owner || a.stopped);
            // At most two storms sound at once, and a new one is refused within 12 units (144 is
            // 12 squared) of an admitted one.
            if (active.Count >= 2) return;
            foreach (InvokerStormAudio other in active)
            {
                if ((other.owner.transform.position - owner.transform.position).sqrMagnitude < 144f) return;
            }
            admitted = true;
            active.Add(this);
            wind = Emitter("StormWind");
            SetVolume(wind, 0.035f);
            windId = Util.PlaySound(WindCue, wind);
        }

        internal void Tick(float age)
        {
            if (!admitted || stopped) return;
            if (!owner || !AkSoundEngine.IsInitialized() || age >= Lifetime)
            {
                Stop();
                return;
            }
            // Envelope: attack rises from 0.15 to 1 over the first 0.38 s, tail falls from 1 to 0
            // between 3.65 and 4.15 s, and shimmer wobbles between 0.76 and 1. At age 0.19 attack
            // is 0.575 and shimmer about 0.95, giving a volume of about 0.125.
            float attack = Mathf.SmoothStep(0.15f, 1f, Mathf.Clamp01(age / 0.38f));
            float tail = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 3.65f) / 0.50f));
            float shimmer = 0.88f + 0.12f * Mathf.Sin(age * 3.2f);
            SetVolume(wind, 0.23f * attack * tail * shimmer);

            if (!chimed && age >= 0.08f)
            {
                chimed = true;
                // The chime is decided only once: a first tick after 0.9 s marks it done without
                // playing it, so a late start gets no stray chime.
                if (age < 0.9f)
                {
                    chime = Emitter("StormChime");
                    SetVolume(chime, 0.19f);
                    chimeId = Util.PlaySound(ChimeCue, chime);
                }
            }
            // Cuts the chime at 0.95 s with a 100 ms fade; once the id is zeroed, later calls do
            // nothing.
            if (age >= 0.95f) StopVoice(ref chimeId);
            if (!released && age >= 4.0f)
            {
                released = true;
                StopVoice(ref windId);
                release = Emitter("StormRelease");
                SetVolume(release, 0.17f);
                releaseId = Util.PlaySound(ReleaseCue, release);
            }
            // Fades the release cue linearly from 0.17 at 4.30 s to 0 at 4.75 s, the Lifetime at
            // which Tick calls Stop.
            if (released) SetVolume(release, 0.17f * (1f - Mathf.Clamp01((age - 4.30f) / 0.45f)));
        }

        private GameObject Emitter(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(owner.transform, false);
            go.AddComponent<AkGameObj>();
            return go;
        }

        private static void SetVolume(GameObject emitter, float volume)
        {
            // Volume is set per default listener; an emitter that was destroyed or never created
            // is skipped.
            if (!emitter) return;
            AkAudioListener.BaseListenerList listeners = AkAudioListener.DefaultListeners;
            foreach (AkAudioListener listener in listeners.ListenerList)
            {
                if (listener) AkSoundEngine.SetGameObjectOutputBusVolume(emitter, listener.gameObject, volume);
            }
        }

        private static void StopVoice(ref uint id)
        {
            if (id != 0 && AkSoundEngine.IsInitialized()) AkSoundEngine.StopPlayingID(id, 100);
            id = 0;
        }

        internal void Stop()
        {
            // Repeat calls return early; the first clears every voice id and removes the instance
            // from the shared list.
            if (stopped) return;
            stopped = true;
            StopVoice(ref windId);
            StopVoice(ref chimeId);
            StopVoice(ref releaseId);
            active.Remove(this);
        }
    }
}
