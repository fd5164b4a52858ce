using System;
using System.IO;
using System.Runtime.InteropServices;
using Quavilor.Support.NativeWrapper.Win32APIWrapper;

namespace Quavilor.Support.IO
{
    /// <summary>
    /// A folder on a device path ("\\?\Volume{GUID}\dir\"), which may be the volume root.
    /// </summary>
    public sealed class EnhancedDirectoryInfo : EnhancedFileSystemInfo
    {
        private const uint INVALID_FILE_ATTRIBUTES = 0xFFFFFFFF;

        public EnhancedDirectoryInfo(string path)
        {
            if (path == null)
                throw new ArgumentNullException("path");

            OriginalPath = path;
            _fullName = path.TrimEnd('\\') + "\\";
            _name = GetFileName(_fullName.TrimEnd('\\'));
            Refresh();
        }

        public override FileAttributes Attributes
        {
            get
            {
                return (FileAttributes)Kernel32Wrapper.GetFileAttributes(_fullName);
            }
            set
            {
                if (!Kernel32Wrapper.SetFileAttributes(_fullName, value))
                    throw new IOException("Failed to set attributes of " + _fullName, Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Creates every missing folder of the chain; an existing folder or a volume root is no error.
        /// </summary>
        public void Create()
        {
            if (!IsRootPath(_fullName))
            {
                string root = GetRootDirectory(_fullName);
                string current = root;
                foreach (string part in _fullName.Substring(root.Length).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    current += part + "\\";
                    if (!Kernel32Wrapper.CreateDirectory(current, IntPtr.Zero))
                    {
                        var errorCode = (WinError)Marshal.GetLastWin32Error();
                        if (errorCode != WinError.ERROR_ALREADY_EXISTS)
                            throw new IOException("Failed to create directory " + current + " with error code " + errorCode, (int)errorCode);
                    }
                }
            }

            Refresh();
        }

        public override void Delete()
        {
            if (!Kernel32Wrapper.RemoveDirectory(_fullName))
            {
                var errorCode = (WinError)Marshal.GetLastWin32Error();
                throw new IOException("Failed to delete directory " + _fullName + " with error code " + errorCode, (int)errorCode);
            }

            Refresh();
        }

        public override void Refresh()
        {
            uint attributes = Kernel32Wrapper.GetFileAttributes(_fullName);
            _exists = attributes != INVALID_FILE_ATTRIBUTES && ((FileAttributes)attributes & FileAttributes.Directory) != 0;
        }
    }
}
