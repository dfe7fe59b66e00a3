// Stand-in for UnityEngine.Networking's NetworkWriter and NetworkReader: little-endian byte serialisation.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public class NetworkWriter
    {
        /// <summary>
        /// The written bytes have no public accessor here, unlike UNET's NetworkWriter, which
        /// returns them through ToArray.
        /// </summary>
        private readonly List<byte> buffer = new List<byte>();

        public void Write(byte value) => buffer.Add(value);
        public void Write(int value) { for (int i = 0; i < 4; i++) buffer.Add((byte)(value >> (8 * i))); }
        public void Write(float value) => Write(BitConverter.SingleToInt32Bits(value));
        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
    }

    public class NetworkReader
    {
        private readonly byte[] buffer;
        private int position;

        public NetworkReader(byte[] buffer) { this.buffer = buffer ?? Array.Empty<byte>(); }

        public byte ReadByte()
        {
            if (position >= buffer.Length) throw new IndexOutOfRangeException("NetworkReader: read past the end of the " + buffer.Length + "-byte buffer");
            return buffer[position++];
        }
        public int ReadInt32() { int v = 0; for (int i = 0; i < 4; i++) v |= ReadByte() << (8 * i); return v; }
        public float ReadSingle() => BitConverter.Int32BitsToSingle(ReadInt32());
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    }
}
