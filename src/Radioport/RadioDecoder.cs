/*
 * Opens an audio file by its extension and exposes it through one decoder interface that yields
 * interleaved float frames, so the mixer can pull audio without knowing the format. WAV headers
 * are walked chunk by chunk to find the format and the data region. Reads then convert raw integer
 * or float samples to floats in roughly -1..1, and seeks move the file by whole frames. Ogg files
 * hand decoding, length and seeking to NVorbis. Each decoder owns its open stream until Dispose.
 */
using System;
using System.IO;
using NVorbis;

namespace EvriNia.Radioport
{
    // Sequential float frames of interleaved audio, handed to the deck for
    // resampling. Seek works in seconds.
    public interface IRadioDecoder : IDisposable
    {
        int Channels { get; }
        int SampleRate { get; }
        double Length { get; }
        double Position { get; }
        // Reads up to frames into buf (sized frames * Channels); returns frames read.
        int Read(float[] buf, int frames);
        void Seek(double seconds);
    }

    public static class RadioDecoders
    {
        /// <summary>
        /// Only the lower-cased extension picks the decoder; any other extension, or none, throws
        /// NotSupportedException.
        /// </summary>
        public static IRadioDecoder Open(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".wav") return new WavDecoder(path);
            if (ext == ".ogg") return new OggDecoder(path);
            throw new NotSupportedException("unsupported file type " + ext);
        }
    }

    // WAV is hand-parsed (little-endian): 8/16/24/32-bit PCM and 32-bit float,
    // up to 8 channels.
    public class WavDecoder : IRadioDecoder
    {
        private readonly FileStream fs;
        private readonly int ch, rate, bits;
        private readonly bool isFloat;
        /// <summary>
        /// frame counts the frames already returned and is the read cursor. totalFrames bounds it,
        /// so bytes after the data chunk are never read as audio.
        /// </summary>
        private readonly long dataStart, totalFrames;
        private long frame;

        public int Channels => ch;
        public int SampleRate => rate;
        public double Length => (double)totalFrames / rate;
        public double Position => (double)frame / rate;

        public WavDecoder(string path)
        {
            fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16);
            try
            {
                var br = new BinaryReader(fs);
                if (new String(br.ReadChars(4)) != "RIFF") throw new InvalidDataException("not RIFF");
                // The RIFF size field is skipped; the chunk loop relies on the real stream length
                // instead.
                br.ReadInt32();
                if (new String(br.ReadChars(4)) != "WAVE") throw new InvalidDataException("not WAVE");

                int tag = 0;
                long dataLen = -1;
                // Each chunk header is 8 bytes (id and size). The loop stops at the first data
                // chunk, so a fmt chunk placed after data is never read and the format check below
                // then fails.
                while (fs.Position + 8 <= fs.Length)
                {
                    string id = new String(br.ReadChars(4));
                    uint size = br.ReadUInt32();
                    // Example: a 17-byte chunk body is followed by one pad byte, so next is 18
                    // bytes ahead.
                    long next = fs.Position + size + (size & 1);   // chunks pad to an even offset
                    if (id == "fmt ")
                    {
                        tag = br.ReadUInt16();
                        ch = br.ReadUInt16(); rate = br.ReadInt32();
                        br.ReadInt32(); br.ReadUInt16();   // byte rate, block align
                        bits = br.ReadUInt16();
                        // For the extensible format this skips cbSize, valid bits and the channel
                        // mask, then reads the first two bytes of the subformat GUID, which hold
                        // the plain format code such as 1 or 3.
                        if (tag == 0xFFFE && size >= 26)
                        {
                            br.ReadUInt16(); br.ReadUInt16(); br.ReadUInt32();
                            tag = br.ReadUInt16();   // real format inside an extensible tag
                        }
                    }
                    else if (id == "data") { dataStart = fs.Position; dataLen = Math.Min(size, fs.Length - fs.Position); break; }
                    fs.Position = next;
                }
                if (dataLen < 0) throw new InvalidDataException("no data chunk");
                if (ch < 1 || ch > 8 || rate < 8000 || rate > 384000)
                    throw new InvalidDataException("bad format " + ch + "ch " + rate + "Hz");
                isFloat = tag == 3;
                // Accepted encodings are tag 1 with 8, 16, 24 or 32 bits, or tag 3 with 32 bits;
                // anything else throws.
                if (tag != 1 || (bits != 8 && bits != 16 && bits != 24 && bits != 32))
                {
                    if (!(isFloat && bits == 32))
                        throw new InvalidDataException("unsupported encoding (tag " + tag + ", " + bits + " bit)");
                }
                // Example: stereo 16-bit is 4 bytes per frame, so 1,000,002 data bytes give
                // 250,000 frames and the partial trailing frame is dropped.
                totalFrames = dataLen / (ch * bits / 8);
                if (totalFrames <= 0) throw new InvalidDataException("no audio");
                fs.Position = dataStart;
            }
            catch { fs.Dispose(); throw; }
        }

        private byte[] tmp = new byte[0];

        public int Read(float[] buf, int frames)
        {
            int n = (int)Math.Min(frames, totalFrames - frame);
            if (n <= 0) return 0;
            int bytesPer = ch * bits / 8;
            int need = n * bytesPer;
            if (tmp.Length < need) tmp = new byte[need];
            int got = 0;
            // FileStream.Read may return fewer bytes than asked, so this loops until the request
            // is filled or the file ends; n is then recomputed from whole frames read.
            while (got < need)
            {
                int r = fs.Read(tmp, got, need - got);
                if (r <= 0) break;
                got += r;
            }
            n = got / bytesPer;
            int outN = n * ch;
            for (int i = 0; i < outN; i++)
            {
                int o = i * bits / 8;
                float v;
                // Integer samples are scaled by 2^(bits-1). The 24-bit case puts the three bytes
                // in the top of an int and shifts right by 8 to sign-extend. 8-bit PCM is unsigned
                // and centred on 128.
                if (isFloat) v = BitConverter.ToSingle(tmp, o);
                else if (bits == 16) v = (short)(tmp[o] | tmp[o + 1] << 8) / 32768f;
                else if (bits == 24) v = ((tmp[o] << 8 | tmp[o + 1] << 16 | tmp[o + 2] << 24) >> 8) / 8388608f;
                else if (bits == 32) v = BitConverter.ToInt32(tmp, o) / 2147483648f;
                else v = (tmp[o] - 128) / 128f;
                // NaN samples from float files become silence, so they cannot spread through the
                // resampler and limiter.
                buf[i] = float.IsNaN(v) ? 0 : v;
            }
            frame += n;
            return n;
        }

        public void Seek(double seconds)
        {
            // Seeks clamp to [0, last frame]. Example: 2.5 s at 44100 Hz lands on frame 110250,
            // and a seek past the end leaves one frame to play.
            frame = Math.Max(0, Math.Min(totalFrames - 1, (long)(seconds * rate)));
            fs.Position = dataStart + frame * (ch * bits / 8);
        }

        public void Dispose() { fs.Dispose(); }
    }

    public class OggDecoder : IRadioDecoder
    {
        private readonly VorbisReader r;
        public int Channels => r.Channels;
        public int SampleRate => r.SampleRate;
        /// <summary>
        /// Both getters swallow library exceptions and report 0.
        /// </summary>
        public double Length { get { try { return r.TotalTime.TotalSeconds; } catch { return 0; } } }
        public double Position { get { try { return r.DecodedTime.TotalSeconds; } catch { return 0; } } }

        public OggDecoder(string path)
        {
            r = new VorbisReader(path);
            if (r.Channels < 1 || r.SampleRate < 8000) { r.Dispose(); throw new InvalidDataException("not a Vorbis stream"); }
        }

        public int Read(float[] buf, int frames)
        {
            // ReadSamples counts samples, not frames, so buf must hold frames * Channels values;
            // dividing drops any partial frame.
            int n = r.ReadSamples(buf, 0, frames * r.Channels);
            return n / r.Channels;
        }

        public void Seek(double seconds)
        {
            // The target is kept 0.05 s short of the end. If Length fell back to 0, the upper
            // bound goes negative and Max pins the seek to 0.
            r.DecodedTime = TimeSpan.FromSeconds(Math.Max(0, Math.Min(Length - 0.05, seconds)));
        }

        public void Dispose() { r.Dispose(); }
    }
}
