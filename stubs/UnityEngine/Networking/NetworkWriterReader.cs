// Stand-in for UNet's NetworkWriter/NetworkReader: a real little-endian byte stream with packed integers and object references by netId.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public class NetworkWriter
    {
        byte[] buffer;
        int pos;
        int length;
        static readonly UTF8Encoding encoding = new UTF8Encoding();

        public NetworkWriter()
        {
            buffer = new byte[64];
        }

        public NetworkWriter(byte[] buffer)
        {
            this.buffer = buffer ?? new byte[64];
        }

        public byte[] ToArray()
        {
            var a = new byte[length];
            Array.Copy(buffer, a, length);
            return a;
        }

        public byte[] AsArray() => buffer;

        internal int Length => length;

        public void SeekZero()
        {
            pos = 0;
        }

        internal void Reset()
        {
            pos = 0;
            length = 0;
        }

        void Ensure(int more)
        {
            int need = pos + more;
            if (need <= buffer.Length) return;
            int size = Math.Max(buffer.Length * 2, need);
            Array.Resize(ref buffer, size);
        }

        void Put(byte b)
        {
            Ensure(1);
            buffer[pos++] = b;
            if (pos > length) length = pos;
        }

        void PutLE(ulong v, int bytes)
        {
            for (int i = 0; i < bytes; i++) Put((byte)(v >> (8 * i)));
        }

        public void WritePackedUInt32(uint value) => WritePackedUInt64(value);

        public void WritePackedUInt64(ulong value)
        {
            if (value <= 240)
            {
                Put((byte)value);
            }
            else if (value <= 2287)
            {
                Put((byte)((value - 240) / 256 + 241));
                Put((byte)((value - 240) % 256));
            }
            else if (value <= 67823)
            {
                Put(249);
                Put((byte)((value - 2288) / 256));
                Put((byte)((value - 2288) % 256));
            }
            else
            {
                int bytes = 3;
                while (bytes < 8 && value >> (8 * bytes) != 0) bytes++;
                Put((byte)(250 + bytes - 3));
                PutLE(value, bytes);
            }
        }

        public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);

        public void Write(byte value) => Put(value);

        public void Write(short value) => PutLE((ushort)value, 2);

        public void Write(ushort value) => PutLE(value, 2);

        public void Write(int value) => PutLE((uint)value, 4);

        public void Write(uint value) => PutLE(value, 4);

        public void Write(float value) => Write(BitConverter.ToUInt32(BitConverter.GetBytes(value), 0));

        public void Write(bool value) => Put(value ? (byte)1 : (byte)0);

        public void Write(Vector3 value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
        }

        public void StartMessage(short msgType)
        {
            SeekZero();
            length = 0;
            Write((ushort)0);
            Write(msgType);
        }

        public void FinishMessage()
        {
            int end = pos;
            pos = 0;
            Write((ushort)(end - 4));
            pos = end;
        }
    }

    public class NetworkReader
    {
        readonly byte[] buffer;
        readonly int length;
        int pos;
        static readonly UTF8Encoding encoding = new UTF8Encoding();

        public NetworkReader()
        {
            buffer = new byte[1024];
            length = buffer.Length;
        }

        public NetworkReader(NetworkWriter writer)
        {
            // Copies up to the furthest byte ever written, not up to the current position as
            // UNet's writer does. For example, after writing 10 bytes, calling SeekZero and
            // writing 4 more, this returns 10 bytes here. StartMessage avoids the leftover tail by
            // zeroing length.
            buffer = writer.ToArray();
            length = buffer.Length;
        }

        public NetworkReader(byte[] buffer)
        {
            this.buffer = buffer ?? new byte[0];
            length = this.buffer.Length;
        }

        internal NetworkReader(byte[] buffer, int offset)
        {
            this.buffer = buffer;
            length = buffer.Length;
            pos = offset;
        }

        public uint Position => (uint)pos;

        public int Length => length;

        byte Get()
        {
            if (pos >= length) throw new IndexOutOfRangeException("NetworkReader:ReadByte out of range:" + ToString());
            return buffer[pos++];
        }

        ulong GetLE(int bytes)
        {
            ulong v = 0;
            for (int i = 0; i < bytes; i++) v |= (ulong)Get() << (8 * i);
            return v;
        }

        public uint ReadPackedUInt32()
        {
            ulong v = ReadPackedUInt64();
            if (v > uint.MaxValue) throw new IndexOutOfRangeException("ReadPackedUInt32() failure: " + v);
            return (uint)v;
        }

        public ulong ReadPackedUInt64()
        {
            byte a0 = Get();
            if (a0 < 241) return a0;
            if (a0 <= 248) return 240 + 256 * (ulong)(a0 - 241) + Get();
            if (a0 == 249)
            {
                ulong hi = Get();
                ulong lo = Get();
                return 2288 + 256 * hi + lo;
            }
            return GetLE(a0 - 250 + 3);
        }

        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());

        public byte ReadByte() => Get();

        public short ReadInt16() => (short)GetLE(2);

        public ushort ReadUInt16() => (ushort)GetLE(2);

        public int ReadInt32() => (int)GetLE(4);

        public uint ReadUInt32() => (uint)GetLE(4);

        public float ReadSingle() => BitConverter.ToSingle(BitConverter.GetBytes(ReadUInt32()), 0);

        public bool ReadBoolean() => Get() == 1;

        public byte[] ReadBytes(int count)
        {
            if (count < 0) throw new IndexOutOfRangeException("NetworkReader ReadBytes " + count);
            if (pos + count > length) throw new IndexOutOfRangeException("ReadBytes out of range");
            var a = new byte[count];
            Array.Copy(buffer, pos, a, 0, count);
            pos += count;
            return a;
        }

        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            var msg = new TMsg();
            msg.Deserialize(this);
            return msg;
        }

        public override string ToString() => "NetBuf sz:" + length + " pos:" + pos;
    }
}
