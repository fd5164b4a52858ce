using System;
using System.IO;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Quavilor.Support.NativeWrapper.Win32APIWrapper;

namespace Quavilor.Support.IO
{
    /// <summary>A file system reports the file as corrupted (ERROR_FILE_CORRUPT).</summary>
    public class FileCorruptedException : IOException
    {
        public FileCorruptedException(string message) : base(message)
        {
        }
    }

    public class FileCopyProgressChangedEventArgs : EventArgs
    {
        public FileCopyProgressChangedEventArgs(double percent, ulong bytesCopied)
        {
            Percent = percent;
            BytesCopied = bytesCopied;
        }

        public double Percent { get; }

        public ulong BytesCopied { get; }
    }

    public delegate void FileCopyProgressChangedEventHandler(object sender, FileCopyProgressChangedEventArgs e);

    /// <summary>
    /// A volume: its device ID ("\\?\Volume{GUID}\") and its drive letter mount point ("C:\"),
    /// empty when it has none.
    /// </summary>
    public class VolumeInfo
    {
        public string DeviceID { get; private set; }

        public string MountPoint { get; private set; }

        /// <summary>
        /// Lists the fixed volumes, and the removable ones too when asked; null when the
        /// volumes cannot be enumerated.
        /// </summary>
        public static VolumeInfo[] GetVolumes(bool includeRemovable)
        {
            var volumes = new System.Collections.Generic.List<VolumeInfo>();
            var name = new System.Text.StringBuilder(260);
            IntPtr find;

            try
            {
                find = Kernel32Wrapper.FindFirstVolume(name, (uint)name.Capacity);
            }
            catch (Exception)
            {
                return null;
            }

            if (find == Kernel32Wrapper.InvalidHandleValue)
                return null;

            do
            {
                string deviceID = name.ToString();
                if (includeRemovable || Kernel32Wrapper.GetDriveType(deviceID) == Kernel32Wrapper.DRIVE_FIXED)
                {
                    volumes.Add(new VolumeInfo { DeviceID = deviceID, MountPoint = GetDriveLetter(deviceID) });
                }
            } while (Kernel32Wrapper.FindNextVolume(find, name, (uint)name.Capacity));

            Kernel32Wrapper.FindVolumeClose(find);
            return volumes.ToArray();
        }

        private static string GetDriveLetter(string deviceID)
        {
            char[] names = new char[1024];
            uint length;
            if (!Kernel32Wrapper.GetVolumePathNamesForVolumeName(deviceID, names, (uint)names.Length, out length))
                return string.Empty;

            foreach (string path in new string(names, 0, (int)length).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (path.Length == 3 && path[1] == ':')
                    return path;
            }

            return string.Empty;
        }

        /// <summary>Mounts the volume on the first free drive letter from D: on.</summary>
        public void AssignLetter()
        {
            uint used = Kernel32Wrapper.GetLogicalDrives();
            for (int letter = 3; letter < 26; letter++)
            {
                if ((used & (1u << letter)) == 0)
                {
                    string mountPoint = (char)('A' + letter) + ":\\";
                    if (!Kernel32Wrapper.SetVolumeMountPoint(mountPoint, DeviceID))
                        throw new IOException("Failed to assign a drive letter to " + DeviceID, System.Runtime.InteropServices.Marshal.GetLastWin32Error());

                    MountPoint = mountPoint;
                    return;
                }
            }

            throw new IOException("No free drive letter for " + DeviceID);
        }
    }

    /// <summary>Facts about the running system: whether it is WinPE, and the volume WinPE booted from.</summary>
    public class SystemInfo
    {
        private const string ControlKey = @"SYSTEM\CurrentControlSet\Control";

        public VolumeInfo BootSourceDrive { get; private set; }

        /// <summary>WinPE marks itself with the MiniNT key.</summary>
        public static bool IsWinPE()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ControlKey + @"\MiniNT"))
            {
                return key != null;
            }
        }

        public static SystemInfo GetSystemInfo()
        {
            string sourceDrive = null;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ControlKey))
            {
                sourceDrive = key?.GetValue("PEBootRamdiskSourceDrive") as string;
            }

            VolumeInfo[] volumes = VolumeInfo.GetVolumes(true);
            return new SystemInfo
            {
                BootSourceDrive = string.IsNullOrEmpty(sourceDrive) || volumes == null ? null
                    : Array.Find(volumes, v => string.Equals(v.MountPoint, sourceDrive.Substring(0, 1) + ":\\", StringComparison.OrdinalIgnoreCase))
            };
        }
    }

    /// <summary>Raw reads (and writes) of a volume by byte offset; offsets and sizes must be sector aligned.</summary>
    public class DiskStream : FileStream
    {
        public DiskStream(string deviceID, FileAccess access, FileShare share)
            : base(Open(deviceID, access, share), access, 1)
        {
        }

        private static SafeFileHandle Open(string deviceID, FileAccess access, FileShare share)
        {
            uint desired = ((access & FileAccess.Read) != 0 ? (uint)DWAccess.GenericRead : 0)
                | ((access & FileAccess.Write) != 0 ? (uint)DWAccess.GenericWrite : 0);
            SafeFileHandle handle = Kernel32Wrapper.CreateFile(deviceID.TrimEnd('\\'), desired, (uint)share, IntPtr.Zero,
                Kernel32Wrapper.OPEN_EXISTING, 0, IntPtr.Zero);
            if (handle.IsInvalid)
                throw new IOException("Failed to open " + deviceID, System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            return handle;
        }
    }

    public static class SArray
    {
        public static unsafe void Copy(byte[] source, ulong sourceIndex, byte* destination, ulong destinationIndex, ulong count)
        {
            if (sourceIndex + count > (ulong)source.LongLength)
                throw new ArgumentOutOfRangeException("count");

            for (ulong i = 0; i < count; i++)
            {
                destination[destinationIndex + i] = source[sourceIndex + i];
            }
        }
    }
}

namespace Quavilor.Support.IO.Log
{
    public enum LogType
    {
        INFO,
        WARNING,
        BUG,
        DEBUG,
        TRACE,
        ERROR,
        FAULT
    }
}
