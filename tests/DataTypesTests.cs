/*
 * Checks that the signing data structures read and write a Mach-O file's raw bytes in the right
 * byte order, that signing errors compare by error type, and that sign targets handle their paths.
 * The Words helper builds a buffer of 32-bit words in either byte order, which the layout tests
 * overlay with MemoryMarshal and then compare field by field.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Xunit;

namespace UnityEditor.OSXStandalone.CodeSigning.Tests
{
    public class DataTypesTests
    {
        /// <summary>
        /// Writes word i at byte 4 * i; bytes past the last word stay zero, and length must hold
        /// every word or the write throws.
        /// </summary>
        static byte[] Words(bool bigEndian, int length, params uint[] words)
        {
            var bytes = new byte[length];
            for (int i = 0; i < words.Length; i++)
            {
                if (bigEndian)
                    BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(i * 4), words[i]);
                else
                    BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(i * 4), words[i]);
            }
            return bytes;
        }

        [Fact]
        public void SignTargets_RefuseRelativePaths_AndFindTheBundleOfItsExecutable()
        {
            Assert.Throws<ArgumentException>(() => new MachOSignTarget("Foo.app/Contents/MacOS/Foo"));

            // The executable lies in Contents/MacOS of the bundle, so the bundle path is expected
            // three levels above it.
            var target = new BundleSignTarget("/Applications/Foo.app/Contents/MacOS/Foo", "com.example.foo", null, null);
            Assert.Equal("/Applications/Foo.app", target.BundlePath);
        }

        [Fact]
        public void SigningErrors_CompareByType()
        {
            Assert.True(SigningError.MachOIs32Bit("/a") == SigningErrorType.MachOIs32Bit);
            Assert.True(SigningError.MachOIs32Bit("/a") != SigningErrorType.FileTooLarge);
            // Equality looks only at the error type, so errors for different paths compare equal.
            Assert.True(SigningError.AlreadySigned("/a") == SigningError.AlreadySigned("/b"));
            Assert.True(SigningError.AlreadySigned("/a").Equals(SigningError.AlreadySigned("/b")));
            Assert.True(SigningError.AlreadySigned("/a") != SigningError.FileTooLarge("/a"));
            Assert.True(SigningError.Ok != SigningErrorType.UnrecognizedMagicNumber);
            Assert.True(SigningError.Ok != SigningError.AlreadySigned("/a"));
            Assert.True(SigningError.Ok == SigningError.Ok);
        }

        [Fact]
        public void MachOHeader64_AndLoadCommand_ReadLittleEndianBytes()
        {
            // Header fields are host-order integers, read back here as little-endian; the ninth
            // word, right after the eight header words at byte 32, is the load command type and
            // the tenth is its size.
            var bytes = Words(false, 40, 0xFEEDFACF, 0x0100000C, 0, 6, 1, 8, 0, 0, 0x1D, 16);

            var header = MemoryMarshal.Read<MachOHeader64>(bytes);
            var command = MemoryMarshal.Read<LoadCommand>(bytes.AsSpan(Marshal.SizeOf<MachOHeader64>()));

            Assert.Equal(MachOMagicNumbers.MachO64Bit, header.magic);
            Assert.Equal(1u, header.ncmds);
            Assert.Equal(LoadCommandType.CodeSignature, command.cmd);
            Assert.Equal(16u, command.cmdsize);
        }

        [Fact]
        public void FatHeader_ReadsBigEndianArchitectures()
        {
            // Fat data is big-endian: the magic and the count come first, then two entries of five
            // words each, whose third and fourth words are the slice offset and size.
            var bytes = Words(true, 48, 0xCAFEBABE, 2,
                0x0100000C, 0, 0x4000, 0x1000, 14,
                0x01000007, 3, 0x8000, 0x2000, 14);

            var fatHeader = MemoryMarshal.Read<FatHeader>(bytes);
            var first = MemoryMarshal.Read<FatArchitecture>(bytes.AsSpan(Marshal.SizeOf<FatHeader>()));
            var second = MemoryMarshal.Read<FatArchitecture>(bytes.AsSpan(Marshal.SizeOf<FatHeader>() + Marshal.SizeOf<FatArchitecture>()));

            Assert.Equal(MachOMagicNumbers.MachOFat, fatHeader.magic);
            Assert.Equal(2u, (uint)fatHeader.archCount);
            Assert.Equal((0x4000u, 0x1000u), ((uint)first.offset, (uint)first.size));
            Assert.Equal((0x8000u, 0x2000u), ((uint)second.offset, (uint)second.size));
        }

        [Fact]
        public void CodeDirectory_ReadsBigEndianFields()
        {
            var bytes = Words(true, 88, 0xFADE0C02, 88, 0x20400, 0, 88, 60, 2, 5, 0x5000);
            // Byte 36 is the hash size, here 32 for the SHA-256 digest length, and byte 37 holds
            // the hash type; the 64-bit text segment size is written at byte 72.
            bytes[36] = 32;
            bytes[37] = (byte)HashType.SHA256;
            bytes[39] = 12;
            BinaryPrimitives.WriteUInt64BigEndian(bytes.AsSpan(72), 0x123456789A);

            var codeDirectory = MemoryMarshal.Read<CodeDirectory>(bytes);

            Assert.Equal(88, Marshal.SizeOf<CodeDirectory>());
            Assert.Equal(MachOMagicNumbers.CodeDirectory, codeDirectory.magic);
            Assert.Equal(0x20400u, (uint)codeDirectory.version);
            Assert.Equal(5u, (uint)codeDirectory.codeSlotCount);
            Assert.Equal(HashType.SHA256, codeDirectory.hashType);
            Assert.Equal(0x123456789AUL, (ulong)codeDirectory.textSegmentSize);
        }

        [Fact]
        public void BigEndianUInt_WritesBigEndianBytes()
        {
            var header = new CodeSignatureSegmentHeader { count = 0x01020304 };
            var bytes = new byte[Marshal.SizeOf<CodeSignatureSegmentHeader>()];

            MemoryMarshal.Write(bytes, in header);

            // count sits at byte 8 after two words that stay zero, and its most significant byte
            // comes first on any host.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, bytes[8..]);
        }
    }
}
