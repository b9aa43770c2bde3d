namespace UnityEditor.OSXStandalone.CodeSigning
{
    // The hash of one code directory of a Mach-O sign target, handed in by whoever signs it.
    internal class CodeDirectoryHash
    {
        public readonly HashType HashType;
        public readonly byte[] Hash;

        public CodeDirectoryHash(HashType hashType, byte[] hash)
        {
            HashType = hashType;
            // The array is kept by reference, so later changes by the caller show through.
            Hash = hash;
        }
    }
}
