/*
 * Drives Wwise playback for one fighter: fire preparation, fire release and a delayed voice line,
 * a charge onset that turns into a loop and ends when sustain calls stop, an awakening line that
 * holds other voices back, and melee swing and contact cues. Each cue keeps its Wwise playing ID
 * in a field, so playing the same cue again first stops the old one. Update and the death or
 * disable paths stop them all. Callers must repeat Sustain during a charge, and must send new
 * serials for melee and awakening. Static helpers load the banks, play one-off impacts and run a
 * timed capture when marker files exist.
 */
using EntityStates;
using EntityStates.Loader;
using R2API;
using RoR2;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace EvriNia
{
    /// <summary>Keyed, replicated Wwise playback for one caster.</summary>
    public class SasukeAudio : MonoBehaviour
    {
        /// <summary>
        /// Wwise playing IDs are zero when idle. The last awakening and melee serials are kept so
        /// repeated messages can be dropped.
        /// </summary>
        uint fire, charge, voice, sharingan, awakeningVoice, awakeningSfx, awakeningSerial, lastMeleeSerial, swingChannel, contactChannel;
        /// <summary>
        /// All values are Time.time seconds. voiceAt is when the scheduled fire voice starts, and a
        /// negative value means none is scheduled. sustainUntil is when an unrefreshed charge ends.
        /// awakeningUntil is when deferred voices may play.
        /// </summary>
        float voiceAt = -1f, voiceUntil, sustainUntil = -1f, awakeningUntil;
        CharacterBody body;
        float chargeStarted;
        /// <summary>
        /// released marks that fire has passed prep, so StopFire leaves it alone. looping marks the
        /// charge loop as playing. blackCharge records which charge variant started, so a change of
        /// CML2 state can restart it.
        /// </summary>
        bool charging, released, looping, diagnostics, blackCharge, pendingChidori;

        /// <summary>
        /// The Revision02 bank is loaded first. A failure while reading the main bank is logged
        /// rather than thrown.
        /// </summary>
        public static void Preload()
        {
            PreloadRevision02();
            try
            {
                SoundAPI.SoundBanks.Add(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(HenryPlugin.instance.Info.Location), "Assets", "Audio", "YoungSasuke04.bnk")));
                Log.Info("Young Sasuke Wwise bank queued");
            }
            catch (System.Exception e) { Log.Error("Sasuke soundbank: " + e); }
        }

        static uint Play(string name, GameObject go)
        {
            // Wwise needs an AkGameObj on the emitter before anything is posted to it. One is
            // added the first time and reused after that.
            if (!go.GetComponent<AkGameObj>()) go.AddComponent<AkGameObj>();
            var tag = Path.Combine(SasukeVisual.Assets, "RUN_JP_AUDIO_TEST");
            // Every cue is posted as Play_YS04_ plus its name. When the marker file exists, the
            // post also registers VoiceDiagnostic with the name as cookie, so its callbacks get
            // logged.
            return File.Exists(tag) ? AkSoundEngine.PostEvent("Play_YS04_" + name, go, 9, VoiceDiagnostic, name) : AkSoundEngine.PostEvent("Play_YS04_" + name, go);
        }

        static void VoiceDiagnostic(object cookie, AkCallbackType type, AkCallbackInfo info)
        {
            // Awakening posts use cookies containing YSR02 or awakening-sfx, and these are logged
            // only in CML2 diagnostic mode. Cookies that come from Play are always logged.
            if (!CML2Wire.Diagnostics && (cookie.ToString().Contains("YSR02") || cookie.ToString().Contains("awakening-sfx"))) return;
            Log.Info("JP_AUDIO_CALLBACK " + cookie + " " + type + (info is AkDurationCallbackInfo d ? " duration=" + d.fDuration : "") + " t=" + Time.time);
        }

        static void Stop(ref uint id, int fade = 60)
        {
            // A zero ID means nothing is playing, so a repeated stop does nothing. The field is
            // cleared either way, and later code then treats the slot as free.
            if (id != 0) AkSoundEngine.StopPlayingID(id, fade);
            id = 0;
        }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            var tag = Path.Combine(SasukeVisual.Assets, "RUN_HEAD_TEST");
            var jp = Path.Combine(SasukeVisual.Assets, "RUN_JP_AUDIO_TEST");
            // Diagnostic logging for the fire and charge paths turns on when either marker file
            // exists at spawn. The check is not repeated later.
            diagnostics = File.Exists(tag) || File.Exists(jp);
        }

        /// <summary>
        /// The _local event variants are chosen only for a player-controlled body this client has
        /// authority over. Every other body gets the plain variant.
        /// </summary>
        bool LocalCaster() => body && body.isPlayerControlled && Util.HasEffectiveAuthority(gameObject);

        public void StartFire(float speed)
        {
            if (!NetworkClient.active) return;
            // Clearing released lets a later StopFire cancel this prep again.
            released = false;
            Stop(ref voice, 40);
            voiceUntil = 0f;
            AkSoundEngine.SetRTPCValue("YS04_FirePitch", 0f, gameObject);
            Stop(ref fire, 0);
            fire = Play(LocalCaster() ? "fire_prep_local" : "fire_prep", gameObject);
            // The voice delay shrinks as speed rises and never drops below 0.1 s. At speed 0.5 it
            // is 24/18/0.5 - 1.9 ≈ 0.77 s. At speed 1 the formula gives about -0.57, so the floor
            // makes it 0.1 s. Update plays the voice once this time passes, unless an awakening is
            // holding it.
            voiceAt = Time.time + Mathf.Max(.1f, 24f / 18f / Mathf.Max(.1f, speed) - 1.9f);
            if (diagnostics) Log.Info("JP_FIRE_START t=" + Time.time + " speed=" + speed + " voiceAt=" + voiceAt);
        }

        public void Sharingan()
        {
            if (!NetworkClient.active) return;
            Stop(ref sharingan, 0);
            // The cue is restarted instead of layering a second copy.
            sharingan = Play(LocalCaster() ? "sharingan_local" : "sharingan", gameObject);
        }

        public void ReleaseFire(float speed)
        {
            if (!NetworkClient.active) return;
            // After this, StopFire no longer cuts the release sound, the playing voice or a voice
            // that is still scheduled.
            released = true;
            Stop(ref fire, 20);
            fire = Play(LocalCaster() ? "fire_release_local" : "fire_release", gameObject);
            if (diagnostics) Log.Info("JP_FIRE_RELEASE t=" + Time.time + " local=" + LocalCaster() + " id=" + fire);
        }

        public void StopFire()
        {
            // Cancel only the prep audio. A released performance keeps playing.
            if (!released)
            {
                // Clearing voiceAt also cancels a fire voice that Update has not started yet.
                voiceAt = -1;
                Stop(ref fire);
                Stop(ref voice);
                voiceUntil = 0;
                if (diagnostics) Log.Info("JP_FIRE_CANCEL t=" + Time.time);
            }
        }

        public void BeginCharge()
        {
            if (!NetworkClient.active) return;
            // Any fire or Chidori voice still playing is cut, so the charge onset does not play on
            // top of it.
            Stop(ref voice, 40);
            voiceUntil = 0f;
            charging = true;
            looping = false;
            chargeStarted = Time.time;
            // Give the first charge a slightly longer grace window before a
            // missing sustain ends it.
            sustainUntil = Time.time + .2f;
            Stop(ref charge);
            // The variant is fixed at onset, and Sustain restarts the charge if CML2 state later
            // flips. Black variants are posted straight to Wwise, without the Play_YS04_ prefix.
            blackCharge = CML2Controller.Active(body);
            charge = blackCharge ? AkSoundEngine.PostEvent("Play_YSCML2_black_onset", gameObject) : Play("charge_onset", gameObject);
            if (diagnostics) Log.Info("JP_CHARGE_START t=" + Time.time);
        }

        public void ChidoriDeclaration()
        {
            if (!NetworkClient.active) return;
            // During the awakening window the line is deferred. Update plays it once the window
            // ends, and StopAwakening drops it.
            if (Time.time < awakeningUntil)
            { pendingChidori = true; return; }
            // The Chidori line takes the voice slot. It replaces any fire voice and cancels one
            // that is still scheduled.
            voiceAt = -1;
            Stop(ref voice, 40);
            voice = Play(LocalCaster() ? "chidori_impact_local" : "chidori_impact", gameObject);
            voiceUntil = Time.time + 3.2f;
            if (diagnostics) Log.Info("JP_CHIDORI_VOICE t=" + Time.time + " id=" + voice);
        }

        public void Sustain()
        {
            if (!NetworkClient.active) return;
            // If CML2 state changed since the charge began, the old variant is ended, so the block
            // below restarts the loop in the new variant.
            if (charging && blackCharge != CML2Controller.Active(body))
                EndCharge();
            if (!charging)
            {
                // A charge start can be missed; begin the loop at the first valid sustain.
                charging = true;
                looping = true;
                blackCharge = CML2Controller.Active(body);
                charge = blackCharge ? AkSoundEngine.PostEvent("Play_YSCML2_black_loop", gameObject) : Play("charge_loop", gameObject);
            }
            // Each call keeps the charge alive for another 0.15 s. If the calls stop, Update ends
            // the charge, so callers must repeat Sustain at least that often.
            sustainUntil = Time.time + .15f;
        }

        public void EndCharge()
        {
            // This can be called with no charge running, because Stop does nothing on a zero ID.
            Stop(ref charge, 80);
            charging = false;
            sustainUntil = -1;
        }

        void Update()
        {
            // A missing or dead body stops every cue. This runs before the NetworkClient check, so
            // the cleanup also happens without an active client.
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                StopAwakening("death");
                Stop(ref swingChannel, 8);
                Stop(ref contactChannel, 8);
                voiceAt = -1;
                Stop(ref fire);
                Stop(ref voice);
                Stop(ref sharingan);
                EndCharge();
                return;
            }
            if (!NetworkClient.active) return;
            // A Chidori line deferred by the awakening plays on the first frame after the window
            // closes.
            if (pendingChidori && Time.time >= awakeningUntil)
            { pendingChidori = false; ChidoriDeclaration(); }
            // The scheduled fire voice also waits out the awakening window, then plays once and
            // clears voiceAt.
            if (voiceAt >= 0 && Time.time >= voiceAt && Time.time >= awakeningUntil)
            {
                voiceAt = -1;
                Stop(ref voice, 40);
                voice = Play(LocalCaster() ? "fire_voice_local" : "fire_voice", gameObject);
                voiceUntil = Time.time + 4.2f;
                if (diagnostics) Log.Info("JP_FIRE_VOICE t=" + Time.time + " id=" + voice);
            }
            // Without a Sustain call in time, the charge ends. The return also skips the loop
            // promotion below for this frame.
            if (charging && Time.time > sustainUntil) { EndCharge(); return; }
            // An onset that has run 4.5 s without becoming a loop is swapped for the loop. The
            // variant is checked again against the current CML2 state.
            if (charging && !looping && Time.time - chargeStarted >= 4.5f)
            {
                Stop(ref charge, 30);
                blackCharge = CML2Controller.Active(body);
                charge = blackCharge ? AkSoundEngine.PostEvent("Play_YSCML2_black_loop", gameObject) : Play("charge_loop", gameObject);
                looping = true;
            }
        }

        void OnDisable()
        {
            // This is the same teardown as on death, so a disabled emitter leaves no cue or
            // scheduled voice running.
            StopAwakening("disable");
            Stop(ref swingChannel, 8);
            Stop(ref contactChannel, 8);
            voiceAt = -1;
            Stop(ref fire);
            Stop(ref voice);
            Stop(ref sharingan);
            EndCharge();
        }

        /// <summary>One recorded fire release played at the given emitter.</summary>
        public static void FireImpact(GameObject emitter)
        {
            if (!NetworkClient.active) return;
            if (!emitter.GetComponent<AkGameObj>()) emitter.AddComponent<AkGameObj>();
            // The method is static so it can play at a separate emitter object. The pitch RTPC is
            // reset on that emitter before the release plays.
            AkSoundEngine.SetRTPCValue("YS04_FirePitch", 0f, emitter);
            var id = Play("fire_release", emitter);
            if (File.Exists(Path.Combine(SasukeVisual.Assets, "RUN_POLISH_TEST")))
                Log.Info("RC03_FIRE_IMPACT t=" + Time.time + " id=" + id + " at=" + emitter.transform.position);
        }

        public static void PreloadRevision02()
        {
            // Both banks are read and their SHA-256 hashes logged. Only the Revision02 bank is
            // registered with SoundAPI here.
            foreach (var file in new[] { "YoungSasukeCML2.bnk", "YoungSasukeRevision02_PROVISIONAL.bnk" })
            {
                var path = Path.Combine(SasukeVisual.Assets, "Audio", file);
                var bytes = File.ReadAllBytes(path);
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    Log.Info("R02_BANK path=" + path + " sha256=" + System.BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""));
                if (file.Contains("Revision02")) SoundAPI.SoundBanks.Add(bytes);
            }
        }

        public void Awakening(uint serial)
        {
            // A serial equal to the last one is ignored, so a repeated delivery of the same
            // activation does not restart it. Any other serial, even a lower one, starts a new
            // activation.
            if (!NetworkClient.active || serial == awakeningSerial) return;
            StopAwakening("new-activation");
            awakeningSerial = serial;
            if (!GetComponent<AkGameObj>()) gameObject.AddComponent<AkGameObj>();
            var eventName = LocalCaster() ? "Play_YSR02_voice_local" : "Play_YSR02_voice";
            awakeningVoice = AkSoundEngine.PostEvent(eventName, gameObject, 9, VoiceDiagnostic, eventName + " serial=" + serial);
            awakeningSfx = AkSoundEngine.PostEvent("Play_YSCML2_awaken", gameObject, 9, VoiceDiagnostic, "awakening-sfx serial=" + serial);
            // For 2.328 s after this point, the fire voice and the Chidori line wait in Update.
            awakeningUntil = Time.time + 2.328f;
            // PostEvent returns zero when a post fails, so a failed post is logged even without
            // diagnostics.
            if (CML2Wire.Diagnostics || awakeningVoice == 0 || awakeningSfx == 0)
                Log.Info("R02_AWAKEN serial=" + serial + " voice=" + awakeningVoice + " sfx=" + awakeningSfx + " event=" + eventName + " emitter=" + gameObject.GetInstanceID() + " t=" + Time.time);
        }

        public void StopAwakening(string reason)
        {
            if ((awakeningVoice != 0 || awakeningSfx != 0) && CML2Wire.Diagnostics)
                Log.Info("R02_AWAKEN_STOP reason=" + reason + " t=" + Time.time);
            Stop(ref awakeningVoice);
            Stop(ref awakeningSfx);
            // Clearing the window lets a scheduled fire voice play at once. Clearing
            // pendingChidori drops any deferred Chidori line.
            awakeningUntil = 0;
            pendingChidori = false;
        }

        /// <summary>
        /// The index is the kind byte passed to Melee. Kinds 0 to 2 are swing cues and kinds 3 to 6
        /// are contact cues.
        /// </summary>
        static readonly string[] MeleeEvents = {
            "Play_YSR02_swing_normal", "Play_YSR02_swing_kick", "Play_YSR02_swing_cml2",
            "Play_YSR02_contact_punch", "Play_YSR02_contact_kick", "Play_YSR02_contact_cml2", "Play_YSR02_contact_finisher" };

        public void Melee(byte kind, uint serial)
        {
            // Serials must strictly rise. An equal or lower serial counts as a repeat or a stale
            // message and is dropped, as is any kind past the end of the table.
            if (!NetworkClient.active || kind > 6 || serial <= lastMeleeSerial) return;
            lastMeleeSerial = serial;
            var id = MeleeEvents[kind];
            if (!GetComponent<AkGameObj>()) gameObject.AddComponent<AkGameObj>();
            uint play;
            // Swings and contacts use separate channels, so a contact never cuts the swing before
            // it. A new swing replaces the previous swing after a short fade.
            if (kind < 3) { Stop(ref swingChannel, 8); play = swingChannel = AkSoundEngine.PostEvent(id, gameObject); }
            else { Stop(ref contactChannel, 8); play = contactChannel = AkSoundEngine.PostEvent(id, gameObject); }
            if (CML2Wire.Diagnostics || play == 0)
                Log.Info("R02_MELEE serial=" + serial + " event=" + id + " id=" + play + " t=" + Time.time);
        }
    }

    /// <summary>Plays one recorded fire release when spawned.</summary>
    public class SasukeFireImpactAudio : MonoBehaviour
    {
        /// <summary>
        /// Playback happens once, on the first frame the object is active.
        /// </summary>
        void Start() => SasukeAudio.FireImpact(gameObject);
    }

    /// <summary>Records audio callbacks and output capture in a diagnostic run.</summary>
    public static class SasukeAudioTest
    {
        public static void Init()
        {
            // The diagnostic run is scheduled only when the marker file exists. It starts after
            // the game finishes loading.
            if (File.Exists(Path.Combine(SasukeVisual.Assets, "RUN_AUDIO_TEST")))
                RoR2Application.onLoad += () => HenryPlugin.instance.StartCoroutine(Run());
        }

        static void Callback(object cookie, AkCallbackType type, AkCallbackInfo info)
        {
            Log.Info("P04_AUDIO_CALLBACK " + cookie + " " + type + (info is AkDurationCallbackInfo d ? " duration=" + d.fDuration : ""));
        }

        static System.Collections.IEnumerator Run()
        {
            yield return new WaitForSeconds(12);
            var go = new GameObject("Sasuke audio diagnostic");
            var listener = Object.FindObjectOfType<AkAudioListener>();
            // The emitter is placed at the existing listener's position. If there is no listener,
            // the emitter becomes its own listener.
            if (listener) go.transform.position = listener.transform.position;
            go.AddComponent<AkGameObj>();
            if (!listener) go.AddComponent<AkAudioListener>();
            Log.Info("P04_LISTENER " + listener);
            // Wwise output is recorded to a WAV file in the assets folder until the capture is
            // stopped at the end.
            Log.Info("P04_AUDIO_CAPTURE " + AkSoundEngine.StartOutputCapture(Path.Combine(SasukeVisual.Assets, "P04_WwiseOutput.wav")));
            foreach (var name in new[] { "fire_prep", "fire_release", "charge_onset", "charge_loop", "chidori_impact" })
            {
                var id = AkSoundEngine.PostEvent("Play_YS04_" + name, go, 1048585, Callback, name);
                Log.Info("P04_AUDIO_START " + name + " id=" + id);
                yield return new WaitForSeconds(.25f);
                int position;
                // After 0.25 s, the source play position shows whether the event is actually
                // advancing.
                var result = AkSoundEngine.GetSourcePlayPosition(id, out position);
                Log.Info("P04_AUDIO_POSITION " + name + " " + result + " ms=" + position);
                // Charge cues are held longer before the fading stop: 4.5 s for the onset and 4 s
                // for the loop, against 2 s for the others.
                yield return new WaitForSeconds(name == "charge_onset" ? 4.5f : (name == "charge_loop" ? 4 : 2));
                AkSoundEngine.StopPlayingID(id, 50);
                yield return new WaitForSeconds(.1f);
            }
            // The same prep is replayed with the pitch RTPC at 1200, and its play position after
            // 0.25 s is logged for comparison with the earlier run.
            AkSoundEngine.SetRTPCValue("YS04_FirePitch", 1200f, go);
            var fast = AkSoundEngine.PostEvent("Play_YS04_fire_prep", go, 1048585, Callback, "fire_prep_2x");
            yield return new WaitForSeconds(.25f);
            int fastPosition;
            var fastResult = AkSoundEngine.GetSourcePlayPosition(fast, out fastPosition);
            Log.Info("P04_AUDIO_2X " + fastResult + " ms=" + fastPosition);
            yield return new WaitForSeconds(1);
            Log.Info("P04_AUDIO_CAPTURE_STOP " + AkSoundEngine.StopOutputCapture());
            Object.Destroy(go);
            Log.Info("P04_AUDIO_END");
        }
    }
}
