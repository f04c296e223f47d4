/*
 * Opens a chain of directory handles from a drive root down to a per-run directory beneath a
 * per-user known folder. Each step opens the next component relative to the previous handle and
 * checks its attributes, owner and DACL, and the component's file identity is recorded. Check
 * later walks the same names again from a fresh root handle and compares identities and final
 * paths against what was recorded. Removal deletes the run directory's contents depth-first
 * through parent-relative handles, comparing identities before each delete, and then confirms the
 * name is gone. RunBinding carries the recorded paths and identities and compares two bindings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace CairnAtomicFiles {
    /// <summary>
    /// Lease over one run directory and every ancestor, kept open as handles for the lease's
    /// lifetime. Building it, checking it and removing the run directory all go through these
    /// handles.
    /// </summary>
    public sealed class DirectoryLease : IDisposable {
        private readonly string root;
        /// <summary>
        /// The five lists are parallel: index i holds the handle, recorded identity, component name
        /// and both validation flags of one component. Index 0 is the drive root, Count-2 is
        /// atomic-sessions and Count-1 is the run directory.
        /// </summary>
        private readonly List<SafeFileHandle> handles = new List<SafeFileHandle>();
        private readonly List<FileIdentity> identities = new List<FileIdentity>();
        private readonly List<string> names = new List<string>();
        private readonly List<bool> privateComponents = new List<bool>();
        private readonly List<bool> existingSystemComponents = new List<bool>();
        private bool disposed;
        public string ParentPath { get; private set; }
        public string Path { get; private set; }
        public FileIdentity ParentIdentity { get; private set; }
        public FileIdentity Identity { get; private set; }
        /// <summary>
        /// True only when NtCreateFile reported the run directory as newly created;
        /// RemoveWithSource refuses to delete otherwise.
        /// </summary>
        public bool LeafCreated { get; private set; }
        private DirectoryLease(string anchor, string[] components, string leaf) : this(anchor, components, leaf, false) { }
        private DirectoryLease(string anchor, string[] components, string leaf, bool exclusive) {
            Guid parsed;
            // The leaf must round-trip exactly through the lowercase "D" format. For example, an
            // uppercase GUID parses but fails the comparison, because ToString("D") yields
            // lowercase.
            if (!Guid.TryParseExact(leaf, "D", out parsed) || parsed.ToString("D") != leaf) throw new ArgumentException("noncanonical run GUID");
            Native.RequireLocalPath(anchor); root = anchor;
            try {
                Add(Native.OpenRoot(root), "", false, components.Length != 0);
                for (int i = 0; i < components.Length; i++) {
                    string name = components[i]; Native.RequireName(name);
                    Add(Native.OpenRelative(handles[handles.Count - 1], name, false), name, false, i + 1 < components.Length);
                }
                // Both fixed directories are created if missing with a user-only protected DACL.
                // If they already exist, they must already be owned by the current user and carry
                // exactly that one ACE.
                Add(Native.OpenRelative(handles[handles.Count - 1], "Cairn", true), "Cairn", true, false);
                Add(Native.OpenRelative(handles[handles.Count - 1], "atomic-sessions", true), "atomic-sessions", true, false);
                ParentPath = Native.FinalPath(handles[handles.Count - 1]);
                ParentIdentity = identities[identities.Count - 1];
                bool created;
                // Exclusive mode uses create-new, so an existing run directory makes the open
                // fail. Otherwise open-if is used, and created reports whether it was made now.
                SafeFileHandle leafHandle = exclusive
                    ? Native.OpenNode(handles[handles.Count - 1], leaf, Native.InspectAccess, Native.CreateNewDisposition, true, out created)
                    : Native.OpenRelative(handles[handles.Count - 1], leaf, true, out created);
                LeafCreated = created; Add(leafHandle, leaf, true, false);
                Path = Native.FinalPath(handles[handles.Count - 1]);
                Identity = identities[identities.Count - 1];
                // Re-walks the whole chain immediately, so a component swapped between two
                // relative opens is caught. On any failure, the catch releases every handle opened
                // so far.
                Check();
            } catch { Dispose(); throw; }
        }
        public static DirectoryLease Open(string leaf) { return OpenKnownFolder(leaf, false); }
        internal static DirectoryLease Create(string leaf) { return OpenKnownFolder(leaf, true); }
        private static DirectoryLease OpenKnownFolder(string leaf, bool exclusive) {
            string anchor = Native.KnownFolder(); Native.RequireLocalPath(anchor);
            string root = anchor.Substring(0, 3);
            return new DirectoryLease(root, anchor.Substring(3).Split('\\'), leaf, exclusive);
        }
        /// <summary>
        /// The handle is appended before validation, so when Validate throws, the constructor's
        /// Dispose still releases it.
        /// </summary>
        private void Add(SafeFileHandle handle, string name, bool requirePrivate, bool existingSystemAncestor) {
            handles.Add(handle); names.Add(name); privateComponents.Add(requirePrivate); existingSystemComponents.Add(existingSystemAncestor); Native.Validate(handle, requirePrivate, existingSystemAncestor);
            identities.Add(Native.Identity(handle));
        }
        public void Check() { CheckComponents(true); }

        /// <summary>
        /// Opens a fresh root and re-resolves each recorded name relative to it. At each index,
        /// both the fresh handle and the held handle are validated and must match the recorded
        /// identity, which detects a directory renamed or replaced since the lease was built.
        /// Passing false skips the run directory, for use after it has been deleted.
        /// </summary>
        private void CheckComponents(bool includeLeaf) {
            if (disposed) throw new ObjectDisposedException("DirectoryLease");
            SafeFileHandle path = Native.OpenRoot(root);
            try {
                int top = handles.Count - (includeLeaf ? 0 : 1);
                for (int i = 0; i < top; i++) {
                    Native.Validate(path, privateComponents[i], existingSystemComponents[i]);
                    Native.Validate(handles[i], privateComponents[i], existingSystemComponents[i]);
                    if (!identities[i].Matches(Native.Identity(path)) || !identities[i].Matches(Native.Identity(handles[i]))) throw new IOException("directory identity changed: " + names[i]);
                    // The next name is opened only when another index is still to be checked, so
                    // with includeLeaf false the walk never opens the run directory's name.
                    if (i + 1 < top) { SafeFileHandle next = Native.OpenRelative(path, names[i + 1], false); path.Dispose(); path = next; }
                }
                // Count-2 is atomic-sessions. Final paths are compared case-insensitively against
                // those recorded at construction.
                if (!String.Equals(ParentPath, Native.FinalPath(handles[handles.Count - 2]), StringComparison.OrdinalIgnoreCase) || (includeLeaf && !String.Equals(Path, Native.FinalPath(handles[handles.Count - 1]), StringComparison.OrdinalIgnoreCase))) throw new IOException("directory canonical path changed");
            } finally { path.Dispose(); }
        }
        /// <summary>
        /// Runs a full Check on every access. The returned handle stays in the lease's list and is
        /// released by the lease's Dispose.
        /// </summary>
        internal SafeFileHandle LeafHandle { get { Check(); return handles[handles.Count - 1]; } }
        internal void Remove() {
            RemoveWithSource(null, null);
        }
        /// <summary>
        /// Reopens the run directory by name with delete access and requires it to have the
        /// recorded identity before removing anything. When sourceIdentity is given, a top-level
        /// worker.ps1 must match it, and sourceRemoved runs once it is deleted.
        /// </summary>
        internal void RemoveWithSource(FileIdentity sourceIdentity, Action sourceRemoved) {
            Check(); if (!LeafCreated) throw new IOException("run directory was not created by this lease");
            SafeFileHandle parent = handles[handles.Count - 2];
            string leaf = names[names.Count - 1]; bool ignored;
            using (SafeFileHandle staged = Native.OpenNode(parent, leaf,
                Native.InspectAccess | Native.DeleteAccess,
                Native.OpenExistingDisposition, true, out ignored)) {
                if (!Identity.Matches(Native.Identity(staged))) throw new IOException("removal identity changed");
                // Check runs again after the children are gone and before the directory itself is
                // marked for deletion. The held leaf handle is closed here and the staged handle
                // closes at the end of the using block, so the deletion can complete.
                Native.RemoveChildren(staged, 0, sourceIdentity, sourceRemoved); Check(); Native.Delete(staged); handles[handles.Count - 1].Dispose();
            }
            // Confirms the ancestors are unchanged and that the name no longer resolves, then
            // releases the remaining handles.
            CheckComponents(false); Native.RequireAbsent(parent, leaf); Dispose();
        }
        /// <summary>
        /// Idempotent; releases handles from the run directory back up to the root.
        /// </summary>
        public void Dispose() { if (disposed) return; disposed = true; for (int i = handles.Count - 1; i >= 0; i--) handles[i].Dispose(); }
    }
    /// <summary>
    /// Thin wrappers over Win32 and NT calls. Every failing native call surfaces as a
    /// Win32Exception or IOException.
    /// </summary>
    internal static class Native {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid folder, uint flags, IntPtr token, out IntPtr path);
        internal static string KnownFolder() {
            IntPtr pointer; Guid localAppData = new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");
            // Passes the current process token explicitly; a nonzero HRESULT is raised as an
            // exception.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) { int result = SHGetKnownFolderPath(localAppData, 0, identity.Token, out pointer); if (result != 0) Marshal.ThrowExceptionForHR(result); }
            // The shell allocates the returned string with the COM allocator, so it is copied into
            // a managed string first and then freed.
            try { return Marshal.PtrToStringUni(pointer); } finally { Marshal.FreeCoTaskMem(pointer); }
        }
        internal static void RequireName(string name) {
            // Rejects empty names, dot entries, separators, colons (stream syntax), NUL, and names
            // ending in a dot or space, which Win32 path handling would trim.
            if (String.IsNullOrEmpty(name) || name == "." || name == ".." || name.IndexOfAny(new char[] { '\\', '/', ':', '\0' }) >= 0 || name.EndsWith(".", StringComparison.Ordinal)) throw new IOException("invalid directory component");
            if (name.EndsWith(" ", StringComparison.Ordinal)) throw new IOException("invalid directory component");
        }
        internal static void RequireLocalPath(string path) {
            // Accepts only "X:\" followed by backslash-separated names. Any colon after index 2 or
            // any forward slash fails; for example, "C:\a:b" is rejected.
            if (String.IsNullOrEmpty(path) || path.Length < 3 || !((path[0] >= 'A' && path[0] <= 'Z') || (path[0] >= 'a' && path[0] <= 'z')) || path[1] != ':' || path[2] != '\\' || path.IndexOf(':', 2) >= 0 || path.IndexOf('/') >= 0) throw new IOException("directory is not a local drive path");
            if (path.Length > 3) foreach (string part in path.Substring(3).Split('\\')) RequireName(part);
            // Drive type 3 is the only accepted value, as the error message states.
            if (GetDriveTypeW(path.Substring(0, 3)) != 3) throw new IOException("directory is not on a fixed local volume");
        }
        internal static SafeFileHandle OpenRoot(string path) {
            SafeFileHandle handle = CreateFileW(path, InspectAccess, FileShareAll, IntPtr.Zero, 3, 0x02000000 | 0x00200000, IntPtr.Zero);
            // The error code is read before disposing the invalid handle, so the disposal cannot
            // overwrite it.
            if (handle.IsInvalid) { int error = Marshal.GetLastWin32Error(); handle.Dispose(); throw new System.ComponentModel.Win32Exception(error); }
            return handle;
        }
        internal static SafeFileHandle OpenRelative(SafeFileHandle parent, string name, bool create) {
            bool ignored; return OpenRelative(parent, name, create, out ignored);
        }

        internal static SafeFileHandle OpenRelative(SafeFileHandle parent, string name, bool create, out bool created) {
            return OpenNode(parent, name, InspectAccess, create ? FileOpenIfDisposition : OpenExistingDisposition, true, out created);
        }

        /// <summary>
        /// Resolves the name relative to the parent handle rather than from a path string, and
        /// opens a reparse point itself instead of following it. When creating, a descriptor is
        /// attached that is owned by the current user with a protected DACL of one FullControl ACE
        /// for that user, inheritable to children for directories.
        /// </summary>
        internal static SafeFileHandle OpenNode(SafeFileHandle parent, string name, uint access, uint disposition, bool directory, out bool created) {
            created = false; RequireName(name);
            bool create = disposition == CreateNewDisposition || disposition == FileOpenIfDisposition;
            byte[] security = new byte[0];
            if (create) { RawSecurityDescriptor descriptor = new RawSecurityDescriptor("O:" + User.Value + "D:P(A;" + (directory ? "OICI" : "") + ";FA;;;" + User.Value + ")"); security = new byte[descriptor.BinaryLength]; descriptor.GetBinaryForm(security, 0); }
            GCHandle pinned = new GCHandle(); IntPtr buffer = Marshal.StringToHGlobalUni(name); IntPtr attributes = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeString))); bool held = false;
            try {
                // The reference count keeps the parent handle from being closed while its raw
                // value sits in ObjectAttributes.
                parent.DangerousAddRef(ref held);
                // Lengths are in bytes: "Cairn" gives Length 10 and MaximumLength 12. The checked
                // casts throw OverflowException for names of 32767 or more characters.
                Marshal.StructureToPtr(new UnicodeString { Length = checked((ushort)(name.Length * 2)), MaximumLength = checked((ushort)((name.Length + 1) * 2)), Buffer = buffer }, attributes, false);
                ObjectAttributes objectAttributes = new ObjectAttributes { Length = Marshal.SizeOf(typeof(ObjectAttributes)), Root = parent.DangerousGetHandle(), Name = attributes, Attributes = CaseInsensitive };
                if (create) { pinned = GCHandle.Alloc(security, GCHandleType.Pinned); objectAttributes.Security = pinned.AddrOfPinnedObject(); }
                SafeFileHandle child; IoStatus status;
                int result = NtCreateFile(out child, access, ref objectAttributes, out status, IntPtr.Zero, directory ? (uint)0x10 : 0, FileShareAll, disposition, FileOpenReparsePoint | SynchronousNonAlert | (directory ? DirectoryFile : 0), IntPtr.Zero, 0);
                // A negative NTSTATUS is a failure, converted to a Win32 error code for the
                // exception.
                if (result < 0) { if (child != null) child.Dispose(); throw new System.ComponentModel.Win32Exception((int)RtlNtStatusToDosError(result), "relative directory open failed: " + name); }
                // The Information field of the status block carries the create outcome, which is
                // compared with FileCreated.
                created = ((long)status.Information) == FileCreated; return child;
            } finally { if (held) parent.DangerousRelease(); if (pinned.IsAllocated) pinned.Free(); Marshal.FreeHGlobal(attributes); Marshal.FreeHGlobal(buffer); }
        }
        [DllImport("ntdll.dll")]
        private static extern int NtCreateFile(out SafeFileHandle handle, uint access, ref ObjectAttributes attributes, out IoStatus status, IntPtr allocation, uint fileAttributes, uint share, uint disposition, uint options, IntPtr extended, uint extendedSize);
        [DllImport("ntdll.dll")] private static extern uint RtlNtStatusToDosError(int status);
        /// <summary>
        /// The first 8 bytes are the volume serial; the next 16 bytes are the file ID, rendered as
        /// hex without dashes. Together they identify the object independently of its name.
        /// </summary>
        internal static FileIdentity Identity(SafeFileHandle handle) {
            byte[] value = new byte[24];
            if (!GetFileInformationByHandleEx(handle, FileIdInfo, value, (uint)value.Length)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            return new FileIdentity(BitConverter.ToUInt64(value, 0), BitConverter.ToString(value, 8, 16).Replace("-", ""));
        }
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, StringBuilder path, uint size, uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] internal static extern uint GetDriveTypeW(string root);
        internal static string FinalPath(SafeFileHandle handle) {
            // With flags 0, the result has the "\\?\C:\..." form. A return value at or above the
            // capacity means the buffer was too small.
            StringBuilder buffer = new StringBuilder(32768); uint required = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 0);
            if (required == 0 || required >= (uint)buffer.Capacity) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            string path = buffer.ToString();
            // Only "\\?\X:\" results are accepted; UNC and volume-GUID forms have no colon at
            // index 5. The 4-character prefix is stripped, so "\\?\C:\Users" becomes "C:\Users".
            if (!path.StartsWith("\\\\?\\", StringComparison.Ordinal) || path.Length < 7 || path[5] != ':' || path[6] != '\\') throw new IOException("canonical directory is not a local drive path");
            return path.Substring(4);
        }
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandleEx(SafeFileHandle handle, int informationClass, byte[] information, uint size);
        [DllImport("advapi32.dll")] private static extern uint GetSecurityInfo(SafeFileHandle handle, int kind, uint information, out IntPtr owner, out IntPtr group, out IntPtr dacl, out IntPtr sacl, out IntPtr descriptor);
        [DllImport("advapi32.dll")] private static extern uint GetSecurityDescriptorLength(IntPtr descriptor); [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr pointer);
        /// <summary>
        /// Requires a plain directory: the Directory attribute must be set and ReparsePoint clear.
        /// Ancestor components are judged by AncestorAllowed, while private components must be
        /// owned by the current user with a protected DACL containing one ACE.
        /// </summary>
        internal static void Validate(SafeFileHandle handle, bool requirePrivate, bool existingSystemAncestor) {
            byte[] info = new byte[8];
            if (!GetFileInformationByHandleEx(handle, FileAttributeInfo, info, 8)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            const uint ReparsePoint = 0x00000400, Directory = 0x00000010;
            uint attributes = BitConverter.ToUInt32(info, 0); if ((attributes & (ReparsePoint | Directory)) != Directory) throw new IOException("directory is a reparse point or not a directory");
            IntPtr owner, group, dacl, sacl, descriptor; uint status = GetSecurityInfo(handle, 1, 1 | 4, out owner, out group, out dacl, out sacl, out descriptor);
            if (status != 0) throw new System.ComponentModel.Win32Exception(unchecked((int)status));
            RawSecurityDescriptor security;
            // The native descriptor is copied into managed bytes and freed with LocalFree even if
            // parsing throws.
            try { byte[] bytes = new byte[GetSecurityDescriptorLength(descriptor)]; Marshal.Copy(descriptor, bytes, 0, bytes.Length); security = new RawSecurityDescriptor(bytes, 0); } finally { LocalFree(descriptor); }
            if (requirePrivate && (security.Owner == null || !security.Owner.Equals(User))) throw new IOException("directory has a foreign owner");
            if ((security.ControlFlags & ControlFlags.DiscretionaryAclPresent) == 0 || security.DiscretionaryAcl == null) throw new IOException("directory DACL is absent");
            if (!requirePrivate) { if (!AncestorAllowed(security, existingSystemAncestor)) throw new IOException("ancestor owner or grants rejected"); }
            else {
                if ((security.ControlFlags & ControlFlags.DiscretionaryAclProtected) == 0 || security.DiscretionaryAcl.Count != 1) throw new IOException("directory DACL is not protected and user-only");
                // The single ACE must be a non-callback allow ACE for the current user with
                // exactly FullControl, and it may carry no flags other than container and object
                // inherit.
                foreach (GenericAce generic in security.DiscretionaryAcl) { CommonAce ace = generic as CommonAce; if (ace == null || ace.IsCallback) throw new IOException("unrecognized directory ACE"); if (ace.AceQualifier != AceQualifier.AccessAllowed || !ace.SecurityIdentifier.Equals(User) || ace.AccessMask != FullControl || (ace.AceFlags & ~(AceFlags.ContainerInherit | AceFlags.ObjectInherit)) != 0) throw new IOException("directory DACL is not user-only FullControl"); }
            }
        }
        /// <summary>
        /// Returns false when the owner is not accepted by Trusted. For components flagged
        /// existingSystemAncestor, the single SID literal is also accepted as owner.
        /// </summary>
        private static bool AncestorAllowed(RawSecurityDescriptor descriptor, bool existingSystemAncestor) {
            if (descriptor.Owner == null || (!Trusted(descriptor.Owner) && (!existingSystemAncestor || descriptor.Owner.Value != "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"))) return false;
            foreach (GenericAce generic in descriptor.DiscretionaryAcl) {
                CommonAce ace = generic as CommonAce;
                const uint RelevantRights = 0x5FEDFF56;
                if (ace == null || ace.IsCallback) return false;
                uint rights = unchecked((uint)ace.AccessMask) & RelevantRights;
                // Deny ACEs and inherit-only ACEs pass. An allow ACE for a SID outside Trusted
                // fails if its masked rights are nonzero and not exactly 4. For example, mask
                // 0x1200A9 masks to 0 and passes, while a FullControl grant (0x1F01FF) masks to
                // 0x0D0156 and fails.
                if ((ace.AceFlags & AceFlags.InheritOnly) == 0 &&
                    ace.AceQualifier == AceQualifier.AccessAllowed && rights != 0 && !Trusted(ace.SecurityIdentifier) &&
                    rights != 4) return false;
            }
            return true;
        }
        /// <summary>
        /// Compares against the current user and the two fixed SIDs defined at the bottom of the
        /// class.
        /// </summary>
        private static bool Trusted(SecurityIdentifier identity) { return identity.Equals(User) || identity.Equals(LocalSystem) || identity.Equals(Administrators); }
        private static SecurityIdentifier CurrentUser() { using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) { return identity.User; } }
        /// <summary>
        /// Returns the first 4 bytes of the attribute-info buffer, the attribute flags.
        /// </summary>
        internal static uint Attributes(SafeFileHandle handle) {
            byte[] info = new byte[8];
            if (!GetFileInformationByHandleEx(handle, FileAttributeInfo, info, 8)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            return BitConverter.ToUInt32(info, 0);
        }
        /// <summary>
        /// Enumerates names only, restarting the scan on the first call. The loop ends when the
        /// status tested below is returned.
        /// </summary>
        private static List<string> Children(SafeFileHandle directory) {
            List<string> names = new List<string>(); byte[] buffer = new byte[65536]; bool restart = true;
            while (true) {
                IoStatus status; int result = NtQueryDirectoryFile(directory, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, out status, buffer, (uint)buffer.Length, FileNamesInformation, false, IntPtr.Zero, restart);
                if (result == unchecked((int)0x80000006)) return names;
                if (result != 0) throw new System.ComponentModel.Win32Exception((int)RtlNtStatusToDosError(result), "run directory enumeration failed");
                // Each entry has a next-entry offset at byte 0, a name length at byte 8 and the
                // name at byte 12. Every offset and length is bounds-checked against the bytes
                // actually returned.
                long available = (long)status.Information; if (available < 12 || available > buffer.Length) throw new IOException("invalid directory enumeration length");
                int offset = 0;
                while (true) {
                    if (offset + 12 > available) throw new IOException("truncated directory enumeration");
                    uint next = BitConverter.ToUInt32(buffer, offset), nameLength = BitConverter.ToUInt32(buffer, offset + 8);
                    if ((nameLength & 1) != 0 || nameLength > available - offset - 12) throw new IOException("invalid directory entry length");
                    string name = Encoding.Unicode.GetString(buffer, offset + 12, checked((int)nameLength));
                    // Dot entries are skipped. Any other name must pass RequireName, so an entry
                    // ending in a dot or space aborts the whole enumeration.
                    if (name != "." && name != "..") { RequireName(name); names.Add(name); }
                    if (next == 0) break;
                    // The next entry must lie past this entry's name and within the returned data.
                    // For a name "a.txt" (10 bytes), the next offset must be at least 22.
                    if (next < 12 + nameLength || next > available - offset) throw new IOException("invalid next directory entry");
                    offset = checked(offset + (int)next);
                }
                restart = false;
            }
        }
        /// <summary>
        /// Depths 0 through 128 are allowed, so 129 nested levels can be removed. Each child is
        /// opened without the directory option, so files, directories and reparse points all open
        /// as themselves.
        /// </summary>
        internal static void RemoveChildren(SafeFileHandle directory, int depth, FileIdentity sourceIdentity, Action sourceRemoved) {
            if (depth > 128) throw new IOException("run directory nesting exceeds removal limit");
            foreach (string name in Children(directory)) {
                bool sourceSibling = String.Equals(name, "worker.ps1", StringComparison.OrdinalIgnoreCase) && sourceIdentity != null;
                bool ignored;
                using (SafeFileHandle child = OpenNode(directory, name,
                    InspectAccess | DeleteAccess,
                    OpenExistingDisposition, false, out ignored)) {
                    FileIdentity childIdentity = Identity(child);
                    if (sourceSibling && !sourceIdentity.Matches(childIdentity)) throw new IOException("staged source identity changed");
                    uint attributes = Attributes(child);
                    // Only real directories are descended into; a reparse point is deleted as
                    // itself without following it.
                    if ((attributes & (0x00000400 | 0x00000010)) == 0x00000010) RemoveChildren(child, depth + 1, null, null);
                    // Reopening the name confirms it still refers to the held object before that
                    // object is marked for deletion.
                    using (SafeFileHandle exact = OpenNode(directory, name,
                        AttributeAccess,
                        OpenExistingDisposition, false, out ignored))
                        if (!childIdentity.Matches(Identity(exact))) throw new IOException("child removal identity changed");
                    Delete(child);
                }
                // Runs after the using block has closed the child handle, so the marked file has
                // been released.
                if (sourceSibling) sourceRemoved();
            }
        }
        [DllImport("ntdll.dll")] private static extern int NtQueryDirectoryFile(SafeFileHandle handle, IntPtr completionEvent, IntPtr routine, IntPtr context, out IoStatus status, byte[] data, uint length, int kind, [MarshalAs(UnmanagedType.U1)] bool single, IntPtr name, [MarshalAs(UnmanagedType.U1)] bool restart);

        /// <summary>
        /// Sets the delete disposition on the held handle; the object is removed when all of its
        /// handles are closed.
        /// </summary>
        internal static void Delete(SafeFileHandle handle) {
            if (!SetFileInformationByHandle(handle, FileDispositionInfo, new byte[] { 1 }, 1)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "held identity removal failed");
        }

        internal static void RequireAbsent(SafeFileHandle parent, string leaf) {
            try {
                // A successful open means the name still resolves, so this throws an IOException
                // that the catch below does not intercept.
                bool ignored; using (OpenNode(parent, leaf, AttributeAccess, OpenExistingDisposition, false, out ignored)) { throw new IOException("run directory removal unconfirmed"); }
            } catch (System.ComponentModel.Win32Exception error) {
                // Only error 2 (file not found) counts as confirmation; every other error is
                // rethrown.
                if (error.NativeErrorCode != 2) throw;
            }
        }
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int kind, byte[] data, uint length);
        /// <summary>
        /// These structs mirror IO_STATUS_BLOCK, OBJECT_ATTRIBUTES and UNICODE_STRING, so their
        /// field order must not change.
        /// </summary>
        private struct IoStatus { public IntPtr Status, Information; }
        private struct ObjectAttributes { public int Length; public IntPtr Root, Name; public uint Attributes; public IntPtr Security, Quality; }
        private struct UnicodeString { public ushort Length, MaximumLength; public IntPtr Buffer; }
        internal const uint InspectAccess = 0x00120081, DeleteAccess = 0x00010000, FullControl = 0x1f01ff, ReadAccess = unchecked((uint)0xA01200A9);
        private const uint AttributeAccess = 0x00120080;
        internal const uint CreateNewDisposition = 2, OpenExistingDisposition = 1, FileOpenIfDisposition = 3;
        private const uint FileShareAll = 7, DirectoryFile = 0x1, SynchronousNonAlert = 0x20, CaseInsensitive = 0x40, FileOpenReparsePoint = 0x00200000;
        private const int FileDispositionInfo = 4, FileAttributeInfo = 9, FileNamesInformation = 12, FileIdInfo = 18;
        /// <summary>
        /// Resolved once from the process identity. Every ownership check and every created
        /// descriptor uses this SID.
        /// </summary>
        private static readonly SecurityIdentifier User = CurrentUser();
        private static readonly SecurityIdentifier LocalSystem = new SecurityIdentifier("S-1-5-18");
        private static readonly SecurityIdentifier Administrators = new SecurityIdentifier("S-1-5-32-544");
        private const long FileCreated = 2;
    }

    /// <summary>
    /// Immutable record of a run directory's location and identities, plus a flag that internal
    /// code sets after cleanup removes the source.
    /// </summary>
    public sealed class RunBinding {
        public readonly string RunGuid, ParentPath, Path; public readonly FileIdentity ParentIdentity, Identity; public readonly ulong Sequence;
        public bool SourceRemovedByCleanup { get; internal set; }
        public RunBinding(string runGuid, string parentPath, string path, FileIdentity parentIdentity, FileIdentity identity, ulong sequence) { RunGuid = runGuid; ParentPath = parentPath; Path = path; ParentIdentity = parentIdentity; Identity = identity; Sequence = sequence; }
        /// <summary>
        /// Paths are compared ordinally. A null identity on either side makes the result false,
        /// even when every other field is equal.
        /// </summary>
        internal bool Matches(RunBinding other) { return other != null && RunGuid == other.RunGuid && ParentPath == other.ParentPath && Path == other.Path && Sequence == other.Sequence && ParentIdentity != null && Identity != null && other.ParentIdentity != null && other.Identity != null && ParentIdentity.Matches(other.ParentIdentity) && Identity.Matches(other.Identity); }
    }
}
