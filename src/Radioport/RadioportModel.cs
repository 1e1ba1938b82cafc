/*
 * Holds the radio's station list, what is selected and what is playing, and turns them into a flat
 * menu of rows. SetStations replaces the stations after a rescan and finds the playing track again
 * by its path. Build flattens the stations into rows, with the selected station's tracks beneath
 * it, and records each row's station and track so Pick can map a row back. Move rebuilds before
 * picking, while a direct Pick relies on the rows of the last Build. Played and Step share the
 * per-station history that Step walks back through while shuffling.
 */
using System;
using System.Collections.Generic;

namespace EvriNia.Radioport {
    // The radio's menu and what it is tuned to, as plain data with no Unity in it.
    //
    // `stations` is every station once, in library order. The menu lists them all, with
    // the selected station's tracks opened beneath it.
    public class RadioportModel {
        // The selected row and the playing track. -1 means none.
        public readonly List<RadioStation> stations = new List<RadioStation>();
        /// <summary>
        /// curStation -1 is the NO STATION row; a station with curTrack -1 is that station's own
        /// row, shown opened.
        /// </summary>
        public int curStation = -1;
        public int curTrack = -1;
        /// <summary>
        /// Assigned in this class only by SetStations; the caller keeps them in step with what
        /// actually plays.
        /// </summary>
        public int playStation = -1;
        public int playTrack = -1;

        // Tracks already played on the playing station, most recent last, kept for
        // stepping back while shuffling. Cleared when another station plays.
        readonly List<int> history = new List<int>();
        readonly Random rng = new Random();

        public readonly List<RadioRow> rows = new List<RadioRow>();

        // What each row is: its station and track index, -1 for none.
        readonly List<int[]> ids = new List<int[]>();

        // On, Step picks a random track; off, the station plays in order.
        public bool shuffle;

        // Every station; the playing track is found again by its path if it still exists.
        public void SetStations(List<RadioStation> list, string keepPlayingPath) {
            stations.Clear();
            stations.AddRange(list);
            // The playing track is dropped and restored only if a track with the same path,
            // ignoring case, is found; with duplicates the last match wins.
            playStation = playTrack = -1;
            if (keepPlayingPath != null)
                for (int s = 0; s < stations.Count; s++)
                    for (int t = 0; t < stations[s].tracks.Count; t++)
                        if (string.Equals(stations[s].tracks[t].path, keepPlayingPath, StringComparison.OrdinalIgnoreCase)) { playStation = s; playTrack = t; }
            // The selection is kept by index, not by station, so after a rescan it may land on a
            // different station; only indices past the end are cleared.
            if (curStation >= stations.Count) { curStation = -1; curTrack = -1; }
            if (curStation >= 0 && curTrack >= stations[curStation].tracks.Count) curTrack = -1;
        }

        // Moves the selection to what is playing.
        public void CursorToPlaying() { curStation = playStation; curTrack = playStation >= 0 ? playTrack : -1; }

        // Rebuilds the menu rows and returns the index of the selected row.
        public int Build() {
            rows.Clear();
            ids.Clear();
            int cursor = 0;

            // Row 0 is always NO STATION with ids -1, -1, and it is the cursor when the selection
            // matches no row.
            rows.Add(new RadioRow { text = "NO STATION", playing = playStation < 0 });
            ids.Add(new[] { -1, -1 });
            for (int s = 0; s < stations.Count; s++) {
                // For stations A with three tracks and B, with A's second track selected, the rows
                // are NO STATION, A, A's three tracks, B, and the cursor is 3.
                if (curStation == s && curTrack < 0) cursor = rows.Count;
                // A station row shows as playing only while its tracks are hidden; once it is
                // opened, the track row shows it instead.
                rows.Add(new RadioRow { text = stations[s].Display, playing = playStation == s && curStation != s });
                ids.Add(new[] { s, -1 });
                if (curStation != s) continue;
                for (int t = 0; t < stations[s].tracks.Count; t++) {
                    var track = stations[s].tracks[t];
                    if (curTrack == t) cursor = rows.Count;
                    // The artist line is left null for the placeholder artist.
                    rows.Add(new RadioRow { text = track.title, sub = track.artist == RadioportLibrary.UnknownArtist ? null : track.artist, isTrack = true, playing = playStation == s && playTrack == t, broken = track.broken });
                    ids.Add(new[] { s, t });
                }
            }
            // An opened station's row is not marked as playing; its playing track is.
            if (curStation >= 0 && playStation == curStation)
                for (int i = 0; i < ids.Count; i++)
                    if (ids[i][0] == curStation && ids[i][1] < 0) { var r = rows[i]; r.playing = false; rows[i] = r; }
            return cursor;
        }

