// Prints the headers, load commands and code directories of a Mach-O file: dotnet run --project example -- PATH
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using UnityEditor.OSXStandalone.CodeSigning;

// The constructor rejects a relative path with an ArgumentException, which ends the run with exit
// code 1 after its message is printed.
MachOSignTarget target;
try
{
    target = new MachOSignTarget(args[0]);
}
catch (ArgumentException e)
{
    Console.WriteLine(e.Message);
    return 1;
}

// The whole file is read once; every offset used below indexes into this array, whether it belongs
// to a thin file or to a slice of a fat one.
var bytes = File.ReadAllBytes(target.Path);
var error = PrintMachO(0);
if (error != SigningError.Ok)
{
    Console.WriteLine(error.Message);
    return 1;
}
return 0;

// Reinterprets the bytes at offset as T; fields wrapped in the big-endian types convert when read,
// and all others stay in host byte order.
T Read<T>(int offset) where T : struct => MemoryMarshal.Read<T>(bytes.AsSpan(offset));

// Prints the Mach-O image found at byte start of the file and returns the first error it meets; a
// thin file is printed with start 0, and a fat file calls this again for each slice.
unsafe SigningError PrintMachO(int start)
{
    var magic = Read<MachOMagicNumbers>(start);
    if (magic == MachOMagicNumbers.MachO32Bit)
        return SigningError.MachOIs32Bit(target.Path);
    if (magic == MachOMagicNumbers.MachOFat)
    {
        var fatHeader = Read<FatHeader>(start);
        Console.WriteLine($"fat: {(uint)fatHeader.archCount} architectures");
        for (var i = 0; i < fatHeader.archCount; i++)
        {
            // Architecture entries follow the fat header back to back; with an 8-byte header and
            // 20-byte entries, as the tests lay them out, entry 1 starts at byte 28.
            var architecture = Read<FatArchitecture>(start + sizeof(FatHeader) + i * sizeof(FatArchitecture));
            Console.WriteLine($"architecture: cpuType 0x{(uint)architecture.cpuType:X8}, offset {(uint)architecture.offset}, size {(uint)architecture.size}");
            // A slice offset counts from the start of the file, so it is passed on as is rather
            // than added to start.
            var sliceError = PrintMachO((int)(uint)architecture.offset);
            if (sliceError != SigningError.Ok)
                return sliceError;
        }
        return SigningError.Ok;
    }
    if (magic != MachOMagicNumbers.MachO64Bit)
        return SigningError.UnrecognizedMagicNumber(target.Path, (uint)magic);

    var header = Read<MachOHeader64>(start);
    Console.WriteLine($"Mach-O 64-bit: {header.ncmds} load commands");
    var offset = start + sizeof(MachOHeader64);
    CodeSignatureCommand? signature = null;
    for (var i = 0; i < header.ncmds; i++)
    {
        var command = Read<LoadCommand>(offset);
        if (command.cmd == LoadCommandType.Segment)
        {
            var segment = Read<SegmentCommand>(offset);
            Console.WriteLine($"segment {Encoding.ASCII.GetString(segment.segname, 16).TrimEnd('\0')}: fileoff {segment.fileoff}, filesize {segment.filesize}");
        }
        else if (command.cmd == LoadCommandType.Uuid)
        {
            var uuid = Read<UuidCommand>(offset);
            Console.WriteLine($"uuid {Convert.ToHexString(new ReadOnlySpan<byte>(uuid.uuid, 16))}");
        }
        else if (command.cmd == LoadCommandType.CodeSignature)
        {
            signature = Read<CodeSignatureCommand>(offset);
            Console.WriteLine($"code signature: dataoff {signature.Value.dataoff}, datasize {signature.Value.datasize}");
        }
        // cmdsize spans the whole command, so adding it reaches the next one; this also steps over
        // every command type not printed above.
        offset += (int)command.cmdsize;
    }
    if (signature == null)
    {
        Console.WriteLine("not signed");
        return SigningError.Ok;
    }

    // dataoff counts from the start of this image, so the slice's own offset is added.
    var signatureStart = start + (int)signature.Value.dataoff;
    var segmentHeader = Read<CodeSignatureSegmentHeader>(signatureStart);
    Console.WriteLine($"code signature blobs: {(uint)segmentHeader.count}");
    for (var i = 0; i < segmentHeader.count; i++)
    {
        var index = Read<CodeSignatureSectionIndex>(signatureStart + sizeof(CodeSignatureSegmentHeader) + i * sizeof(CodeSignatureSectionIndex));
        Console.WriteLine($"blob {(CodeSignatureSectionType)(uint)index.type} at offset {(uint)index.offset}");
        // Blob offsets count from the start of the signature data, not from the start of the file.
        var blobStart = signatureStart + (int)(uint)index.offset;
        var section = Read<CodeSignatureSection>(blobStart);
        if (section.magic != MachOMagicNumbers.CodeDirectory)
            continue;
        var codeDirectory = Read<CodeDirectory>(blobStart);
        Console.WriteLine($"code directory: version 0x{(uint)codeDirectory.version:X}, hashType {codeDirectory.hashType}, hashSize {codeDirectory.hashSize}, codeSlotCount {(uint)codeDirectory.codeSlotCount}, logPageSize {codeDirectory.logPageSize}");
        var blob = bytes.AsSpan(blobStart, (int)(uint)section.length);
        // Any hash type other than SHA1 is hashed with SHA-256; the digest covers the whole blob,
        // with its length taken from the blob header.
        var hash = codeDirectory.hashType == HashType.SHA1 ? SHA1.HashData(blob) : SHA256.HashData(blob);
        // One hash per code directory is collected on the target, across all slices of a fat file.
        target.CodeDirectoryHashes.Add(new CodeDirectoryHash(codeDirectory.hashType, hash));
        Console.WriteLine($"code directory hash: {Convert.ToHexString(hash)}");
    }
    return SigningError.Ok;
}
