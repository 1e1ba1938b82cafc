/*
 * Freezes the menu model on frame 0 of its IdleIn clip until the previous scene's fade has
 * finished, then plays the clip and fires sound cues at set offsets from that moment. It uses
 * unscaled time throughout, so the time scale does not affect it. Disabling and re-enabling the
 * object replays the whole sequence.
 */
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    // Holds the menu model on the first frame of its intro clip, then plays the clip
    // with timed sound cues.
    public class KingMenuIntro : MonoBehaviour
    {
        private struct Cue { public float t, vol, pitch; public string[] pool;
            public Cue(float t, string[] p, float v, float pi) { this.t = t; pool = p; vol = v; pitch = pi; } }
        /// <summary>
        /// Built once and shared by every instance. Cues must stay sorted by time, because playback
        /// advances through them in order.
        /// </summary>
        private static Cue[] cues;
        private static Cue[] Cues()
        {
            // cue times are relative to the moment the clip starts playing
            if (cues == null) cues = new Cue[]
            {
                new Cue(0.22f, KingAudio.SoftDash, 0.55f, 0.9f),
                new Cue(1.25f, KingAudio.Whoosh,   0.35f, 1.10f),
                new Cue(2.15f, KingAudio.Whoosh,   0.45f, 0.95f),
                new Cue(2.95f, KingAudio.Whoosh,   0.40f, 0.90f),
                new Cue(3.90f, KingAudio.ChargeReady, 0.30f, 0.85f),
                new Cue(5.15f, KingAudio.Close,    0.60f, 0.95f),
            };
            return cues;
        }

        public float lobbyFade = 2.2f; // previous scene's fade; the pose waits for black
        // Covers the last fade-in frames; too long felt like lag
        public float selectDelay = 0.2f;

        private Animator anim;
        private float startAt, playAt;
        private bool started;
        private int next;

        private void OnEnable()
        {
            anim = GetComponent<Animator>();
            started = false;
            next = 0;
            // Frozen on frame 0 until the fade and the delay have passed.
            // Time already spent in the scene counts toward the fade.
            startAt = Time.unscaledTime + Mathf.Max(selectDelay, lobbyFade - Time.timeSinceLevelLoad);
            if (anim)
            {
                anim.Play("IdleIn", 0, 0f);
                anim.speed = 0f;
            }
        }

        private void Update()
        {
            if (!anim) return;
            if (!started)
            {
                if (Time.unscaledTime < startAt) return;
                started = true;
                playAt = Time.unscaledTime;
                anim.speed = 1f;
                // Played again from 0 so the clip starts cleanly at the moment playAt is recorded,
                // the moment the cue times are measured from.
                anim.Play("IdleIn", 0, 0f);
            }
            Cue[] cues = Cues();
            float local = Time.unscaledTime - playAt;
            // A while loop, not an if, so one long frame fires every cue it passed, and none is
            // skipped.
            while (next < cues.Length && local >= cues[next].t)
            {
                KingAudio.Play(cues[next].pool, gameObject, cues[next].vol, cues[next].pitch);
                next++;
            }
        }

        private void OnDisable()
        {
            // Without this reset the animator would stay frozen at speed 0 if the object were
            // disabled during the wait.
            if (anim) anim.speed = 1f;
        }
    }
}