        // Moves the selection one row up or down, stopping at the ends.
        public void Move(int dir) {
            int cursor = Build();
            // Clamped at both ends: moving up from row 0 stays on row 0, and moving down from the
            // last row stays on it.
            int target = Math.Max(0, Math.Min(rows.Count - 1, cursor + dir));
            Pick(target);
        }

        // Selects a row. The selection only; Activate tells what to play.
        public void Pick(int rowIndex) {
            // Indices outside the last Build's rows are ignored, leaving the selection as it was.
            if (rowIndex < 0 || rowIndex >= ids.Count) return;
            curStation = ids[rowIndex][0];
            curTrack = ids[rowIndex][1];
        }

        // What the radio should play: the selected station and track.
        public void Activate(out int station, out int track) {
            // A station of -1 means NO STATION was chosen; a track of -1 means a station row.
            station = curStation;
            track = curTrack;
        }

        public RadioTrack Track(int s, int t) {
            // Null for any index out of range, including -1.
            return s < 0 || s >= stations.Count || t < 0 || t >= stations[s].tracks.Count ? null : stations[s].tracks[t];
        }

        // Called when a track starts. Another station clears the history; on the same
        // station the track that was playing is remembered, up to the 64 most recent.
        public void Played(int station, int track, bool remember) {
            // Compares with playStation and records playTrack as the outgoing track, but sets
            // neither, so it must run before the caller changes them. Switching stations only
            // clears the history.
            if (station != playStation) { history.Clear(); return; }
            if (remember && playTrack >= 0 && playTrack != track) {
                history.Add(playTrack);
                // Past 64 entries the oldest is dropped.
                if (history.Count > 64) history.RemoveAt(0);
            }
        }

        // The next track in `dir`: while shuffling, back through the history or a random
        // other track; otherwise the neighbouring track, wrapping around. Broken tracks
        // are skipped.
        public int Step(int dir) {
            // With nothing playing there is no next track.
            if (playStation < 0) return -1;
            var queue = stations[playStation].tracks;
            // Shuffle needs at least two tracks; with one, the in-order walk below is used.
            if (shuffle && queue.Count > 1) {
                if (dir < 0) {
                    while (history.Count > 0) {
                        int h = history[history.Count - 1];
                        history.RemoveAt(history.Count - 1);
                        // Entries past the current track count, or now broken, are discarded. Once
                        // the history runs out, going back falls through to a random pick.
                        if (h < queue.Count && !queue[h].broken) return h;
                    }
                }
                var pool = new List<int>();
                for (int i = 0; i < queue.Count; i++)
                    if (i != playTrack && !queue[i].broken) pool.Add(i);
                // The random pool leaves out the playing track and broken ones; if it is empty,
                // the in-order walk decides.
                if (pool.Count > 0) return pool[rng.Next(pool.Count)];
            }
            for (int i = 1; i <= queue.Count; i++) {
                // Adding the count before the second modulo keeps negative steps in range:
                // playTrack 0, dir -1 and 5 tracks give (-1 % 5 + 5) % 5 = 4. For a step of one, i
                // equal to the count lands back on playTrack, so a lone unbroken track repeats.
                int next = ((playTrack + dir * i) % queue.Count + queue.Count) % queue.Count;
                if (!queue[next].broken) return next;
            }
            // Reached only when every track is broken or the station is empty.
            return -1;
        }
    }
}
