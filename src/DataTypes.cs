using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEditor.OSXStandalone.CodeSigning
{
    [System.Diagnostics.DebuggerDisplay("{Path}")]
    internal abstract class SignTarget
    {
        // For 'File' and 'Bundle' sign targets this is the full path of where the 'file' or 'folder' is located,
        //    /Applications/Foo.app/Contents/Frameworks/Bar.framework/Versions/2/Bar
        public readonly string Path;
        protected SignTarget(string path)
        {
            // Relative paths are rejected so that Path and BundlePath always resolve the same way,
            // whatever the current directory is.
            if (!System.IO.Path.IsPathRooted(path))
                throw new ArgumentException("Sign target should be constructed with an absolute path. '" + path + "' is not an absolute path.", "path");

            Path = path;
        }
    }

    internal class MachOSignTarget : SignTarget
    {
        /// <summary>
        /// The list starts empty and is filled after construction. The property is get-only, so
        /// callers add to this instance instead of replacing it.
        /// </summary>
        public List<CodeDirectoryHash> CodeDirectoryHashes { get; } = new List<CodeDirectoryHash>();
        public MachOSignTarget(string path) : base(path)
        {}
    }

    internal class BundleSignTarget : MachOSignTarget
    {
        public readonly string BundleIdentifier;
        public readonly byte[] PListFileContents;
        public readonly byte[] CodeSignatureFileContents;

        /// <summary>
        /// Walks up three levels from the executable, so ".../Bar.framework/Versions/2/Bar" gives
        /// ".../Bar.framework" and ".../Foo.app/Contents/MacOS/Foo" gives ".../Foo.app". For a path
        /// fewer than three levels below the root, the result is null.
        /// </summary>
        public string BundlePath => System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(Path)));

        public BundleSignTarget(string path, string bundleIdentifier, byte[] plistFileContents, byte[] codeSignatureFileContents) : base(path)
        {
            // The arrays are stored as given, not copied, so later changes made by the caller show
            // through.
            BundleIdentifier = bundleIdentifier;
            PListFileContents = plistFileContents;
            CodeSignatureFileContents = codeSignatureFileContents;
        }
    }

	internal class FileSignTarget : SignTarget
    {
        public readonly byte[] SHA256Hash;
        public FileSignTarget(string path, byte[] sha256Hash) : base(path)
        {
			SHA256Hash = sha256Hash;
        }
    }

    /// <summary>
    /// Resources carry both a SHA-1 and a SHA-256 digest. SHA256Hash comes from the base class.
    /// </summary>
    internal class ResourceSignTarget : FileSignTarget
    {
        public readonly byte[] SHA1Hash;

        public ResourceSignTarget(string path, byte[] sha1Hash, byte[] sha256Hash) : base(path, sha256Hash)
        {
            SHA1Hash = sha1Hash;
        }
    }

    internal class SigningError
    {
        public readonly SigningErrorType Error;
        public readonly string Message;

        private SigningError(SigningErrorType error, string message)
        {
            Error = error;
            Message = message;
        }

        /// <summary>
        /// Ok (null) never equals any error type, so "result == SigningErrorType.X" is false on
        /// success.
        /// </summary>
        public static bool operator ==(SigningError error, SigningErrorType type) => !ReferenceEquals(error, null) && error.Error == type;

        public static bool operator !=(SigningError error, SigningErrorType type) => !(error == type);

        /// <summary>
        /// Two errors compare equal when their types match, even if their messages differ. Two
        /// nulls are equal, and null never equals a non-null error.
        /// </summary>
        public static bool operator ==(SigningError left, SigningError right)
        {
            if (ReferenceEquals(left, null)) return ReferenceEquals(right, null);
            if (ReferenceEquals(right, null)) return false;
            return left.Error == right.Error;
        }

        public static bool operator !=(SigningError left, SigningError right) => !(left == right);

        /// <summary>
        /// Success is the null reference. Callers should test against Ok or null, because reading
        /// Error or Message on Ok throws.
        /// </summary>
        public static SigningError Ok => null;

        internal static SigningError BundlePathIsInvalid(string bundleContentsPath)
        {
            return new SigningError(
                SigningErrorType.InvalidBundlePath,
                "'" + Path.GetDirectoryName(bundleContentsPath) + "' is an invalid macOS bundle because it doesn't contain a 'Contents' directory."
            );
        }

        internal static SigningError PListNotFound(string plistFilePath)
        {
            return new SigningError(
                SigningErrorType.PListFileNotFound,
                "Could not find a plist file at '" + plistFilePath + "'."
            );
        }

        internal static SigningError PListParseError(string plistFilePath)
        {
            return new SigningError(
                SigningErrorType.PListParseError,
                "Failed to parse '" + plistFilePath + "'."
            );
        }

        internal static SigningError ExecutableNotFound(string executablePath)
        {
            return new SigningError(
                SigningErrorType.ExecutableNotFound,
                "Could not find executable at '" + executablePath + "' inside a bundle."
            );
        }

        public static SigningError UnrecognizedMagicNumber(string path, uint magicNumber)
        {
            return new SigningError(
                SigningErrorType.UnrecognizedMagicNumber,
                $"Failed to parse Macho-O binary ('{path}'): unrecognized magic number ('0x{magicNumber:X8}')."
            );
        }

        public static SigningError AlreadySigned(string path)
        {
            return new SigningError(
                SigningErrorType.AlreadySigned,
                "Failed to sign '" + path + "' because it's already signed."
            );
        }

        internal static SigningError FileTooLarge(string path)
        {
            return new SigningError(
                SigningErrorType.FileTooLarge,
                "Cannot sign '" + path + "' because it is larger than 2 GB."
            );
        }

        internal static SigningError InvalidMachO(string path)
        {
            return new SigningError(
                SigningErrorType.InvalidMachOFile,
                "Cannot sign '" + path + "' because it is not a valid Mach-O binary."
            );
        }

        internal static SigningError FileIsNotMachO(string path)
        {
            return new SigningError(
                SigningErrorType.FileIsNotMachO,
                "Cannot sign '" + path + "' because it is not a Mach-O binary."
            );
        }

        public static SigningError MachOIs32Bit(string path)
        {
            return new SigningError(
                SigningErrorType.MachOIs32Bit,
                "Failed to sign '" + path + "' because it is a 32-bit Mach-O binary and that is unsupported."
            );
        }

        public static SigningError SignatureSectionIsNotLast(string path)
        {
            return new SigningError(
                SigningErrorType.SignatureSectionIsNotLast,
                "Failed to overwrite the signature of '" + path + "' because it's code signature section was not the last section in the binary."
            );
        }

        public override bool Equals(object obj)
        {
            if (obj is SigningError other)
            {
                return this == other;
            }
            return false;
        }

        public override int GetHashCode()
        {
            var hashCode = 635306269;
            hashCode = hashCode * -1521134295 + Error.GetHashCode();
            hashCode = hashCode * -1521134295 + Message.GetHashCode();
            return hashCode;
        }
    }

