using System;
using System.Buffers.Binary;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    // A value exactly as it lies in the file, in big-endian byte order, so that structs holding it overlay the file's bytes.
    internal struct BigEndianUInt
    {
        private uint bigEndianValue;

        /// <summary>
        /// Swaps only on little-endian hosts; on a big-endian host the stored bits already are the
        /// value.
        /// </summary>
        public static implicit operator uint(BigEndianUInt value) => BitConverter.IsLittleEndian ? BinaryPrimitives.ReverseEndianness(value.bigEndianValue) : value.bigEndianValue;

        /// <summary>
        /// The value is stored in big-endian order, so writing the struct puts big-endian bytes in
        /// the file.
        /// </summary>
        public static implicit operator BigEndianUInt(uint value) => new BigEndianUInt { bigEndianValue = BitConverter.IsLittleEndian ? BinaryPrimitives.ReverseEndianness(value) : value };
    }

    /// <summary>
    /// The 64-bit counterpart of BigEndianUInt, with the same conversion rules.
    /// </summary>
    internal struct BigEndianULong
    {
        private ulong bigEndianValue;

        public static implicit operator ulong(BigEndianULong value) => BitConverter.IsLittleEndian ? BinaryPrimitives.ReverseEndianness(value.bigEndianValue) : value.bigEndianValue;

        public static implicit operator BigEndianULong(ulong value) => new BigEndianULong { bigEndianValue = BitConverter.IsLittleEndian ? BinaryPrimitives.ReverseEndianness(value) : value };
    }
}
