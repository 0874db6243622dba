// Stand-in for WinFsp's managed API (winfsp-msil.dll): only the members that the provider calls.
// There is no kernel driver here, so Mount only initialises the file system and no other process
// can open the volume; the file system's methods are reached by calling them in-process.
using System;
using System.Diagnostics;

namespace Fsp.Interop
{
    public struct VolumeInfo
    {
        public ulong TotalSize;
        public string VolumeLabel;
        public void SetVolumeLabel(string label) { VolumeLabel = label; }
    }

    public struct FileInfo
    {
        public uint FileAttributes;
        public ulong FileSize, AllocationSize, IndexNumber, CreationTime, LastAccessTime, LastWriteTime, ChangeTime;
    }
}

namespace Fsp
{
    using Fsp.Interop;

    public abstract class FileSystemBase
    {
        public const int STATUS_SUCCESS = 0;
        /// <summary>The id of the process whose request is being served: here always this one.</summary>
        public static int GetOperationProcessId() { using (var self = Process.GetCurrentProcess()) return self.Id; }
        public abstract int Init(object host);
        public abstract int GetVolumeInfo(out VolumeInfo info);
        public abstract int GetSecurityByName(string fileName, out uint fileAttributes, ref byte[] securityDescriptor);
        public abstract int GetSecurity(object fileNode, object fileDesc, ref byte[] securityDescriptor);
        public abstract int Open(string fileName, uint createOptions, uint grantedAccess, out object fileNode, out object fileDesc, out FileInfo fileInfo, out string normalizedName);
        public abstract int GetFileInfo(object fileNode, object fileDesc, out FileInfo fileInfo);
        public abstract bool ReadDirectoryEntry(object fileNode, object fileDesc, string pattern, string marker, ref object context, out string fileName, out FileInfo fileInfo);
        public abstract int Read(object fileNode, object fileDesc, IntPtr buffer, ulong offset, uint length, out uint bytesTransferred);
    }

    public sealed class FileSystemHost : IDisposable
    {
        readonly FileSystemBase fileSystem;
        public FileSystemHost(FileSystemBase fileSystem) { this.fileSystem = fileSystem; }
        public ushort SectorSize { get; set; }
        public ushort SectorsPerAllocationUnit { get; set; }
        public bool CasePreservedNames { get; set; }
        public bool UnicodeOnDisk { get; set; }
        public uint FileInfoTimeout { get; set; }
        public bool FlushAndPurgeOnCleanup { get; set; }
        public string FileSystemName { get; set; }
        public string MountPoint { get; private set; }
        public int Mount(string mountPoint, byte[] securityDescriptor = null, bool synchronized = false)
        {
            int status = fileSystem.Init(this);
            if (status >= 0) MountPoint = mountPoint;
            return status;
        }
        public void Unmount() { MountPoint = null; }
        public void Dispose() { Unmount(); }
    }
}
