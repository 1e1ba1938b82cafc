/*
 * Scans the roots folder by folder, turns every WAV or OGG that passes a header check into a
 * track, and files it under a station looked up by name without regard to case. Scan resets the
 * counters and walks each distinct existing root through ScanFolder. ScanFolder reads the folder's
 * JSON metadata through LoadMeta before its audio files, then recurses into subfolders in name
 * order. Once all roots are walked, Scan gives every station a frequency and publishes the
 * stations sorted by it. The byName dictionary built during one Scan is the only state these steps
 * share, and stations is cleared and refilled only at the end of Scan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace EvriNia.Radioport {
    // A track is one audio file. `title` and `artist` come from the folder's `.json`
    // metadata when it has an entry for the file. A track with no metadata is not hidden:
    // it shows its filename, under "Unknown Artist".
    public class RadioTrack {
        public string path;
        public string title;
        public string artist;
        /// <summary>
        /// Name of the station the track was filed under: its metadata's station, else the top
        /// folder under its root, else DefaultStation. Scan groups tracks by this value.
        /// </summary>
        public string station;
        /// <summary>
        /// Never set in this file; RadioportModel.Step skips tracks with it set, and Build passes
        /// it on to their menu rows.
        /// </summary>
        public bool broken;

        /// <summary>
        /// Upper-cased for display, and a track with the placeholder artist shows only its title.
        /// Artist "Foo" with title "Bar" gives "FOO - BAR", while an unknown artist with title
        /// "song" gives "SONG".
        /// </summary>
        public string Display => (artist == RadioportLibrary.UnknownArtist ? title : artist + " - " + title).ToUpperInvariant();
    }

    // A station groups audio files. A folder's name is the station's name for the files
    // in it that name no station of their own.
    public class RadioStation {
        public string name;
        public string frequency; // shown on the radio's display, e.g. "105.5"
        /// <summary>
        /// Set during ScanFolder only for a station named after a folder, from the first logo.png,
        /// logo.jpg or logo.jpeg found in that folder or below it; null when none was found.
        /// </summary>
        public string logoPath;
        /// <summary>
        /// Filled in scan order: folders by name, and within a folder its files by name before its
        /// subfolders.
        /// </summary>
        public readonly List<RadioTrack> tracks = new List<RadioTrack>();

        /// <summary>
        /// Frequency "88.9" and name "Pacific Dreams" give "88.9 PACIFIC DREAMS".
        /// </summary>
        public string Display => (frequency + " " + name).ToUpperInvariant();
    }

    // One track's entry in a folder's `.json` file. `file` names which song in that
    // folder the entry is for; an entry without it, alone in its file, is for the song
    // that shares the `.json` file's name.
    [Serializable]
    public class RadioTrackMeta {
        public string title;
        public string artist;
        public string station;
        public string file;
    }

    // The `.json` file holds either one RadioTrackMeta or "tracks" holding a list of them.
    [Serializable]
    public class RadioTrackMetaList {
        public RadioTrackMeta[] tracks;
    }

    // Finds every song under the `roots` folders and groups them into stations, by the
    // station their metadata names, or by the top folder under a root they are in.
    //
    //   tracks/
    //     Pacific Dreams/          <- station
    //       logo.png               <- optional: the station's logo
    //       song.ogg
    //
    // A file that is not a valid WAV or OGG is skipped and counted.
    public class RadioportLibrary {
        public const string UnknownArtist = "Unknown Artist";

        // The station of files that lie directly in a root folder and name no station.
        public static string DefaultStation = "Growl FM";

        /// <summary>
        /// Folders to scan. A root that cannot be resolved to a full path, or does not exist, is
        /// passed over without a log.
        /// </summary>
        public readonly List<string> roots = new List<string>();
        /// <summary>
        /// The result of the last Scan, sorted by ascending frequency and replaced whole at the end
        /// of each Scan.
        /// </summary>
        public readonly List<RadioStation> stations = new List<RadioStation>();

        // A station with a name listed here gets that frequency. When two stations share
        // one, the first keeps it and the other is numbered like an unlisted station.
        public static readonly Dictionary<string, string> Known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"Pacific Dreams", "88.9"},
            {"Radio Vexelstrom", "89.3"},
            {"Growl FM", "89.7"},
            {"Royal Blue Radio", "91.9"},
            {"Night FM", "92.9"},
            {"Samizdat Radio", "95.2"},
            {"Night City Talk Radio", "95.5"},
            {"Ritual FM", "96.1"},
            {"Body Heat Radio", "98.7"},
            {"The Diamond Hour", "99.7"},
            {"Impulse", "99.9"},
            {"The Dirge", "101.9"},
            {"Radio Pebkac", "103.5"},
            {"Pebkac", "103.5"},
            {"30 Principales", "106.9"},
            {"Morro Rock Radio", "107.3"},
            {"Morro Rock", "107.3"},
        };

        // What the last scan could not make use of, and what it found. A bad file is
        // counted rather than thrown, so it does not stop the rest of the library.
        public int skipped;
        /// <summary>
        /// Number of tracks filed into stations by the last Scan.
        /// </summary>
        public int found;

        /// <summary>
        /// Receives every skip and error message; the default does nothing, so callers need not set
        /// it.
        /// </summary>
        public Action<string> log = s => { };

        public void Scan() {
            // Keys ignore case, so folders "night fm" and "Night FM" share one station, named by
            // the first spelling seen.
            var byName = new Dictionary<string, RadioStation>(StringComparer.OrdinalIgnoreCase);
            var scannedRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            skipped = 0;
            found = 0;
            foreach (string root in roots) {
                string full;
                try { full = Path.GetFullPath(root); }
                catch { continue; }
                if (!scannedRoots.Add(full)) continue; // the same tracks folder, named two ways
                if (!Directory.Exists(full)) continue;
                // One failing root is logged and the other roots still scan.
                try { ScanFolder(full, null, byName); }
                catch (Exception e) { log("[Radioport] could not scan " + full + ": " + e.Message); }
            }

            var list = new List<RadioStation>(byName.Values);
            list.RemoveAll(s => s.tracks.Count == 0);

            // A known station gets its own number first.
            var numbered = new HashSet<string>();
            // numbered holds every frequency handed out. A Known name whose frequency is already
            // taken, such as Pebkac when Radio Pebkac got 103.5 first, falls through to the
            // numbering below.
            foreach (var station in list)
                if (Known.TryGetValue(station.name, out var f) && numbered.Add(f))
                    station.frequency = f;

            // The rest count in name order, in 0.2 steps from 88.1, skipping numbers
            // already taken and wrapping to 87.5 past 107.9.
            float next = 88.1f;
            // Sorting by name first makes the numbers given to unlisted stations follow their
            // names, not the order the dictionary yields them.
            list.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
            foreach (var station in list) {
                if (station.frequency != null) continue;
                string f;
                var tried = new HashSet<string>();
                do {
                    // One-decimal formatting with the invariant culture hides float drift from the
                    // repeated additions and keeps a dot, which the Parse in the final sort
                    // expects. With Pacific Dreams present, unlisted stations get 88.1, 88.3, 88.5
                    // and 88.7, then skip 88.9 to 89.1.
                    f = next.ToString("0.0", CultureInfo.InvariantCulture);
                    next += 0.2f;
                    // After 107.9 the next candidate would be 108.1, past the limit, so counting
                    // restarts at 87.5, 87.7 and so on.
                    if (next > 107.9f) next = 87.5f;
                } while (numbered.Contains(f) && tried.Add(f));
                numbered.Add(f);
                station.frequency = f;
            }

            // Stations end up in ascending order of frequency, so the menu reads like a dial.
            list.Sort((a, b) => float.Parse(a.frequency, CultureInfo.InvariantCulture).CompareTo(float.Parse(b.frequency, CultureInfo.InvariantCulture)));
            stations.Clear();
            stations.AddRange(list);
        }

        // `folderStation` is the station a file with no station in its metadata is on:
        // the top folder under the root it is in, or null directly in a root.
        void ScanFolder(string dir, string folderStation, Dictionary<string, RadioStation> byName) {
            // Metadata is per folder: a .json applies only to audio files in the same folder.
            var meta = LoadMeta(dir);

            string[] files;
            try { files = Directory.GetFiles(dir); }
            catch (Exception e) { log("[Radioport] " + dir + ": " + e.Message); return; }
            // Track order within a station follows filenames, ignoring case, rather than whatever
            // order the file system returns.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);

            foreach (string file in files) {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                // The extension is lower-cased first, so .WAV and .Ogg files are taken too.
                if (ext != ".wav" && ext != ".ogg") continue;
                try {
                    string bad = CheckHeader(file, ext);
                    // A rejected header counts as skipped, and the file joins no station.
                    if (bad != null) { skipped++; log("[Radioport] skipped " + file + ": " + bad); continue; }

                    string key = Path.GetFileName(file).ToLowerInvariant();
                    // The exact filename entry wins. Only when there is none is the stem entry
                    // tried; it has no extension, so it matches song.wav and song.ogg alike.
                    meta.TryGetValue(key, out var m);
                    if (m == null) meta.TryGetValue("stem:" + Path.GetFileNameWithoutExtension(file).ToLowerInvariant(), out m);
                    // Blank or missing metadata fields fall back one at a time: title to the
                    // filename without extension, artist to UnknownArtist, station to the folder
                    // station or, at a root, DefaultStation. Present fields are trimmed.
                    var track = new RadioTrack {
                        path = file,
                        title = m != null && !string.IsNullOrEmpty(m.title) ? m.title.Trim() : Path.GetFileNameWithoutExtension(file),
                        artist = m != null && !string.IsNullOrEmpty(m.artist) ? m.artist.Trim() : UnknownArtist,
                        station = m != null && !string.IsNullOrEmpty(m.station) ? m.station.Trim() : (folderStation ?? DefaultStation),
                    };

                    // A station is created with its first track or its logo; Scan drops any left
                    // without tracks.
                    if (!byName.TryGetValue(track.station, out var station)) byName[track.station] = station = new RadioStation { name = track.station };
                    station.tracks.Add(track);
                    found++;
                }
                catch (Exception e) { skipped++; log("[Radioport] skipped " + file + ": " + e.Message); }
            }

            // The folder a station's songs live in may carry its logo.
            if (folderStation != null)
                foreach (string logo in new[] { "logo.png", "logo.jpg", "logo.jpeg" }) {
                    // The logo goes to the folder's station only if that station has no logo
                    // yet. Among png, jpg and jpeg the first match wins, and a
                    // logo set earlier, including from a parent folder, is kept.
                    string path = Path.Combine(dir, logo);
                    if (!File.Exists(path)) continue;
                    if (!byName.TryGetValue(folderStation, out var station)) byName[folderStation] = station = new RadioStation { name = folderStation };
                    if (station.logoPath == null) { station.logoPath = path; break; }
                }

            string[] subfolders;
            // A folder whose subfolders cannot be listed ends this branch without a log.
            try { subfolders = Directory.GetDirectories(dir); } catch { return; }
            Array.Sort(subfolders, StringComparer.OrdinalIgnoreCase);
            // Below a root, the first folder level names the station, and deeper folders inherit
            // that name rather than using their own.
            foreach (string sub in subfolders) ScanFolder(sub, folderStation ?? Path.GetFileName(sub), byName);
        }

        // Every `.json` in a folder, keyed by the audio file it is for.
        //
        // An entry names its file two ways: by filename (its `file` field), or by stem
        // (a `.json` holding a single entry with no `file` field is for the audio file of
        // the same name). The filename is looked up first.
        Dictionary<string, RadioTrackMeta> LoadMeta(string dir) {
            // Keys ignore case, and a later .json naming the same file replaces an earlier entry.
            var meta = new Dictionary<string, RadioTrackMeta>(StringComparer.OrdinalIgnoreCase);
            string[] jsons;
            try { jsons = Directory.GetFiles(dir, "*.json"); } catch { return meta; }
            foreach (string j in jsons) {
                try {
                    // A blank file adds nothing.
                    string text = File.ReadAllText(j).Trim();
                    if (text.Length == 0) continue;
                    // JsonUtility only reads an object, so a `.json` holding a bare array
                    // is wrapped first.
                    RadioTrackMeta[] entries;
                    // Text containing a quoted tracks key anywhere is read as a list; any other
                    // object is read as one entry.
                    if (text[0] == '[') entries = JsonUtility.FromJson<RadioTrackMetaList>("{\"tracks\":" + text + "}").tracks;
                    else if (text.Contains("\"tracks\"")) entries = JsonUtility.FromJson<RadioTrackMetaList>(text).tracks;
                    else entries = new[] { JsonUtility.FromJson<RadioTrackMeta>(text) };
                    if (entries == null) continue;

                    foreach (var m in entries) {
                        // Null entries are skipped. An entry without file, in a list of two or
                        // more, matches nothing and is dropped.
                        if (m == null) continue;
                        // Only the last part of the path is kept, so "sub/song.ogg" is keyed as
                        // "song.ogg" and applies to a song.ogg in this folder.
                        if (!string.IsNullOrEmpty(m.file)) meta[Path.GetFileName(m.file.Trim())] = m;
                        // No file named: a single entry is for the file that shares the
                        // `.json` file's stem.
                        else if (entries.Length == 1) meta["stem:" + Path.GetFileNameWithoutExtension(j)] = m;
                    }
                }
                catch (Exception e) { log("[Radioport] bad metadata " + j + ": " + e.Message); }
            }
            return meta;
        }

        // A file that is not audio at all is rejected by its first bytes: a WAV is a RIFF
        // container, an OGG is "OggS".
        public static string CheckHeader(string file, string ext) {
            // Returns null for a plausible file, else a reason that goes into the skip log.
            var info = new FileInfo(file);
            // Anything under 64 bytes is rejected before the file is opened, whatever its content.
            if (info.Length < 64) return "empty or too small";
            var head = new byte[12];
            // FileShare.ReadWrite lets the header be read while another process holds the file
            // open for writing.
            using (var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                if (s.Read(head, 0, 12) < 12) return "too small";
            }
            // For WAV, bytes 0–3 must read RIFF and bytes 8–11 WAVE; bytes 4–7, the chunk size,
            // are not checked. Any other extension is tested as Ogg, so callers pass the
            // lower-cased extension.
            if (ext == ".wav")
                return head[0] == 'R' && head[1] == 'I' && head[2] == 'F' && head[3] == 'F' && head[8] == 'W' && head[9] == 'A' && head[10] == 'V' && head[11] == 'E'
                    ? null : "not a RIFF/WAVE file";
            return head[0] == 'O' && head[1] == 'g' && head[2] == 'g' && head[3] == 'S'
                ? null : "not an Ogg file";
        }

    }
}
