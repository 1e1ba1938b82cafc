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

        public short Position => (short)pos;

        internal int PositionInt => pos;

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

        void PutBytes(byte[] src, int offset, int count)
        {
            if (count <= 0) return;
            Ensure(count);
            Array.Copy(src, offset, buffer, pos, count);
            pos += count;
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

        public void Write(NetworkSceneId value) => WritePackedUInt32(value.Value);

        public void Write(char value) => Put((byte)value);

        public void Write(byte value) => Put(value);

        public void Write(sbyte value) => Put((byte)value);

        public void Write(short value) => PutLE((ushort)value, 2);

        public void Write(ushort value) => PutLE(value, 2);

        public void Write(int value) => PutLE((uint)value, 4);

        public void Write(uint value) => PutLE(value, 4);

        public void Write(long value) => PutLE((ulong)value, 8);

        public void Write(ulong value) => PutLE(value, 8);

        public void Write(float value) => Write(BitConverter.ToUInt32(BitConverter.GetBytes(value), 0));

        public void Write(double value) => Write((ulong)BitConverter.DoubleToInt64Bits(value));

        public void Write(decimal value)
        {
            foreach (int part in decimal.GetBits(value)) Write(part);
        }

        public void Write(bool value) => Put(value ? (byte)1 : (byte)0);

        public void Write(string value)
        {
            if (value == null)
            {
                Write((ushort)0);
                return;
            }
            byte[] bytes = encoding.GetBytes(value);
            if (bytes.Length >= 32768) throw new IndexOutOfRangeException("Serialize(string) too long: " + value.Length);
            Write((ushort)bytes.Length);
            PutBytes(bytes, 0, bytes.Length);
        }

        public void Write(byte[] buffer, int count)
        {
            if (count > ushort.MaxValue) throw new IndexOutOfRangeException("NetworkWriter Write: buffer is too large (" + count + ") bytes.");
            PutBytes(buffer, 0, count);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (count > ushort.MaxValue) throw new IndexOutOfRangeException("NetworkWriter Write: buffer is too large (" + count + ") bytes.");
            PutBytes(buffer, offset, count);
        }

        public void WriteBytesAndSize(byte[] buffer, int count)
        {
            if (buffer == null || count == 0)
            {
                Write((ushort)0);
                return;
            }
            Write((ushort)count);
            PutBytes(buffer, 0, count);
        }

        public void WriteBytesFull(byte[] buffer)
        {
            if (buffer == null)
            {
                Write((ushort)0);
                return;
            }
            Write((ushort)buffer.Length);
            PutBytes(buffer, 0, buffer.Length);
        }

        public void Write(Vector2 value)
        {
            Write(value.x);
            Write(value.y);
        }

        public void Write(Vector3 value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
        }

        public void Write(Vector4 value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
            Write(value.w);
        }

        public void Write(Color value)
        {
            Write(value.r);
            Write(value.g);
            Write(value.b);
            Write(value.a);
        }

        public void Write(Color32 value)
        {
            Write(value.r);
            Write(value.g);
            Write(value.b);
            Write(value.a);
        }

        public void Write(Quaternion value)
        {
            Write(value.x);
            Write(value.y);
            Write(value.z);
            Write(value.w);
        }

        public void Write(Rect value)
        {
            Write(value.xMin);
            Write(value.yMin);
            Write(value.width);
            Write(value.height);
        }

        public void Write(Ray value)
        {
            Write(value.direction);
            Write(value.origin);
        }

        public void Write(Matrix4x4 value)
        {
            for (int i = 0; i < 16; i++) Write(value[i]);
        }

        public void Write(NetworkHash128 value)
        {
            foreach (byte b in value.Bytes()) Write(b);
        }

        public void Write(NetworkIdentity value)
        {
            if (!value)
            {
                WritePackedUInt32(0);
                return;
            }
            Write(value.netId);
        }

        public void Write(Transform value)
        {
            if (!value)
            {
                WritePackedUInt32(0);
                return;
            }
            var id = value.GetComponent<NetworkIdentity>();
            if (id) Write(id.netId);
            else WritePackedUInt32(0);
        }

        public void Write(GameObject value)
        {
            if (!value)
            {
                WritePackedUInt32(0);
                return;
            }
            var id = value.GetComponent<NetworkIdentity>();
            if (id) Write(id.netId);
            else WritePackedUInt32(0);
        }

        public void Write(MessageBase msg) => msg.Serialize(this);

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

        public void SeekZero()
        {
            pos = 0;
        }

        internal void Seek(int position)
        {
            pos = position;
        }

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

        public NetworkSceneId ReadSceneId() => new NetworkSceneId(ReadPackedUInt32());

        public byte ReadByte() => Get();

        public sbyte ReadSByte() => (sbyte)Get();

        public short ReadInt16() => (short)GetLE(2);

        public ushort ReadUInt16() => (ushort)GetLE(2);

        public int ReadInt32() => (int)GetLE(4);

        public uint ReadUInt32() => (uint)GetLE(4);

        public long ReadInt64() => (long)GetLE(8);

        public ulong ReadUInt64() => GetLE(8);

        public decimal ReadDecimal() => new decimal(new[] { ReadInt32(), ReadInt32(), ReadInt32(), ReadInt32() });

        public float ReadSingle() => BitConverter.ToSingle(BitConverter.GetBytes(ReadUInt32()), 0);

        public double ReadDouble() => BitConverter.Int64BitsToDouble(ReadInt64());

        public string ReadString()
        {
            ushort n = ReadUInt16();
            if (n == 0) return "";
            if (pos + n > length) throw new IndexOutOfRangeException("ReadString() out of range");
            string s = encoding.GetString(buffer, pos, n);
            pos += n;
            return s;
        }

        public char ReadChar() => (char)Get();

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

        public byte[] ReadBytesAndSize()
        {
            ushort n = ReadUInt16();
            return n == 0 ? new byte[0] : ReadBytes(n);
        }

        public Vector2 ReadVector2() => new Vector2(ReadSingle(), ReadSingle());

        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());

        public Vector4 ReadVector4() => new Vector4(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

        public Color ReadColor() => new Color(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

        public Color32 ReadColor32() => new Color32(ReadByte(), ReadByte(), ReadByte(), ReadByte());

        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

        public Rect ReadRect() => new Rect(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());

        public Ray ReadRay()
        {
            Vector3 direction = ReadVector3();
            Vector3 origin = ReadVector3();
            return new Ray(origin, direction);
        }

        public Matrix4x4 ReadMatrix4x4()
        {
            var m = new Matrix4x4();
            for (int i = 0; i < 16; i++) m[i] = ReadSingle();
            return m;
        }

        public NetworkHash128 ReadNetworkHash128()
        {
            var b = new byte[16];
            for (int i = 0; i < 16; i++) b[i] = ReadByte();
            return NetworkHash128.FromBytes(b);
        }

        public Transform ReadTransform()
        {
            var go = ReadGameObject();
            return go ? go.transform : null;
        }

        public GameObject ReadGameObject()
        {
            var id = ReadNetworkId();
            if (id.IsEmpty()) return null;
            return ClientScene.FindLocalObject(id);
        }

        public NetworkIdentity ReadNetworkIdentity()
        {
            var id = ReadNetworkId();
            if (id.IsEmpty()) return null;
            NetworkIdentity.spawned.TryGetValue(id, out var identity);
            return identity ? identity : null;
        }

        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new()
        {
            var msg = new TMsg();
            msg.Deserialize(this);
            return msg;
        }

        public override string ToString() => "NetBuf sz:" + length + " pos:" + pos;
    }
}
