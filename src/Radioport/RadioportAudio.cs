/*
 * Mixes decoded tracks into a 48 kHz stereo stream and plays it through Windows waveOut from a
 * dedicated background thread. Play, PlayNow, Seek and Stop change deck state under the gate lock.
 * A request counter makes any load that finishes after a newer request discard itself. The output
 * thread keeps calling Render, which resamples the current deck and every fading deck, applies
 * their gain ramps, then volume smoothing and a soft limiter. The result is converted to 16-bit
 * PCM for whichever waveOut buffer is free, while finished, failed, Position and Peak are left in
 * public fields for the caller to poll.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace EvriNia.Radioport
{
    // Output-only waveOut mixer. The mix thread fills a ring of waveOut
    // buffers.
    public class RadioportAudio
    {
        /// <summary>
        /// Each buffer holds 1024 frames, about 21.3 ms at 48000 Hz, so six buffers queue about 128
        /// ms of audio.
        /// </summary>
        public const int RATE = 48000, FRAMES = 1024, BUFFERS = 6;

        /// <summary>
        /// Fade durations in seconds; each is floored at 0.02 s when turned into a per-frame step.
        /// </summary>
        public float fadeIn = 0.25f, fadeOut = 0.35f;

        /// <summary>
        /// One playing source with its resampler state. src holds a chunk of decoded frames and
        /// srcIdx is the next unread one. l0/r0 and l1/r1 are the two source frames being
        /// interpolated, and frac is the position between them. gain moves toward target by step
        /// once per output frame.
        /// </summary>
        class Deck
        {
            public IRadioDecoder dec;
            public RadioTrack track;
            public float gain, step;
            public int srcCount, srcIdx;
            public double frac;
            public float l0, r0, l1, r1;
            public bool primed, ended;
            public float target = 1;
            public float[] src = new float[0];
        }

        private readonly object gate = new object();
        private Deck current;
        private readonly List<Deck> fading = new List<Deck>();
        /// <summary>
        /// Bumped by every Play, PlayNow and Stop; a Load installs its deck only if its id still
        /// matches, so the latest call wins.
        /// </summary>
        private int request;
        private volatile bool running;
        private Thread thread;
        /// <summary>
        /// Written by the mix thread and the loader; nothing in this class clears them.
        /// </summary>
        public volatile RadioTrack finished, failed;
        public volatile string failReason;
        public volatile bool loading;

        /// <summary>
        /// Refreshed on every Render, and zero while nothing is playing.
        /// </summary>
        public double Position, Length;
        public float Peak;

        public RadioTrack Playing { get { lock (gate) return current == null ? null : current.track; } }

        /// <summary>
        /// vol is the requested volume, while volNow is the smoothed value Render actually applies.
        /// </summary>
        private float vol = 0.8f, volNow = 0.8f;
        public float Volume { get { return vol; } set { vol = Math.Max(0, Math.Min(1, value)); } }
        public float Master = 1f;

        // Start a track on the deck with a crossfade. Decoding runs on the pool.
        public void Play(RadioTrack t)
        {
            int id;
            // The old deck starts fading at once while the new file decodes, which gives the
            // crossfade.
            lock (gate) { id = ++request; FadeCurrentOut(); loading = true; }
            System.Threading.ThreadPool.QueueUserWorkItem(_ => Load(t, id));
        }

        // Synchronous start: loads on the calling thread.
        public void PlayNow(RadioTrack t)
        {
            int id;
            lock (gate) { id = ++request; FadeCurrentOut(); loading = true; }
            // The caller blocks through two file opens and a test read.
            Load(t, id);
        }

        // Jump within the current track; drops the buffered source and dips
        // the gain briefly.
        public void Seek(double seconds)
        {
            lock (gate)
            {
                if (current == null) return;
                // If the decoder throws, the deck keeps playing from its old position and only the
                // reason is recorded.
                try { current.dec.Seek(seconds); }
                catch (Exception e) { failReason = e.Message; return; }
                // Clearing the buffered source forces MixDeck to re-prime from the new position.
                // The gain drops to at most 0.15 (0.0225 after squaring) and ramps back at 1/2880
                // per frame, reaching 1 within about 2448 frames, roughly 51 ms.
                current.srcCount = current.srcIdx = 0;
                current.primed = false; current.frac = 0;
                current.gain = Math.Min(current.gain, 0.15f); current.step = 1f / 2880;
            }
        }

        // Fade and drop the current deck; in-flight decodes are stale after this.
        public void Stop()
        {
            // Bumping request makes any pending Load drop its decoder instead of installing it.
            lock (gate) { ++request; FadeCurrentOut(); loading = false; }
        }

        // Move the deck to the fade-out queue (mix thread owns it from there).
        // Caller holds gate.
        private void FadeCurrentOut()
        {
            if (current == null) return;
            current.target = 0;
            // Example: fadeOut 0.35 gives a step of 1/16800, so a deck at full gain falls silent
            // in 16800 frames (0.35 s); a quieter deck gets there sooner.
            current.step = 1f / (Math.Max(0.02f, fadeOut) * RATE);
            fading.Add(current);
            current = null;
        }

        /// <summary>
        /// Runs on a pool thread for Play or on the caller for PlayNow. Failures are reported only
        /// if this load is still the latest request.
        /// </summary>
        private void Load(RadioTrack t, int id)
        {
            IRadioDecoder dec = null;
            try
            {
                dec = RadioDecoders.Open(t.path);
                // Test-read a few frames so a broken file fails here.
                var primeBuf = new float[256 * Math.Max(1, dec.Channels)];
                if (dec.Read(primeBuf, 256) <= 0) throw new System.IO.InvalidDataException("no audio frames");
                // Decoder state is consumed by the test read; reopen.
                dec.Dispose();
                dec = RadioDecoders.Open(t.path);
                lock (gate)
                {
                    if (id != request) { dec.Dispose(); return; }
                    // The new deck starts silent and rises to 1. With fadeIn 0.25 that takes 12000
                    // frames.
                    current = new Deck { dec = dec, track = t, gain = 0, target = 1, step = 1f / (Math.Max(0.02f, fadeIn) * RATE) };
                    loading = false;
                }
                return;
            }
            catch (Exception e)
            {
                if (dec != null) { try { dec.Dispose(); } catch {} }
                lock (gate) { if (id == request) { loading = false; failReason = e.Message; failed = t; } }
            }
        }

        public void StartOutput()
        {
            // Calling this while already running does nothing. Shutdown only clears the flag; the
            // output loop then exits, closes the device and disposes every deck.
            if (running) return;
            if (thread != null) thread.Join();
            running = true;
            thread = new Thread(Output) { IsBackground = true, Name = "Radioport", Priority = ThreadPriority.AboveNormal };
            thread.Start();
        }

        public void Shutdown() { running = false; }

        // stereo interleaved float into mix
        public void Render(float[] mix, int frames)
        {
            // The whole block is cleared first because decks add into it.
            Array.Clear(mix, 0, frames * 2);
            lock (gate)
            {
                if (current != null) MixDeck(current, mix, frames, true);
                for (int i = 0; i < fading.Count; i++) MixDeck(fading[i], mix, frames, false);
                // Iterating backwards keeps RemoveAt from skipping entries. A deck is dropped once
                // silent or out of source.
                for (int i = fading.Count - 1; i >= 0; i--)
                    if (fading[i].gain <= 0 || fading[i].ended) { try { fading[i].dec.Dispose(); } catch {} fading.RemoveAt(i); }
                // A track that runs out is dropped without a fade and reported through finished.
                if (current != null && current.ended)
                {
                    try { current.dec.Dispose(); } catch {}
                    finished = current.track; current = null;
                }
                if (current != null) { try { Position = current.dec.Position; Length = current.dec.Length; } catch {} }
                else { Position = 0; Length = 0; }
            }
            float outVol = vol * Master;
            // Soft limiter: volume changes are smoothed per frame; above 0.8
            // the excess is folded through tanh toward a ceiling of 1.
            float peak = 0f;
            for (int i = 0; i < frames * 2; i++)
            {
                // Volume is smoothed once per frame (on even indices) as a one-pole step of
                // 0.0015, reaching halfway to a new volume in about 462 frames, roughly 9.6 ms.
                if ((i & 1) == 0) volNow += (outVol - volNow) * 0.0015f;
                const float knee = 0.8f, ceil = 1f;
                // A fixed 0.9 factor leaves headroom before the knee.
                float s = mix[i] * volNow * 0.9f;
                float a = Math.Abs(s);
                // Example: s = 0.95 gives tanh(0.75) ≈ 0.635, so the output is 0.8 + 0.2 × 0.635 ≈
                // 0.927. Since tanh stays below 1, the magnitude never reaches the ceiling.
                if (a > knee) s = Math.Sign(s) * (knee + (ceil - knee) * (float)Math.Tanh((a - knee) / (ceil - knee)));
                mix[i] = s;
                peak = Math.Max(peak, Math.Abs(s));
            }
            Peak = peak;
        }

        private void MixDeck(Deck d, float[] mix, int frames, bool isCurrent)
        {
            if (d.ended) return;
            // Linear-interpolation resampler. Example: a 44100 Hz source gives a ratio of 0.91875,
            // so most output frames pull one new source frame and some pull none; a 96000 Hz
            // source pulls two per frame.
            double ratio = (double)d.dec.SampleRate / RATE;
            int ch = d.dec.Channels;
            for (int o = 0; o < frames; o++)
            {
                if (!d.primed)
                {
                    // Two source frames are needed before the first output frame can be
                    // interpolated. A source that cannot supply them ends the deck.
                    if (!NextSrc(d, ch, out d.l0, out d.r0) || !NextSrc(d, ch, out d.l1, out d.r1))
                    { d.ended = true; return; }
                    d.primed = true;
                }
                d.frac += ratio;
                while (d.frac >= 1.0)
                {
                    d.frac -= 1.0;
                    d.l0 = d.l1; d.r0 = d.r1;
                    // When the source runs out mid-block the deck ends, and the rest of this block
                    // gets nothing from it.
                    if (!NextSrc(d, ch, out d.l1, out d.r1)) { d.ended = true; return; }
                }
                float f = (float)d.frac;
                float l = d.l0 + (d.l1 - d.l0) * f;
                float r = d.r0 + (d.r1 - d.r0) * f;
                if (d.gain < d.target) d.gain = Math.Min(d.target, d.gain + d.step);
                else if (d.gain > d.target) d.gain = Math.Max(d.target, d.gain - d.step);
                // Squared gain curve for the fade.
                float curve = d.gain * d.gain;
                mix[o * 2] += l * curve;
                mix[o * 2 + 1] += r * curve;
                // Once a fading deck hits zero it stops mixing, and Render removes it afterwards.
                if (!isCurrent && d.gain <= 0) return;
            }
        }

        /// <summary>
        /// Refills src in chunks of 2048 frames. Mono is copied to both sides, and only the first
        /// two channels of wider sources are used.
        /// </summary>
        private bool NextSrc(Deck d, int ch, out float l, out float r)
        {
            if (d.srcIdx >= d.srcCount)
            {
                const int chunk = 2048;
                if (d.src.Length < chunk * ch) d.src = new float[chunk * ch];
                int got;
                try { got = d.dec.Read(d.src, chunk); }
                catch (Exception e) { failReason = e.Message; failed = d.track; got = 0; }
                d.srcCount = got; d.srcIdx = 0;
                if (got <= 0) { l = r = 0; return false; }
            }
            int i = d.srcIdx * ch;
            l = d.src[i];
            r = ch > 1 ? d.src[i + 1] : l;
            d.srcIdx++;
            return true;
        }

        /// <summary>
        /// Field order matches the WAVEFORMATEX layout that waveOutOpen expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WaveFormat
        {
            public short wFormatTag, nChannels;
            public int nSamplesPerSec, nAvgBytesPerSec;
            public short nBlockAlign, wBitsPerSample, cbSize;
        }
        // WAVEHDR: data, bufferLength, bytesRecorded, user, then flags. The
        // x64 pointer fields push flags from 16 to 24.
        private static readonly int HDR = IntPtr.Size == 8 ? 48 : 32;
        private static readonly int FLAGS = IntPtr.Size == 8 ? 24 : 16;
        private const int WAVE_MAPPER = -1, WHDR_DONE = 1;
        [DllImport("winmm.dll")] static extern int waveOutOpen(out IntPtr hwo, int uDeviceID, ref WaveFormat fmt, IntPtr cb, IntPtr inst, int flags);
        [DllImport("winmm.dll")] static extern int waveOutPrepareHeader(IntPtr hwo, IntPtr hdr, int size);
        [DllImport("winmm.dll")] static extern int waveOutUnprepareHeader(IntPtr hwo, IntPtr hdr, int size);
        [DllImport("winmm.dll")] static extern int waveOutWrite(IntPtr hwo, IntPtr hdr, int size);
        [DllImport("winmm.dll")] static extern int waveOutReset(IntPtr hwo);
        [DllImport("winmm.dll")] static extern int waveOutClose(IntPtr hwo);

        /// <summary>
        /// Opens the default device, allocates and prepares a ring of unmanaged buffers, then keeps
        /// every free buffer filled with a fresh Render until running is cleared.
        /// </summary>
        private void Output()
        {
            IntPtr hwo = IntPtr.Zero;
            var hdrs = new IntPtr[BUFFERS];
            var data = new IntPtr[BUFFERS];
            try
            {
                // 16-bit stereo PCM at 48 kHz, 4 bytes per frame.
                var fmt = new WaveFormat { wFormatTag = 1, nChannels = 2, nSamplesPerSec = RATE,
                    nAvgBytesPerSec = RATE * 4, nBlockAlign = 4, wBitsPerSample = 16, cbSize = 0 };
                int err = waveOutOpen(out hwo, WAVE_MAPPER, ref fmt, IntPtr.Zero, IntPtr.Zero, 0);
                // If the open fails, running is cleared so a later StartOutput can try again.
                if (err != 0) { failReason = "audio output unavailable (" + err + ")"; running = false; return; }
                int bytes = FRAMES * 4;
                for (int i = 0; i < BUFFERS; i++)
                {
                    data[i] = Marshal.AllocHGlobal(bytes);
                    hdrs[i] = Marshal.AllocHGlobal(HDR);
                    // The header is zeroed, then the data pointer is written at offset 0 and the
                    // buffer length right after it at IntPtr.Size.
                    for (int o = 0; o < HDR; o += 4) Marshal.WriteInt32(hdrs[i], o, 0);
                    Marshal.WriteIntPtr(hdrs[i], 0, data[i]);
                    Marshal.WriteInt32(hdrs[i], IntPtr.Size, bytes);
                    waveOutPrepareHeader(hwo, hdrs[i], HDR);
                }
                var mix = new float[FRAMES * 2];
                var pcm = new short[FRAMES * 2];
                var queued = new bool[BUFFERS];
                while (running)
                {
                    bool wrote = false;
                    for (int i = 0; i < BUFFERS; i++)
                    {
                        // A buffer is refilled if it has never been queued or the driver has set
                        // its done flag.
                        int flags = Marshal.ReadInt32(hdrs[i], FLAGS);
                        if (queued[i] && (flags & WHDR_DONE) == 0) continue;
                        Render(mix, FRAMES);
                        // Floats are scaled by 32767 and clamped to the 16-bit range.
                        for (int s = 0; s < mix.Length; s++) pcm[s] = (short)Math.Max(-32768, Math.Min(32767, mix[s] * 32767));
                        Marshal.Copy(pcm, 0, data[i], pcm.Length);
                        waveOutWrite(hwo, hdrs[i], HDR);
                        queued[i] = true; wrote = true;
                    }
                    // When every buffer is still queued, the thread sleeps 3 ms, well under one
                    // buffer's 21 ms.
                    if (!wrote) Thread.Sleep(3);
                }
            }
            catch (Exception e) { failReason = "audio thread: " + e.Message; }
            finally
            {
                // Reset returns all queued buffers, so they can be unprepared before the device is
                // closed and the memory freed.
                if (hwo != IntPtr.Zero) { waveOutReset(hwo);
                    for (int i = 0; i < BUFFERS; i++) if (hdrs[i] != IntPtr.Zero) waveOutUnprepareHeader(hwo, hdrs[i], HDR);
                    waveOutClose(hwo); }
                for (int i = 0; i < BUFFERS; i++)
                {
                    if (hdrs[i] != IntPtr.Zero) Marshal.FreeHGlobal(hdrs[i]);
                    if (data[i] != IntPtr.Zero) Marshal.FreeHGlobal(data[i]);
                }
                // Any decks still held are disposed once output has stopped.
                lock (gate) { if (current != null) current.dec.Dispose(); foreach (var f in fading) f.dec.Dispose(); current = null; fading.Clear(); }
            }
        }
    }
}
