/*
 * Plays randomized voice lines per power level, using a shuffled bag of clip names loaded from the
 * asset bundle. Lines are dealt without repeats until the bag empties, then the bag is reshuffled.
 * A line plays only for the local character, or for the authority player's own death line, through
 * one child emitter. A cooldown based on clip length blocks powers below 4.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace EvriNia.Survivors.Danny
{
    public sealed class DannyVoice : MonoBehaviour
    {
        private float next;
        private readonly Dictionary<int, Queue<string>> bags = new Dictionary<int, Queue<string>>();
        private readonly Dictionary<int, string> last = new Dictionary<int, string>();
        private DannyJetpack audio;
        private uint playing;
        private GameObject emitter;
        public bool IsSpeaking => Time.time < next;
        public string LastLine { get; private set; }
        public static int Played;
        public static void Action(GameObject owner, int power)
        {
            var danny = owner.GetComponent<DannyVoice>();
            if (danny) danny.Play(power);
        }

        public void Play(int power)
        {
            if (!audio) audio = GetComponent<DannyJetpack>();
            var body = GetComponent<CharacterBody>();
            // && binds tighter than ||, so this is true when the jetpack is local, or when power 6
            // comes from the authority player.
            bool local = audio && audio.IsLocal || power == 6 && body && body.hasEffectiveAuthority && body.isPlayerControlled;
            // Powers below 4 are dropped during the cooldown, while powers 4 and up ignore it and
            // cut off the current line.
            if (!audio || !local || (power < 4 && Time.time < next) || !DannyJetpack.Assets) return;
            if (!bags.TryGetValue(power, out var queue) || queue.Count == 0)
            {
                // Only names exactly two characters longer than the prefix qualify.
                string prefix = power == 6 ? "deadpack_pain_death_" : power == 5 ? "deadpack_leave_base_" : "deadpack_use_power" + power + "_";
                var lines = DannyJetpack.Assets.LoadAllAssets<AudioClip>().Select(c => c.name)
                    .Where(n => n.StartsWith(prefix) && n.Length == prefix.Length + 2)
                    .OrderBy(n => Random.value).ToList();
                if (lines.Count == 0) return;
                // Moves a repeat of the previous line from the front of a fresh shuffle to the
                // back, so no line plays twice in a row across refills.
                if (last.TryGetValue(power, out var previous) && lines.Count > 1 && lines[0] == previous) { lines.RemoveAt(0); lines.Add(previous); }
                queue = new Queue<string>(lines);
                bags[power] = queue;
            }
            string line = queue.Dequeue(); last[power] = line;
            LastLine = line;
            var clip = DannyJetpack.Assets.LoadAsset<AudioClip>(line);
            if (!emitter)
            {
                emitter = new GameObject("Danny dedicated voice");
                emitter.transform.SetParent(transform, false);
                emitter.AddComponent<AkGameObj>();
            }
            if (power >= 4 && playing != 0) audio.StopCue(playing);
            playing = AkSoundEngine.PostEvent("Play_Danny_" + line, emitter);
            if (playing != 0)
            {
                Log.Message("DANNY_VOICE: " + line + ", playingID=" + playing);
                Played++;
                // The cooldown is the clip length plus 0.3 s, at least 2 s, or 3 s with no clip. A
                // 1.2 s clip gives 2 s and a 4 s clip gives 4.3 s.
                next = Time.time + Mathf.Max(2f, clip ? clip.length + .3f : 3f);
            }
        }
    }
}