#pragma warning disable 169
    // Structs below are taken straight out of the Xcode source code,
    // which you can find here:
    // - https://opensource.apple.com/source/Security/Security-59306/OSX/libsecurity_codesigning/lib/cdstructures.h
    // - https://opensource.apple.com/source/Security/Security-59306/OSX/libsecurity_codesigning/lib/code.h
    // - https://opensource.apple.com/source/Security/Security-59306/OSX/libsecurity_codesigning/lib/LWCR.h
    // - https://opensource.apple.com/source/xnu/xnu-3789.51.2/EXTERNAL_HEADERS/mach-o/loader.h

    internal enum MachOMagicNumbers : uint
    {
        MachO32Bit = 0xFEEDFACE, // 32-Bit, Little Endian
        MachO64Bit = 0xFEEDFACF, // 64-Bit, Little Endian
        /// <summary>
        /// Signature values are stored byte-swapped relative to the commented value. The magic
        /// field is read as a little-endian uint from big-endian bytes, so the raw read matches
        /// these constants directly.
        /// </summary>
        MachOFat   = /* 0xCAFEBABE */ 0xBEBAFECA, // Multiple architecture binary, Big Endian
        CodeDirectory = /* 0xFADE0C02 */ 0x020CDEFA, // Code Directory,               Big Endian
        EmbeddedSignature = /* 0xFADE0CC0 */ 0xC00CDEFA, // Code Signature SuperBlobs, Big Endian
    }

    // Class type for the magic number above
    internal enum CodeSignatureSectionType : uint
    {
        CodeDirectory = 0,
        Requirements = 2,
        SignedData = 0x10000,
    }

    /// <summary>
    /// These structs mirror the on-disk layout field for field. Reordering, removing or adding
    /// fields shifts every later offset.
    /// </summary>
    internal struct CodeSignatureSectionIndex
    {
        public BigEndianUInt type;                      /* type of entry */
        public BigEndianUInt offset;                    /* offset of entry */
    }

    internal struct CodeSignatureSection
    {
        public MachOMagicNumbers magic;             /* magic number (CSMAGIC_CODESIGNING) */
        public BigEndianUInt length;                /* total length of CodeSignature, including this header */
    }

    internal struct CodeSignatureSegmentHeader
    {
        public MachOMagicNumbers magic;             /* magic number (CSMAGIC_EMBEDDED_SIGNATURE) */
        public BigEndianUInt length;                /* total length of CodeSignature */
        public BigEndianUInt count;			        /* number of index entries that follow */
    }

    internal enum HashType : byte
    {
        SHA1 = 1,
        SHA256 = 2,
    }

    internal struct CodeDirectory
    {
        public MachOMagicNumbers magic;         	/* magic number (CSMAGIC_CODEDIRECTORY) */
        public BigEndianUInt length;                /* total length of CodeDirectory blob */

    #region Switch byte order on Big Endian platforms
        public BigEndianUInt version;               /* compatibility version */
        public BigEndianUInt flags;			        /* setup and mode flags */
        public BigEndianUInt hashOffset;	        /* offset of hash slot element at index zero */
        public BigEndianUInt identifierOffset;      /* Application Id offset */
        public BigEndianUInt specialSlotCount;	    /* number of special hash slots */
        public BigEndianUInt codeSlotCount;		    /* number of ordinary (code) hash slots */
        /// <summary>
        /// Hashing covers bytes from the start of the image up to this limit. The signature that
        /// follows is excluded.
        /// </summary>
        public BigEndianUInt binarySizeWithoutSignature;         /* limit to main image signature range, excluding the hashes that follow this CodeDirectory */
        public byte hashSize;	                	/* number of bytes in each hash */
        public HashType hashType;                   /* type of signature hash algorithm */
        public byte padding1;                       /* unused (must be zero) */
        /// <summary>
        /// With a value of 12, each code slot hashes 4096 bytes. A 10000-byte signed range
        /// therefore needs 3 code slots.
        /// </summary>
        public byte logPageSize;              		/* log2(number of bytes in a memory page. This has always been 12 == 2^12 == 4096 */
    #endregion

        /// <summary>
        /// Reserves the bytes between the fields above and the text segment fields. This keeps
        /// textSegmentOffset at its on-disk offset.
        /// </summary>
        public unsafe fixed byte padding2[24];

    #region Switch byte order on Big Endian platforms
        public BigEndianULong textSegmentOffset;    /* load address of text segment */
        public BigEndianULong textSegmentSize;      /* size of text segment */
        public BigEndianULong isMainBundleExecutable;    /* are we an app wanting TS? */
    #endregion
    }

    internal struct FatHeader
    {
        public MachOMagicNumbers magic;             /* FAT_MAGIC */
        public BigEndianUInt archCount;		        /* number of following architectures */
    }

    internal struct FatArchitecture
    {
        public BigEndianUInt cpuType;               /* cpu specifier (int) */
        public BigEndianUInt cpuSubType;            /* machine specifier (int) */
        /// <summary>
        /// Offset is from the start of the whole fat file. Alignment is an exponent, so 14 means
        /// 16384-byte alignment.
        /// </summary>
        public BigEndianUInt offset;                /* file offset to this object file */
        public BigEndianUInt size;                  /* size of this object file */
        public BigEndianUInt alignment;             /* alignment as a power of 2 */
    }

    /// <summary>
    /// Unlike the signature structures, the Mach-O header uses the native little-endian byte order,
    /// so its fields are plain uint.
    /// </summary>
    internal struct MachOHeader64
	{
		public MachOMagicNumbers magic; // (mach_header_64)
		public uint cputype;			// cpu specifier
		public uint cpusubtype;			// machine specifier
		public uint filetype;			// type of file
		public uint ncmds;				// number of load commands
		public uint sizeofcmds;			// the size of all the load commands
		public uint flags;				// flags
        public uint reserved;           // reserved
	}
	
	/// <summary>
	/// These are the 64-bit command values. 0x19 is the 64-bit segment command, not the 32-bit one.
	/// </summary>
	internal enum LoadCommandType : uint
    {
        Segment = 0x19,         /* segment of this file to be mapped */
        Uuid = 0x1B,            /* the uuid */
        CodeSignature = 0x1D   /* local of code signature */
    }

    internal struct LoadCommand
    {
        public LoadCommandType cmd;		/* type of load command */
        public uint cmdsize;			/* total size of command in bytes */
    }


    internal unsafe struct SegmentCommand
    {
        public LoadCommandType cmd;		                /* LC_SEGMENT_64 */
        public uint cmdsize;				            /* includes sizeof section_64 structs */
        public /*char[16]*/ fixed byte segname[16];	    /* segment name */
        public ulong vmaddr;				            /* memory address of this segment */
        public ulong vmsize;				            /* memory size of this segment */
        public ulong fileoff;				            /* file offset of this segment */
        public ulong filesize;				            /* amount to map from the file */
        public int maxprot;				                /* maximum VM protection */
	    public int initprot;				            /* initial VM protection */
        public uint nsects;				                /* number of sections in segment */
        public uint flags;				                /* flags */
    };

    internal unsafe struct UuidCommand
    {
        public LoadCommandType cmd;		        /* LC_UUID */
        public uint cmdsize;			        /* sizeof(struct uuid_command) */
        public fixed byte uuid[16];	            /* the 128-bit uuid */
    };

    internal unsafe struct CodeSignatureCommand
    {
        public LoadCommandType cmd;					/* LC_CODE_SIGNATURE, LC_SEGMENT_SPLIT_INFO,
                                                     LC_FUNCTION_STARTS, LC_DATA_IN_CODE,
                                                     LC_DYLIB_CODE_SIGN_DRS or LC_LINKER_OPTIMIZATION_HINT */
        public uint cmdsize;				        /* sizeof(struct linkedit_data_command) */
        /// <summary>
        /// Measured from the start of this Mach-O image. Inside a fat file, that is the start of
        /// the image's architecture slice, not of the file.
        /// </summary>
        public uint dataoff;				        /* file offset of data in __LINKEDIT segment */
        public uint datasize;				        /* file size of data in __LINKEDIT segment  */
    };

    /// <summary>
    /// Values are single bits, so they can be combined with "|". None is the empty set.
    /// </summary>
    [Flags]
    internal enum SignFlags
    {
        None = 0,
        AppBundle = 1 << 0,
        ForceSign = 1 << 1,
        WarnAboutUnsignedChildBinariesInBundle = 1 << 2
    }

    /// <summary>
    /// Values are implicit, so inserting a member renumbers every member after it.
    /// </summary>
    internal enum SigningErrorType
    {
        UnrecognizedMagicNumber,
        AlreadySigned,
        InvalidBundlePath,
        PListFileNotFound,
        PListParseError,
        ExecutableNotFound,
        FileTooLarge,
        InvalidMachOFile,
        FileIsNotMachO,
        MachOIs32Bit,
        SignatureSectionIsNotLast,
    }
#pragma warning restore 169
}
