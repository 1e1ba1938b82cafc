/*
 * Plays a death sound directly through Windows' PlaySound instead of the game's audio engine. Load
 * reads death.wav once, walks its RIFF chunks to find the sample width and the data chunk, and
 * caches the bytes; a failure is remembered so later calls return at once. Each Play clones the
 * file and scales every 16-bit sample by game volume, the caller's scale and distance from the
 * main camera. It then copies the result to unmanaged memory and starts it asynchronously, keeping
 * that memory in playing until the next call replaces it.
 */
using RoR2;
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    // Wwise를 거치지 않는 사망 소리:
    // Sounds/death.wav(16bit PCM)를 메모리에서 거리에 따라 볼륨 조절해 Windows PlaySound로 재생.
    public static class R6DeathSound
    {
        public const float FullVolumeDistance = 50f;  // 이 안에서 풀 볼륨
        public const float SilentDistance = 100f;     // 이 밖에서 무음

        [DllImport("winmm.dll", SetLastError = true)]
        private static extern bool PlaySound(IntPtr data, IntPtr hmod, uint flags);

        private const uint SND_ASYNC = 0x0001;
        private const uint SND_NODEFAULT = 0x0002;
        private const uint SND_MEMORY = 0x0004;

        private static byte[] wav;
        /// <summary>
        /// Cached parse results shared by every Play; dataOffset stays -1 until a data chunk is
        /// found.
        /// </summary>
        private static int dataOffset = -1;
        private static int dataLength;
        private static int bitsPerSample;
        private static bool loadFailed;
        // 재생 중 버퍼는 해제하지 않고 들고 있다가 다음 재생에 교체 (PlaySound는 비동기).
        private static IntPtr playing = IntPtr.Zero;

        private static bool Load()
        {
            if (wav != null) return true;
            if (loadFailed) return false;
            try
            {
                string path = Modules.Asset.FindModFile("Sounds", "death.wav");
                if (path == null) throw new FileNotFoundException("death.wav not found in " + Modules.Asset.ModFolder);
                wav = File.ReadAllBytes(path);
                // Skips the 12-byte RIFF header (RIFF tag, size, WAVE tag) to reach the first
                // chunk; each chunk is a 4-byte ASCII id followed by a little-endian 32-bit size.
                int p = 12;
                while (p + 8 <= wav.Length)
                {
                    string id = Encoding.ASCII.GetString(wav, p, 4);
                    int size = BitConverter.ToInt32(wav, p + 4);
                    // bitsPerSample sits 14 bytes into the fmt chunk body.
                    if (id == "fmt ") bitsPerSample = BitConverter.ToInt16(wav, p + 8 + 14);
                    if (id == "data")
                    {
                        dataOffset = p + 8;
                        // Clamped so a header size larger than the file cannot drive the sample
                        // loop past the end of the buffer.
                        dataLength = Math.Min(size, wav.Length - dataOffset);
                        break;
                    }
                    // Chunk bodies are padded to an even length, so a chunk with size 17 advances
                    // p by 8 + 17 + 1 = 26 bytes.
                    p += 8 + size + (size & 1);
                }
                if (dataOffset < 0 || bitsPerSample != 16) throw new Exception("death.wav must be 16-bit PCM");
                return true;
            }
            catch (Exception e)
            {
                // The flag stops every later Load from retrying and logging again.
                loadFailed = true;
                wav = null;
                Log.Warning("[R6] death sound unavailable: " + e.Message);
                return false;
            }
        }

        private static float GameVolume()
        {
            float v = 1f;
            try
            {
                foreach (string name in new[] { "volume_master", "volume_sfx" })
                {
                    RoR2.ConVar.BaseConVar cv = RoR2.Console.instance ? RoR2.Console.instance.FindConVar(name) : null;
                    // Each convar multiplies the result, and values above 1 are read as
                    // percentages: master 100 and sfx 50 give 1 × 0.5 = 0.5, while 0.8 is used as
                    // is. A missing console or convar leaves that factor at 1.
                    if (cv != null && float.TryParse(cv.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out float n))
                        v *= Mathf.Clamp01(n > 1f ? n / 100f : n);
                }
            }
            catch { }
            return v;
        }

        // volumeScale: 사운드 증감 배율(스킬은 1).
        public static void Play(Vector3 position, float volumeScale = 1f)
        {
            // PlaySound comes from winmm.dll, so every other platform returns silently.
            if (Application.platform != RuntimePlatform.WindowsPlayer) return;
            if (!Load()) return;
            float vol = GameVolume() * volumeScale;
            Camera cam = Camera.main;
            // Linear falloff past FullVolumeDistance: at 50 m or closer the factor is 1, at 75 m
            // it is 0.5, and at 100 m or farther it is 0. Without a main camera no falloff
            // applies.
            if (cam) vol *= 1f - Mathf.Clamp01((Vector3.Distance(cam.transform.position, position) - FullVolumeDistance) / FullVolumeDistance);
            // Near-silent results skip the copy and the playback.
            if (vol <= 0.01f) return;

            // Cloning keeps the cached samples unscaled for later calls.
            byte[] buf = (byte[])wav.Clone();
            for (int i = dataOffset; i + 1 < dataOffset + dataLength; i += 2)
            {
                short s = (short)(buf[i] | (buf[i + 1] << 8));
                // The little-endian sample is scaled and clamped to the 16-bit range, then written
                // back low byte first.
                s = (short)Mathf.Clamp(s * vol, short.MinValue, short.MaxValue);
                buf[i] = (byte)(s & 0xFF);
                buf[i + 1] = (byte)((s >> 8) & 0xFF);
            }
            try
            {
                IntPtr ptr = Marshal.AllocHGlobal(buf.Length);
                Marshal.Copy(buf, 0, ptr, buf.Length);
                // Plays from memory, returns immediately, and plays no default sound if the data
                // cannot be played.
                PlaySound(ptr, IntPtr.Zero, SND_ASYNC | SND_MEMORY | SND_NODEFAULT);
                // The previous buffer is freed only after this call has started the new sound, and
                // the new pointer is kept so its memory stays valid while it plays.
                if (playing != IntPtr.Zero) Marshal.FreeHGlobal(playing);
                playing = ptr;
            }
            catch (Exception e) { Log.Warning("[R6] death sound play failed: " + e.Message); }
        }
    }
}
