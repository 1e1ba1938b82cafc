/*
 * Runs the radio on one persistent object. Init binds the config, hooks the pause toggle and
 * creates the host, and the host's Awake builds the library, audio and UI and scans the music
 * folders. Each frame, Update decides whether the current run allows the menu, feeds the key
 * through HoldTrigger to open or close it, and routes menu input into the model. It also reacts to
 * tracks the audio object reports as failed or finished by stepping on to the next one. Model
 * changes reach the UI through Refresh and UpdateNow. While a song plays, UpdateDuck fades the
 * game's music output down, and OnQuit sets it back to full.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using Rewired;
using RoR2;
using RoR2.UI;
using RoR2.ConVar;
using UnityEngine.Networking;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace EvriNia.Radioport
{
    // Wires the Radioport into the game: opens the menu while a run runs, holds the
    // world still in singleplayer, lowers the game music while one of our songs plays,
    // and feeds songs to the audio object.
    public class RadioportController : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so it stays null until Init has created the host object.
        /// </summary>
        public static RadioportController instance;

        static ConfigEntry<bool> cfgEnabled;
        static ConfigEntry<bool> cfgPauseSolo;
        static ConfigEntry<bool> cfgMultiplayer;
        static ConfigEntry<KeyCode> cfgKey;
        static ConfigEntry<float> cfgHold;
        static ConfigEntry<float> cfgDuck;
        static ConfigEntry<float> cfgDuckTime;
        static ConfigEntry<float> cfgVolume;
        static ConfigEntry<string> cfgExtraFolder;
        static ConfigEntry<string> cfgDefaultStation;
        static ConfigEntry<bool> cfgShuffle;

        static Font fontRegular;
        static Font fontBold;

        // Set when the menu closes so the game's own pause button that was in the
        // same key release cannot open a pause screen twice.
        static int blockPauseUntilFrame;

        /// <summary>
        /// All entries are bound before the Enabled check, so they exist in the config file even
        /// when the radio is off. DefaultStation is applied to the library in either case.
        /// </summary>
        public static void Init(AssetBundle bundle)
        {
            var cfg = HenryPlugin.instance.Config;
            cfgEnabled = cfg.Bind("Radioport", "Enabled", true, "Cyberpunk-style radio for your own music (hold the key in a run).");
            cfgKey = cfg.Bind("Radioport", "Key", KeyCode.Z, "Hold this key to open the Radioport.");
            cfgHold = cfg.Bind("Radioport", "HoldSeconds", 0.4f, "How long the key has to be held (0.35 - 0.5 recommended). A tap does nothing.");
            cfgPauseSolo = cfg.Bind("Radioport", "PauseInSingleplayer", true, "Pause the game while the Radioport is open (singleplayer only).");
            cfgMultiplayer = cfg.Bind("Radioport", "AllowInMultiplayer", true, "Allow the menu in multiplayer as a local menu. It never pauses a multiplayer game.");
            cfgDuck = cfg.Bind("Radioport", "GameMusicWhilePlaying", 0.25f, "Game music level while a Radioport song plays (0 = silent, 1 = untouched).");
            cfgDuckTime = cfg.Bind("Radioport", "DuckFadeSeconds", 0.3f, "How long the game music takes to fade down / back up.");
            cfgVolume = cfg.Bind("Radioport", "Volume", 0.8f, "Radioport volume (also changed in the menu with A/D or Left/Right).");
            cfgExtraFolder = cfg.Bind("Radioport", "ExtraMusicFolder", "", "Optional extra folder to scan for music.");
            cfgDefaultStation = cfg.Bind("Radioport", "DefaultStation", "Growl FM", "Station for songs that are not in a station folder (Edgerunners' songs are on 89.7 Growl FM in the game).");
            cfgShuffle = cfg.Bind("Radioport", "Shuffle", false, "Shuffle the station's tracks (R in the menu).");
            if (!string.IsNullOrEmpty(cfgDefaultStation.Value)) RadioportLibrary.DefaultStation = cfgDefaultStation.Value.Trim();
            if (!cfgEnabled.Value) return;

            try
            {
                // A missing bundle or a failed load leaves the fonts null, and the UI is built
                // with those values anyway. A failure here only logs a warning.
                if (bundle)
                {
                    fontRegular = bundle.LoadAsset<Font>("Rajdhani-Medium");
                    fontBold = bundle.LoadAsset<Font>("Rajdhani-SemiBold");
                }
            }
            catch (Exception ex) { Log.Warning("[Radioport] font: " + ex.Message); }

            // Swallow the pause toggle for a couple of frames after the menu closed,
            // so the key press that closed it does not also open the pause screen.
            On.RoR2.PauseManager.TogglePauseScreen += orig =>
            {
                // blockPauseUntilFrame is set two frames ahead by CloseMenu, so a toggle arriving
                // in the closing frame or the next one is dropped instead of passed to the game.
                if (Time.frameCount <= blockPauseUntilFrame) return;
                orig();
            };

            var host = new GameObject("Radioport");
            // The host survives scene loads, so one controller and its audio serve every stage of
            // a run.
            DontDestroyOnLoad(host);
            host.AddComponent<RadioportController>();
        }

        // ---------------------------------------------------------------

        public RadioportUI ui;
        public RadioportAudio audio;
        public RadioportLibrary library;
        public RadioportModel model = new RadioportModel();
        /// <summary>
        /// Turns a held key into open or close events. Its holdTime is refreshed from the config
        /// every frame in Update.
        /// </summary>
        readonly HoldTrigger hold = new HoldTrigger();
        /// <summary>
        /// The current game-music level, starting at 1 (untouched). UpdateDuck moves it toward the
        /// configured duck level and back.
        /// </summary>
        readonly Glide duck = new Glide(1f);
        string musicFolder;
        bool menuOpen;
        /// <summary>
        /// Set only when OpenMenu changed Time.timeScale, so CloseMenu never restores a scale it
        /// did not change.
        /// </summary>
        bool pausedGame;
        bool pausedWwise;
        float oldTimeScale = 1f;
        MPEventSystem cursorSystem;
        GameObject focus;
        float repeatT;
        int repeatDir;
        float masterTimer;
        Vector3 lastMouse;
        string nowError;
        float nowErrorT;
        int duckErrors;
        MusicController musicFor;
        /// <summary>
        /// ulong.MaxValue means no known music output. Ducking is skipped until a real listener id
        /// has been read from the game's music object.
        /// </summary>
        ulong musicOutput = ulong.MaxValue;
        float volRepeat;
        float seekT;
        int seekDir;
        /// <summary>
        /// Reads a non-public field by reflection. If the field is not found this stays null, and
        /// ducking simply never applies.
        /// </summary>
        static FieldInfo musicListenerField = typeof(MusicController).GetField("musicListenerId", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Keyed by logo path. Failed loads are stored as null, so a bad image is read from disk
        /// only once, not every frame.
        /// </summary>
        readonly Dictionary<string, Texture2D> logos = new Dictionary<string, Texture2D>();

        // ---------------------------------------------------------------

        void Awake()
        {
            instance = this;
            string asmDir = Path.GetDirectoryName(typeof(HenryPlugin).Assembly.Location);
            musicFolder = Path.Combine(asmDir, "RadioportMusic");
            // The README is written only when missing. A failure to create the folder just logs a
            // warning and the scan still runs.
            try { Directory.CreateDirectory(musicFolder); WriteReadme(); }
            catch (Exception ex) { Log.Warning("[Radioport] " + ex.Message); }

            library = new RadioportLibrary { log = s => Log.Warning(s) };
            // Three roots are scanned: the folder next to the plugin assembly, a fixed path under
            // the BepInEx plugin folder, and the optional configured folder.
            library.roots.Add(musicFolder);
            library.roots.Add(Path.Combine(BepInEx.Paths.PluginPath, "KingMod", "RadioportMusic"));
            if (!string.IsNullOrEmpty(cfgExtraFolder.Value)) library.roots.Add(cfgExtraFolder.Value);

            // The saved volume is clamped to 0..1 before it reaches the audio object, so a
            // hand-edited config value cannot exceed full volume.
            audio = new RadioportAudio { Volume = Mathf.Clamp01(cfgVolume.Value) };
            ui = new RadioportUI(fontRegular, fontBold, transform);
            ui.SetVolume(audio.Volume);
            model.shuffle = cfgShuffle.Value;
            ui.SetShuffle(model.shuffle);
            focus = ui.panel.gameObject;

            Rescan();
            Application.quitting += OnQuit;
        }

        void Rescan()
        {
            // The path of the current song is captured before scanning, so SetStations can find
            // that song again in the rebuilt station list.
            string stillPlaying = audio.Playing != null ? audio.Playing.path : null;
            try { library.Scan(); }
            catch (Exception ex) { Log.Warning("[Radioport] scan failed: " + ex); }
            model.SetStations(library.stations, stillPlaying);
            // Example log line: "[Radioport] 12 tracks in 3 stations (1 skipped, see warnings)".
            // The skipped part appears only when the count is above zero.
            Log.Info("[Radioport] " + library.found + " tracks in " + library.stations.Count + " stations" + (library.skipped > 0 ? " (" + library.skipped + " skipped, see warnings)" : ""));
        }

        // ---------------------------------------------------------------

        void Update()
        {
            // Unscaled time is used because the menu may set timeScale to 0, and its repeats,
            // fades and hold timer must still run then.
            float dt = Time.unscaledDeltaTime;
            try
            {
                bool inRun = Run.instance && LocalUserManager.GetFirstLocalUser() != null;
                bool single = RoR2Application.isInSinglePlayer;
                bool allow = inRun && (single || cfgMultiplayer.Value);

                // Leaving the run, or joining multiplayer while that is not allowed, closes an
                // open menu before any input is read.
                if (menuOpen && !allow) CloseMenu();

                // hold detection runs only in a run, and never while typing in the console
                bool down = Input.GetKey(cfgKey.Value) && !TypingSomewhere();
                // The configured hold is kept between 0.1 and 2 seconds. For example, 0.4 means 24
                // frames at 60 fps.
                hold.holdTime = Mathf.Clamp(cfgHold.Value, 0.1f, 2f);
                // While the menu is closed, a key held under another UI is passed as released,
                // which also resets the hold progress. Once the menu is open, only the key itself
                // counts.
                if (allow && hold.Tick(down && (menuOpen || !BlockedByOtherUI()), menuOpen, dt))
                {
                    if (menuOpen) CloseMenu(); else OpenMenu();
                }
                // The hold ring is hidden while the menu is open, and shows fill, for example 0.5
                // halfway through a 0.4 s hold.
                ui.SetHold(menuOpen ? 0f : hold.Progress);
                ui.SetHud(allow && !PauseScreenUp());

                if (menuOpen) MenuInput(dt);

                // a file that never decoded: mark it and move on
                var failed = audio.failed;
                // The audio object reports a failed track once. Clearing the field first keeps it
                // from being handled again in the next frame.
                if (failed != null)
                {
                    audio.failed = null;
                    failed.broken = true;
                    Log.Warning("[Radioport] cannot play " + failed.path + ": " + audio.failReason);
                    nowError = "UNREADABLE FILE";
                    nowErrorT = 4f;
                    // Only a failure of the track currently playing advances playback. If Step
                    // finds nothing further, the radio stops.
                    if (model.playStation >= 0 && model.Track(model.playStation, model.playTrack) == failed)
                    {
                        var n = model.Step(1);
                        if (n >= 0) PlayTrack(model.playStation, n, fromUser: false);
                        else StopRadio();
                    }
                    Refresh();
                }

                var fin = audio.finished;
                if (fin != null)
                {
                    audio.finished = null;
                    // Broken tracks were already advanced past by the failure branch, so they are
                    // skipped here to avoid stepping twice.
                    if (!fin.broken && model.playStation >= 0)
                    {
                        var n = model.Step(1);
                        if (n >= 0) PlayTrack(model.playStation, n, fromUser: false);
                        else StopRadio();
                    }
                }

                // copying the game's master volume does not need to be every frame
                masterTimer -= dt;
                // The game's master volume is polled every half second and copied to the audio
                // object as a 0..1 factor.
                if (masterTimer <= 0f) { masterTimer = 0.5f; audio.Master = ConVar("volume_master"); }

                UpdateDuck(dt);
                if (nowErrorT > 0f) nowErrorT -= dt;
                ui.SetPlaying(audio.Playing != null);
                UpdateNow();
                ui.Tick(dt);
            }
            catch (Exception ex) { Log.Warning("[Radioport] " + ex); }
        }

        // While the menu is open it keeps the selection on its own panel.
        void LateUpdate()
        {
            if (!menuOpen) return;
            try
            {
                var es = cursorSystem;
                // The panel keeps the selection every frame, so game navigation cannot move focus
                // to something behind the menu.
                if (es && es.currentSelectedGameObject != focus) es.SetSelectedGameObject(focus);
            }
            catch { }
        }

        // ---------------------------------------------------------------

        // Enter/leave the menu. Selecting a station does NOT close it.
        void OpenMenu()
        {
            Rescan();                          // folder changes show up without a restart
            // The cursor is placed on the playing line before the first Refresh, so the menu opens
            // scrolled to the current song.
            model.CursorToPlaying();
            menuOpen = true;
            ui.Open();
            Refresh(scrollTo: -1);
            lastMouse = Input.mousePosition;

            var user = LocalUserManager.GetFirstLocalUser();
            cursorSystem = user != null ? user.eventSystem : null;
            if (cursorSystem)
            {
                // These counters show the cursor. CloseMenu lowers them again, never below zero,
                // so opening and closing stay balanced.
                cursorSystem.cursorOpenerCount++;
                cursorSystem.cursorOpenerForGamepadCount++;
            }

            // The world is paused only in singleplayer, when the config allows it, and when this
            // game is the active server. The old timeScale is kept so closing restores exactly
            // that value.
            if (RoR2Application.isInSinglePlayer && cfgPauseSolo.Value && NetworkServer.active)
            {
                oldTimeScale = Time.timeScale;
                Time.timeScale = 0f;
                pausedGame = true;
                // If posting the Wwise event throws, pausedWwise stays false, so CloseMenu will
                // not post the matching Unpause_All.
                try { AkSoundEngine.PostEvent("Pause_All", ulong.MaxValue); pausedWwise = true; } catch { }
            }
            Click(1.15f);
        }

        void CloseMenu()
        {
            // CloseMenu is reached from several paths (Escape, the gamepad, the key, leaving the
            // run). This guard makes a second call do nothing.
            if (!menuOpen) return;
            menuOpen = false;
            ui.Close();
            blockPauseUntilFrame = Time.frameCount + 2;

            if (cursorSystem)
            {
                cursorSystem.cursorOpenerCount = Mathf.Max(0, cursorSystem.cursorOpenerCount - 1);
                cursorSystem.cursorOpenerForGamepadCount = Mathf.Max(0, cursorSystem.cursorOpenerForGamepadCount - 1);
                // The selection is cleared only if it is still our panel, so a selection some
                // other UI took is left alone.
                if (cursorSystem.currentSelectedGameObject == focus) cursorSystem.SetSelectedGameObject(null);
            }
            cursorSystem = null;
            if (pausedGame) { Time.timeScale = oldTimeScale; pausedGame = false; }
            if (pausedWwise) { try { AkSoundEngine.PostEvent("Unpause_All", ulong.MaxValue); } catch { } pausedWwise = false; }
            // Reset leaves the trigger waiting for a release, so the key that closed the menu
            // cannot start a new hold until it is let go.
            hold.Reset();
            // The volume is written to the config only on close, not on every step while the menu
            // is open.
            cfgVolume.Value = audio.Volume;
            Click(0.85f);
        }

        // ---------------------------------------------------------------

        // What the menu reads is always the same: up/down/skip-station, select,
        // volume, previous/next track. Keyboard, arrows, the mouse wheel and a
        // gamepad all map onto that.
        void MenuInput(float dt)
        {
            if (Input.GetKeyDown(KeyCode.Escape)) { CloseMenu(); return; }
            Rewired.Player p = null;
            try
            {
                var user = LocalUserManager.GetFirstLocalUser();
                p = user != null ? user.inputPlayer : null;
            }
            catch { }
            // Rewired button 15 closes the menu, but not while Escape is still held from a press
            // that was handled above.
            if (p != null && p.GetButtonDown(15) && !Input.GetKey(KeyCode.Escape)) { CloseMenu(); return; }

            // rows
            int move = 0;
            if (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow)) move = -1;
            else if (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow)) move = 1;
            else if (p != null)
            {
                // Rewired axis 13 counts as up above 0.5 and as down below -0.5, so a small stick
                // drift moves nothing.
                float stick = p.GetAxis(13);
                if (stick > 0.5f) move = -1; else if (stick < -0.5f) move = 1;
            }
            if (move != 0)
            {
                // A new direction moves at once. After a 0.35 s delay the move repeats every 0.075
                // s, so holding for 1 s moves 1 + 9 rows.
                if (move != repeatDir) { repeatDir = move; repeatT = 0.35f; Move(move); }
                else { repeatT -= dt; if (repeatT <= 0f) { repeatT = 0.075f; Move(move); } }
            }
            else repeatDir = 0;
            float wheel = Input.mouseScrollDelta.y;
            if (wheel > 0.1f) Move(-1); else if (wheel < -0.1f) Move(1);

            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || (p != null && p.GetButtonDown(14)))
                Select();

            int dir = 0;
            if (Input.GetKeyDown(KeyCode.A)) dir = -1;
            if (Input.GetKeyDown(KeyCode.D)) dir = 1;
            int seek = Input.GetKey(KeyCode.LeftArrow) ? -1 : (Input.GetKey(KeyCode.RightArrow) ? 1 : 0);
            if (seek != 0 && audio.Playing != null && !audio.loading)
            {
                // Arrow seeking jumps 10 s at once, then repeats every 0.18 s after 0.4 s. It is
                // ignored while a track is still loading.
                if (seek != seekDir) { seekDir = seek; seekT = 0.4f; Seek(seek * 10.0); }
                else { seekT -= dt; if (seekT <= 0f) { seekT = 0.18f; Seek(seek * 10.0); } }
            }
            else seekDir = 0;

            // click on the bar to jump there
            if (Input.GetMouseButtonDown(0))
            {
                float t = ui.ProgressAt(Input.mousePosition);
                // ProgressAt returns a negative value outside the bar. A hit at 0.5 on a 200 s
                // song seeks to 100 s. Tracks of 0.5 s or shorter are not seekable.
                if (t >= 0f && audio.Length > 0.5) { audio.Seek(t * audio.Length); Click(1f); }
            }
            if (Input.GetKeyDown(KeyCode.R))
            {
                model.shuffle = !model.shuffle;
                cfgShuffle.Value = model.shuffle;
                ui.SetShuffle(model.shuffle);
                Click(1.6f);
            }
            if (p != null && dir == 0)
            {
                float h = p.GetAxis(12);
                if (Mathf.Abs(h) > 0.5f)
                {
                    // A stick held past 0.5 steps the volume once, then again every 0.15 s.
                    // Releasing it resets the timer, so the next push steps at once.
                    if (volRepeat <= 0f) { dir = h > 0 ? 1 : -1; volRepeat = 0.15f; }
                    volRepeat -= dt;
                }
                else volRepeat = 0f;
            }
            if (dir != 0)
            {
                // Each step lands on the 0.05 grid. For example, 0.83 + 0.05 = 0.88, times 20 is
                // 17.6, which rounds to 18, giving 0.9.
                audio.Volume = Mathf.Round((audio.Volume + dir * 0.05f) * 20f) / 20f;
                ui.SetVolume(audio.Volume);
                Click(1.3f);
            }

            if (Input.GetKeyDown(KeyCode.Q) || (p != null && p.GetButtonDown(29))) Skip(-1);
            if (Input.GetKeyDown(KeyCode.E) || (p != null && p.GetButtonDown(30))) Skip(1);

            // mouse picks a row, a click selects it
            var mouse = Input.mousePosition;
            int over = ui.RowAt(mouse);
            // Hover changes the selection only after the mouse has moved more than one pixel. This
            // way a resting cursor does not override keyboard or gamepad navigation.
            if ((mouse - lastMouse).sqrMagnitude > 1f && over >= 0)
            {
                lastMouse = mouse;
                // Build runs before Pick so the row index from the UI matches the model's current
                // rows.
                model.Build();
                int cur = SelectedRow();
                if (over != cur) { model.Pick(over); Refresh(over); }
            }
            if (Input.GetMouseButtonDown(0) && over >= 0)
            {
                model.Build();
                model.Pick(over);
                Select();
            }
        }

        // Jump within the playing song; running past its end skips to the next one.
        void Seek(double delta)
        {
            double target = audio.Position + delta;
            // Seeking to within 0.5 s of the end, or past it, skips to the next track. For
            // example, at 170 s of 175 s, +10 gives 180, so Skip(1) runs. Going backward stops at
            // 0.
            if (target >= audio.Length - 0.5) { Skip(1); return; }
            audio.Seek(Math.Max(0, target));
            Click(1f);
        }

        int SelectedRow()
        {
            // Build rebuilds the row list and returns the index of the selected row, which is the
            // row the hover check compares against.
            return model.Build();
        }

        void Move(int dir)
        {
            model.Move(dir);
            Refresh();
            Click(1f);
        }

        void Select()
        {
            // A negative station means the line that stops the radio. A negative track means a
            // station line. Otherwise a specific track was chosen.
            model.Activate(out int station, out int track);
            if (station < 0) StopRadio();
            else if (track < 0)
            {
                // clicking the line that is already playing leaves it playing; a line
                // that will not play (or is empty) stays a selection and starts nothing
                if (model.playStation == station) { Refresh(); return; }
                // With shuffle off, the first playable track starts. With shuffle on, a random
                // playable one starts. For example, if tracks 0 and 2 are broken, shuffle picks
                // from 1, 3 and 4.
                int t = model.shuffle ? -1 : FirstPlayable(station);
                if (t < 0)
                {
                    var tracks = model.stations[station].tracks;
                    var ok = new List<int>();
                    for (int i = 0; i < tracks.Count; i++) if (!tracks[i].broken) ok.Add(i);
                    if (ok.Count > 0) t = ok[UnityEngine.Random.Range(0, ok.Count)];
                }
                if (t >= 0) PlayTrack(station, t, fromUser: true);
            }
            else if (!model.stations[station].tracks[track].broken)
                PlayTrack(station, track, fromUser: true);
            Refresh();
            Click(1.6f);
        }

        void Skip(int dir)
        {
            var n = model.Step(dir);
            // A negative Step result means there is nothing to skip to, and then nothing changes.
            // Stepping back is passed on as back, so PlayTrack does not count it in shuffle.
            if (n >= 0) { PlayTrack(model.playStation, n, fromUser: true, back: dir < 0); Refresh(); }
        }

        int FirstPlayable(int s)
        {
            var tracks = model.stations[s].tracks;
            // Returns the index of the first track not marked broken, or -1 when every track is
            // broken or the station is empty.
            for (int i = 0; i < tracks.Count; i++) if (!tracks[i].broken) return i;
            return -1;
        }

        void PlayTrack(int s, int t, bool fromUser, bool back = false)
        {
            var tr = model.Track(s, t);
            // An index that no longer resolves to a track, for example after a rescan, is ignored
            // and playback stays as it was.
            if (tr == null) return;
            model.Played(s, t, countInShuffle: !back);
            // The output is started before Play. Playing is set to the track here, but failure or
            // the end of the song arrives later through audio.failed and audio.finished.
            audio.StartOutput();
            audio.Play(tr);
            model.playStation = s;
            model.playTrack = t;
            // With the menu closed, a toast is the only sign that the track changed, for example
            // after an automatic advance or a Q/E skip.
            if (!menuOpen) ui.Toast("NOW PLAYING  " + tr.Display);
        }

        void StopRadio()
        {
            audio.Stop();
            model.playStation = model.playTrack = -1;
        }

        // ---------------------------------------------------------------

        void Refresh(int scrollTo = -1)
        {
            int cur = model.Build();
            // A negative scrollTo keeps the selected row in view. Otherwise the list scrolls to
            // the given row, such as the row under the mouse.
            ui.SetRows(model.rows, cur, scrollTo >= 0 ? scrollTo : cur);
            bool empty = model.stations.Count == 0;
            ui.SetEmpty(empty, "Add .ogg or .wav files to\n" + musicFolder + "\n(sub folders become stations)");
        }

        void UpdateNow()
        {
            RadioTrack tr = model.playStation >= 0 ? model.Track(model.playStation, model.playTrack) : null;
            var st = model.playStation >= 0 ? model.stations[model.playStation] : null;
            string title = tr != null ? tr.Display : null;
            string station = null;
            string clock = null;
            float frac = 0f;
            // With nothing playing, the error text briefly takes the title line. While a song
            // plays, the same text replaces the clock for its four seconds.
            if (nowErrorT > 0f && tr == null) title = nowError;
            if (tr != null)
            {
                station = st.Display + "   //   TRACK " + (model.playTrack + 1) + "/" + st.tracks.Count;
                double len = audio.Length;
                double pos = audio.Position;
                if (audio.loading) clock = "TUNING...";
                else if (len > 0.5) { frac = (float)(pos / len); clock = Clock(pos) + " / " + Clock(len); }
                if (nowErrorT > 0f) clock = nowError;
            }
            Texture2D logo = st != null ? Logo(st) : null;
            string info = st != null ? "FREQ " + st.frequency + " MHZ\nTRACKS: " + st.tracks.Count + "\nSRC: LOCAL" : "SIGNAL: NONE\nSRC: -";
            ui.SetNow(title, station, frac, clock, st == null, st != null ? st.frequency : null, st != null ? st.name : null, logo, info);
        }

        /// <summary>
        /// Fractions are dropped and seconds are padded to two digits, so 125.7 shows as "2:05".
        /// </summary>
        static string Clock(double s) { int t = (int)s; return (t / 60) + ":" + (t % 60).ToString("00"); }

        Texture2D Logo(RadioStation st)
        {
            if (st.logoPath == null) return null;
            if (logos.TryGetValue(st.logoPath, out var t)) return t;
            t = null;
            try
            {
                // The 2x2 size is a placeholder. LoadImage replaces it with the image's own size,
                // and a failed decode leaves the cached value null.
                var tex = new Texture2D(2, 2);
                if (tex.LoadImage(File.ReadAllBytes(st.logoPath))) t = tex;
            }
            catch (Exception ex) { Log.Warning("[Radioport] logo " + st.logoPath + ": " + ex.Message); }
            logos[st.logoPath] = t;
            return t;
        }

        // ---------------------------------------------------------------

        void UpdateDuck(float dt)
        {
            bool playing = audio.Playing != null || audio.loading;
            // The target is the duck level while a song plays or loads, and full level otherwise.
            // The fade time is kept between 0.05 and 2 seconds.
            duck.To(playing ? Mathf.Clamp01(cfgDuck.Value) : 1f, Mathf.Clamp(cfgDuckTime.Value, 0.05f, 2f));
            bool changed = duck.Tick(dt);

            var mc = MusicController.Instance;
            if (mc != musicFor)
            {
                // the game recreates its music object between rooms; its output is new
                musicFor = mc;
                musicOutput = ulong.MaxValue;
                // A new music object gets its level pushed right away, even if the fade did not
                // change this frame.
                changed = true;
                if (mc && musicListenerField != null)
                {
                    // A failed read leaves musicOutput at ulong.MaxValue, which disables ducking
                    // for this music object.
                    try { musicOutput = (ulong)musicListenerField.GetValue(mc); } catch { }
                }
            }
            if (!changed || musicOutput == ulong.MaxValue) return;
            try { AkSoundEngine.SetOutputVolume(musicOutput, duck.value); }
            catch (Exception ex) { if (duckErrors++ < 3) Log.Warning("[Radioport] ducking: " + ex.Message); }
        }

        void OnQuit()
        {
            // The game music is set back to full level before the audio object shuts down, so a
            // ducked level does not persist after the radio is gone.
            try { if (musicOutput != ulong.MaxValue) AkSoundEngine.SetOutputVolume(musicOutput, 1f); } catch { }
            audio.Shutdown();
        }

        /// <summary>
        /// Runs the same cleanup when the host is destroyed. On a normal quit, OnQuit may therefore
        /// run twice.
        /// </summary>
        void OnDestroy() { OnQuit(); }

        // ---------------------------------------------------------------

        // Only the console itself counts as typing.
        static bool TypingSomewhere()
        {
            // Any open console window counts as typing, even one without input focus, so the key
            // never opens the menu while the console shows.
            try { if (ConsoleWindow.instance) return true; } catch { }
            return false;
        }

        // Another UI owns the cursor right now (terminal, scanner, vending
        // machine, ...). Opening on top of it would fight for the cursor.
        bool BlockedByOtherUI()
        {
            try
            {
                if (PauseScreenUp()) return true;
                var user = LocalUserManager.GetFirstLocalUser();
                // Any selected UI object other than our panel means another menu owns the cursor,
                // and the hold is then refused.
                if (user != null && user.eventSystem && user.eventSystem.currentSelectedGameObject
                    && user.eventSystem.currentSelectedGameObject != focus) return true;
            }
            catch { }
            return false;
        }

        static bool PauseScreenUp()
        {
            // The pause screen counts as open when PauseManager holds an instance. Any exception
            // reads as not open.
            try { return (bool)PauseManager.pauseScreenInstance; } catch { return false; }
        }

        static float ConVar(string name)
        {
            try
            {
                var cv = RoR2.Console.instance ? RoR2.Console.instance.FindConVar(name) : null;
                // The value is parsed with the invariant culture and treated as a percentage. "50"
                // becomes 0.5, and a missing or unparsable value gives 1.
                if (cv != null && float.TryParse(cv.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    return Mathf.Clamp01(v / 100f);
            }
            catch { }
            return 1f;
        }

        static void Click(float kind)
        {
            try
            {
                var uiSource = RoR2Application.instance ? RoR2Application.instance.gameObject : null;
                // kind picks the sound: 1.5 or more plays the click, anything lower plays the
                // hover. For example, Select's 1.6 clicks and Open's 1.15 hovers.
                if (uiSource) Util.PlaySound(kind >= 1.5f ? "Play_UI_menuClick" : "Play_UI_menuHover", uiSource);
            }
            catch { }
        }

        void WriteReadme()
        {
            var path = Path.Combine(musicFolder, "README.txt");
            // An existing README is never overwritten, so edits to it are kept.
            if (File.Exists(path)) return;
            File.WriteAllText(path,
                "RADIOPORT - put your own music here (.ogg or .wav).\r\n" +
                "\r\n" +
                "Files in this folder play on 89.7 GROWL FM (config: DefaultStation). Every sub folder becomes its own station,\r\n" +
                "named after the folder - name it after a Night City station (Night FM, The Dirge...) and it gets that frequency.\r\n" +
                "named after the folder. Add logo.png to a station folder to give it a logo.\r\n" +
                "\r\n" +
                "Optional metadata: a .json file next to the songs, either one object per song\r\n" +
                "  { \"title\": \"Song Name\", \"artist\": \"Artist Name\", \"station\": \"My Radio\", \"file\": \"song01.ogg\" }\r\n" +
                "or a list of them [ {...}, {...} ]. Without metadata the file name is the title, the artist is \"Unknown Artist\".\r\n" +
                "\r\n" +
                "In a run: hold Z to open. W/S or Up/Down move, Enter (or click) selects, A/D change the volume,\r\n" +
                "Left/Right arrows seek 10 s (or click the progress bar), Q/E previous/next track, R shuffle,\r\n" +
                "Z or Escape closes. NO STATION stops the radio and brings the game music back.\r\n");
        }
    }

    // Press and hold to open; a tap changes nothing. Once the opening key has been
    // released, pressing it again closes the menu - Enter only selects.
    public class HoldTrigger
    {
        /// <summary>
        /// Seconds the key must be held before opening. The controller overwrites this every frame
        /// from the config.
        /// </summary>
        public float holdTime = 0.4f;
        /// <summary>
        /// Seconds accumulated in the current hold. It is reset to zero by a release, by
        /// triggering, and while the menu is open.
        /// </summary>
        public float held;
        bool armed = true;          // false after a trigger until the key is released
        bool waitRelease;           // while the menu is open: the key came from opening it

        /// <summary>
        /// The fraction of the hold completed, capped at 1. For example, 0.2 s of a 0.4 s hold
        /// gives 0.5. A holdTime of zero or less gives 0.
        /// </summary>
        public float Progress => holdTime > 0 ? Math.Min(1f, held / holdTime) : 0f;

        /// <summary>
        /// Returns true on the one frame that should toggle the menu. With the menu closed, that is
        /// when a continuous hold reaches holdTime. With it open, it is a fresh press after the key
        /// has been released.
        /// </summary>
        public bool Tick(bool keyDown, bool menuOpen, float dt)
        {
            if (menuOpen)
            {
                held = 0f;
                // The key that opened the menu is ignored until it is released once, so holding
                // past the threshold does not close the menu again.
                if (waitRelease)
                {
                    if (!keyDown) waitRelease = false;
                    return false;
                }
                // Closing fires on the press itself, not after a hold. armed then blocks repeats
                // until the key is released.
                if (keyDown && armed) { armed = false; return true; }
                if (!keyDown) armed = true;
                return false;
            }
            if (!keyDown)
            {
                held = 0f;
                armed = true;
                waitRelease = false;
                return false;
            }
            // After a trigger, this blocks a second open until the key is released.
            if (!armed) return false;
            held += dt;
            if (held >= holdTime)
            {
                held = 0f;
                armed = false;
                // held is reset to zero here, so the next open again needs a full hold after a
                // release.
                waitRelease = true;   // the rest of this hold is still the opening key
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called on close. Leaving the trigger unarmed and waiting for a release means the closing
        /// press cannot count toward a new opening hold.
        /// </summary>
        public void Reset() { held = 0f; armed = false; waitRelease = true; }
    }
}
