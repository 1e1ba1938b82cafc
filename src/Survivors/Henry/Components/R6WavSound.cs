/*
 * Plays a wav clip from a world position and shields a body from fall damage for a short time.
 * R6WavSound parses the file once on first Play and keeps the bytes. Each play scales a copy of
 * the 16-bit samples by game volume, the caller's scale and distance from the main camera, then
 * passes that copy to winmm for asynchronous playback. It runs only in the Windows player.
 * R6FallGuard starts on Arm; FixedUpdate then counts time and calls Disarm, which clears the flag
 * only if Arm set it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace EvriNia.Survivors.Henry.Components
{
    /// <summary>
    /// A 16-bit PCM wav from the mod's Sounds folder, played through winmm on Windows. The game's master and
    /// sfx volume and a distance falloff from the main camera are applied to the samples before playback.
    /// </summary>
    public class R6WavSound
    {
        private const uint SND_ASYNC = 0x0001;
        private const uint SND_NODEFAULT = 0x0002;
        private const uint SND_MEMORY = 0x0004;

        public readonly string fileName;
        public float fullVolumeDistance = 40f;
        public float silentDistance = 90f;

        private byte[] wav;
        private int dataOffset = -1;
        private int dataLength;
        private int bitsPerSample;
        private bool loadFailed;
        // The buffer of the sound currently playing; asynchronous playback reads it after return.
        private IntPtr playing = IntPtr.Zero;

        [DllImport("winmm.dll", EntryPoint = "PlaySound", SetLastError = true)]
        private static extern bool PlaySound(IntPtr data, IntPtr hmod, uint flags);

        public R6WavSound(string fileName)
        {
            this.fileName = fileName;
        }

        private bool Load()
        {
            // A parsed file is cached, so later plays skip the disk.
            if (wav != null) return true;
            // A failure is remembered, so the file is not reread and the warning is logged once
            // per instance.
            if (loadFailed) return false;
            try
            {
                string path = EvriNia.Modules.Asset.FindModFile("Sounds", fileName);
                if (path == null)
                    throw new FileNotFoundException(fileName + " not found in " + EvriNia.Modules.Asset.ModFolder);
                wav = File.ReadAllBytes(path);

                // Walk the RIFF chunks after the 12-byte header.
                int pos = 12;
                while (pos + 8 <= wav.Length)
                {
                    string id = Encoding.ASCII.GetString(wav, pos, 4);
                    int size = BitConverter.ToInt32(wav, pos + 4);
                    // Bits per sample sits 14 bytes into the fmt chunk body, after format tag,
                    // channels, sample rate, byte rate and block align.
                    if (id == "fmt ") bitsPerSample = BitConverter.ToInt16(wav, pos + 8 + 14);
                    if (id == "data")
                    {
                        dataOffset = pos + 8;
                        // Clamped to the bytes actually present, so a truncated file cannot push
                        // the sample loop past the array.
                        dataLength = Math.Min(size, wav.Length - dataOffset);
                        break;
                    }
                    // RIFF chunks are padded to even length, so an odd size skips one extra byte:
                    // size 7 advances 8 + 7 + 1 = 16.
                    pos += 8 + size + (size & 1);
                }
                // Play rewrites samples as two-byte little-endian shorts, so any other sample
                // width is rejected here.
                if (dataOffset < 0 || bitsPerSample != 16) throw new Exception(fileName + " must be 16-bit PCM");
                return true;
            }
            catch (Exception e)
            {
                loadFailed = true;
                wav = null;
                Log.Warning("[R6] sound unavailable (" + fileName + "): " + e.Message);
                return false;
            }
        }

        private static float GameVolume()
        {
            float volume = 1f;
            try
            {
                foreach (string name in new[] { "volume_master", "volume_sfx" })
                {
                    RoR2.ConVar.BaseConVar conVar = RoR2.Console.instance ? RoR2.Console.instance.FindConVar(name) : null;
                    if (conVar != null && float.TryParse(conVar.GetString(), NumberStyles.Float,
                            CultureInfo.InvariantCulture, out float value))
                        volume *= Mathf.Clamp01(value > 1f ? value / 100f : value);
                }
            }
            catch { }
            // If a lookup throws, the product reached so far is kept, starting from 1.
            return volume;
        }

        public void Play(Vector3 position, float volumeScale = 1f)
        {
            if (Application.platform != RuntimePlatform.WindowsPlayer) return;
            if (!Load()) return;

            float volume = GameVolume() * volumeScale;
            Camera cam = Camera.main;
            if (cam)
            {
                float distance = Vector3.Distance(cam.transform.position, position);
                // Linear falloff between the two distances; with 40 and 90, a sound 65 away gets 1
                // - 25/50 = 0.5. Max(1, ...) keeps the divisor positive.
                volume *= 1f - Mathf.Clamp01((distance - fullVolumeDistance) / Mathf.Max(1f, silentDistance - fullVolumeDistance));
            }
            if (volume <= 0.01f) return;

            // The cached bytes stay unscaled, so each play starts from the original samples.
            byte[] scaled = (byte[])wav.Clone();
            for (int i = dataOffset; i + 1 < dataOffset + dataLength; i += 2)
            {
                // Little-endian: low byte first. The scaled value is clamped to the short range
                // before it is written back.
                short sample = (short)(scaled[i] | scaled[i + 1] << 8);
                sample = (short)Mathf.Clamp(sample * volume, -32768f, 32767f);
                scaled[i] = (byte)(sample & 0xFF);
                scaled[i + 1] = (byte)((sample >> 8) & 0xFF);
            }

            try
            {
                IntPtr buffer = Marshal.AllocHGlobal(scaled.Length);
                Marshal.Copy(scaled, 0, buffer, scaled.Length);
                // With SND_MEMORY the pointer must hold the whole wav image, header included,
                // which is why the full array is copied.
                PlaySound(buffer, IntPtr.Zero, SND_ASYNC | SND_NODEFAULT | SND_MEMORY);
                // The previous buffer is freed only after the new sound starts, since async
                // playback may still be reading it until then.
                if (playing != IntPtr.Zero) Marshal.FreeHGlobal(playing);
                playing = buffer;
            }
            catch (Exception e)
            {
                Log.Warning("[R6] sound play failed (" + fileName + "): " + e.Message);
            }
        }
    }

    /// <summary>
    /// Temporarily sets IgnoreFallDamage on the body. Once armed, the flag is cleared after the body has been
    /// grounded for a short grace time, or after a maximum time. A flag set elsewhere is left alone.
    /// </summary>
    public class R6FallGuard : MonoBehaviour
    {
        /// <summary>
        /// Ground contact in the first 0.3 s is ignored, so touching ground at take-off does not
        /// end the guard.
        /// </summary>
        private const float MinAirTime = 0.3f;
        private const float GroundedGrace = 0.3f;
        // Upper bound so the flag is never left on.
        private const float MaxTime = 8f;

        private float armedTime = -1f;
        private RoR2.CharacterBody body;
        private RoR2.CharacterMotor motor;
        private bool added;
        private float groundedTime;

        private void Awake()
        {
            body = GetComponent<RoR2.CharacterBody>();
            motor = GetComponent<RoR2.CharacterMotor>();
        }

        public void Arm()
        {
            if (!body) return;
            // Ownership is recorded only when the flag was clear, so Disarm never removes a flag
            // set elsewhere.
            if ((body.bodyFlags & RoR2.CharacterBody.BodyFlags.IgnoreFallDamage) == 0)
            {
                body.bodyFlags |= RoR2.CharacterBody.BodyFlags.IgnoreFallDamage;
                added = true;
            }
            // Arming again restarts both timers.
            armedTime = 0f;
            groundedTime = 0f;
        }

        private void FixedUpdate()
        {
            if (armedTime < 0f) return;
            armedTime += Time.fixedDeltaTime;
            bool grounded = motor && motor.isGrounded && armedTime >= MinAirTime;
            // Any airborne step resets the count, so the body must stay grounded for 0.3 s in a
            // row.
            groundedTime = grounded ? groundedTime + Time.fixedDeltaTime : 0f;
            if (groundedTime >= GroundedGrace || armedTime >= MaxTime) Disarm();
        }

        private void Disarm()
        {
            if (added && body) body.bodyFlags &= ~RoR2.CharacterBody.BodyFlags.IgnoreFallDamage;
            added = false;
            // Setting -1 stops FixedUpdate counting until the next Arm.
            armedTime = -1f;
        }
    }
}
