/*
 * Identifies a file by a volume number and a file id string; two identities match only when both
 * parts are equal.
 */
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace CairnAtomicFiles {
    public sealed class FileIdentity {
        public readonly ulong Volume;
        public readonly string FileId;
        internal FileIdentity(ulong volume, string fileId) { Volume = volume; FileId = fileId; }
        internal bool Matches(FileIdentity other) { return Volume == other.Volume && FileId == other.FileId; }
    }
}
