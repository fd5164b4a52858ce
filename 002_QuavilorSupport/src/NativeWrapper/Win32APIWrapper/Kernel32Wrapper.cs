using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Quavilor.Support.NativeWrapper.Win32APIWrapper
{
    /// <summary>
    /// The kernel32 calls, control codes and structures the library uses, declared as on Windows.
    /// </summary>
    public static class Kernel32Wrapper
    {
        public const uint FSCTL_GET_NTFS_VOLUME_DATA = 0x00090064;
        public const uint FSCTL_GET_RETRIEVAL_POINTERS = 0x00090073;
        public const uint FSCTL_GET_VOLUME_BITMAP = 0x0009006F;
        public const uint FSCTL_QUERY_USN_JOURNAL = 0x000900F4;
        public const uint FSCTL_READ_USN_JOURNAL = 0x000900BB;
        public const uint IOCTL_DISK_GET_DISK_ATTRIBUTES = 0x000700F0;

        public const uint FILE_READ_ATTRIBUTES = 0x80;
        public const uint FILE_SHARE_ALL = 0x7;
        public const uint OPEN_EXISTING = 3;
        public const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        public const uint DRIVE_FIXED = 3;

        public static IntPtr InvalidHandleValue = new IntPtr(-1);

        [StructLayout(LayoutKind.Sequential)]
        public struct NtfsVolumeDataBuffer
        {
            public ulong VolumeSerialNumber;
            public ulong NumberSectors;
            public ulong TotalClusters;
            public ulong FreeClusters;
            public ulong TotalReserved;
            public uint BytesPerSector;
            public uint BytesPerCluster;
            public uint BytesPerFileRecordSegment;
            public uint ClustersPerFileRecordSegment;
            public ulong MftValidDataLength;
            public ulong MftStartLcn;
            public ulong Mft2StartLcn;
            public ulong MftZoneStart;
            public ulong MftZoneEnd;
        }

        /// <summary>Header only: the extents follow it, 8-byte aligned, hence the explicit size.</summary>
        [StructLayout(LayoutKind.Sequential, Size = 16)]
        public struct RETRIEVAL_POINTERS_BUFFER
        {
            public uint ExtentCount;
            public long StartingVcn;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct LARGE_INTEGER_PARTS
        {
            public uint LowPart;
            public uint HighPart;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct EXTENT_INFO
        {
            public LARGE_INTEGER_PARTS NextVcn;
            public LARGE_INTEGER_PARTS Lcn;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct GET_DISK_ATTRIBUTES
        {
            public uint Version;
            public uint Reserved1;
            public ulong Attributes;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct USN_JOURNAL_DATA
        {
            public ulong UsnJournalID;
            public long FirstUsn;
            public long NextUsn;
            public long LowestValidUsn;
            public long MaxUsn;
            public ulong MaximumSize;
            public ulong AllocationDelta;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct READ_USN_JOURNAL_DATA
        {
            public long StartUsn;
            public uint ReasonMask;
            public uint ReturnOnlyOnClose;
            public ulong Timeout;
            public ulong BytesToWaitFor;
            public ulong UsnJournalID;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct Win32FindData
        {
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode,
            IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool DeviceIoControl(SafeFileHandle device, uint ioControlCode, IntPtr inBuffer,
            uint inBufferSize, IntPtr outBuffer, uint outBufferSize, ref uint bytesReturned, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(SafeFileHandle handle);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CopyFile(string existingFileName, string newFileName, bool failIfExists);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool DeleteFile(string fileName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CreateDirectory(string pathName, IntPtr securityAttributes);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool RemoveDirectory(string pathName);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetFileSizeEx(SafeFileHandle file, out long fileSize);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint GetFileAttributes(string fileName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool SetFileAttributes(string fileName, FileAttributes attributes);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr FindFirstFile(string fileName, out Win32FindData findFileData);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FindClose(IntPtr findFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetFilePointerEx(SafeFileHandle file, ulong distanceToMove, out ulong newFilePointer, uint moveMethod);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FlushFileBuffers(SafeFileHandle file);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern unsafe bool ReadFile(SafeFileHandle file, byte* buffer, uint numberOfBytesToRead, uint* numberOfBytesRead, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern unsafe bool WriteFile(SafeFileHandle file, byte* buffer, uint numberOfBytesToWrite, uint* numberOfBytesWritten, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr FindFirstVolume(StringBuilder volumeName, uint bufferLength);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool FindNextVolume(IntPtr findVolume, StringBuilder volumeName, uint bufferLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FindVolumeClose(IntPtr findVolume);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool GetVolumePathNamesForVolumeName(string volumeName, char[] volumePathNames, uint bufferLength, out uint returnLength);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint GetDriveType(string rootPathName);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool SetVolumeMountPoint(string volumeMountPoint, string volumeName);

        [DllImport("kernel32.dll")]
        public static extern uint GetLogicalDrives();

        /// <summary>Opens a volume ("\\?\Volume{GUID}") for reading; the trailing backslash names its root folder instead.</summary>
        public static SafeFileHandle OpenVolume(string deviceId)
        {
            return CreateFile(deviceId.TrimEnd('\\'), (uint)DWAccess.GenericRead, FILE_SHARE_ALL, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
        }

        /// <summary>Opens a file, folder or NTFS metafile stream for its attributes only, so nothing needs to be unlocked.</summary>
        public static SafeFileHandle OpenFileToReadAttributes(string path)
        {
            return CreateFile(path, FILE_READ_ATTRIBUTES, FILE_SHARE_ALL, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero);
        }
    }

    /// <summary>The ntdll calls that open a file by its reference number and read its name.</summary>
    public static class NtDllWrapper
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct OBJECT_ATTRIBUTES
        {
            public int Length;
            public SafeFileHandle RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct IO_STATUS_BLOCK
        {
            public uint status;
            public IntPtr information;
        }

        public enum FILE_INFORMATION_CLASS
        {
            FileNameInformation = 9
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct FILE_NAME_INFORMATION
        {
            public uint FileNameLength;
        }

        [DllImport("ntdll.dll")]
        public static extern int NtCreateFile(out SafeFileHandle fileHandle, FileAccess desiredAccess,
            ref OBJECT_ATTRIBUTES objectAttributes, ref IO_STATUS_BLOCK ioStatusBlock, ref long allocationSize,
            uint fileAttributes, FileShare shareAccess, uint createDisposition, uint createOptions,
            IntPtr eaBuffer, uint eaLength);

        [DllImport("ntdll.dll")]
        public static extern int NtQueryInformationFile(SafeFileHandle fileHandle, ref IO_STATUS_BLOCK ioStatusBlock,
            IntPtr fileInformation, uint length, FILE_INFORMATION_CLASS fileInformationClass);
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate uint MessageCallback(uint messageId, IntPtr wParam, IntPtr lParam, IntPtr userData);

    /// <summary>The WIMGAPI calls WIMImage makes.</summary>
    public static class WimgapiWrapper
    {
        public static IntPtr NullHandleValue = IntPtr.Zero;

        [DllImport("wimgapi.dll", EntryPoint = "WIMCreateFile", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr WimCreateFile(string wimPath, uint desiredAccess, uint creationDisposition,
            uint flagsAndAttributes, uint compressionType, ref uint creationResult);

        [DllImport("wimgapi.dll", EntryPoint = "WIMRegisterMessageCallback", SetLastError = true)]
        public static extern uint WimRegisterMessageCallback(IntPtr wimHandle, MessageCallback messageProc, IntPtr userData);

        [DllImport("wimgapi.dll", EntryPoint = "WIMCloseHandle", SetLastError = true)]
        public static extern bool WimCloseHandle(IntPtr handle);

        [DllImport("wimgapi.dll", EntryPoint = "WIMGetImageCount", SetLastError = true)]
        public static extern uint WimGetImageCount(IntPtr wimHandle);

        [DllImport("wimgapi.dll", EntryPoint = "WIMSetTemporaryPath", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool WimSetTemporaryPath(IntPtr wimHandle, string path);

        [DllImport("wimgapi.dll", EntryPoint = "WIMLoadImage", SetLastError = true)]
        public static extern IntPtr WimLoadImage(IntPtr wimHandle, uint imageIndex);

        [DllImport("wimgapi.dll", EntryPoint = "WIMApplyImage", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool WimApplyImage(IntPtr imageHandle, string path, uint applyFlags);

        [DllImport("wimgapi.dll", EntryPoint = "WIMCaptureImage", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr WimCaptureImage(IntPtr wimHandle, string path, uint captureFlags);

        [DllImport("wimgapi.dll", EntryPoint = "WIMDeleteImage", SetLastError = true)]
        public static extern bool WimDeleteImage(IntPtr wimHandle, uint imageIndex);

        [DllImport("wimgapi.dll", EntryPoint = "WIMMountImage", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool WimMountImage(string mountPath, string wimFileName, uint imageIndex, string tempPath);

        [DllImport("wimgapi.dll", EntryPoint = "WIMUnmountImage", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool WimUnmountImage(string mountPath, string wimFileName, uint imageIndex, bool commitChanges);

        [DllImport("wimgapi.dll", EntryPoint = "WIMGetImageInformation", SetLastError = true)]
        public static extern bool WimGetImageInformation(IntPtr wimHandle, out IntPtr imageInfo, out IntPtr sizeOfImageInfo);
    }

    public enum WinError
    {
        ERROR_SUCCESS = 0,
        ERROR_FILE_NOT_FOUND = 2,
        ERROR_PATH_NOT_FOUND = 3,
        ERROR_ACCESS_DENIED = 5,
        ERROR_FILE_EXISTS = 80,
        ERROR_ALREADY_EXISTS = 183,
        ERROR_JOURNAL_NOT_ACTIVE = 1179,
        ERROR_FILE_CORRUPT = 1392
    }

    public enum DWAccess : uint
    {
        GenericRead = 0x80000000,
        GenericWrite = 0x40000000
    }

    public enum DWShareMode : uint
    {
        ShareRead = 1,
        ShareWrite = 2,
        ShareDelete = 4
    }

    public enum DWCreationDisposition : uint
    {
        CreateNew = 1,
        CreateAlways = 2,
        OpenExisting = 3,
        OpenAlways = 4,
        TruncateExisting = 5
    }
}
