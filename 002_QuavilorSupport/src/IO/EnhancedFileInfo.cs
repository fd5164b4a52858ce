/*
 * Represents one file addressed by a volume-device path and caches its attributes, length and
 * existence, which Refresh loads through Win32 calls. The constructor and the copy and move
 * operations validate paths with the base-class regex helpers. Copy and move also create the
 * target's parent directory first and turn Win32 error codes into .NET exceptions, with
 * ERROR_FILE_CORRUPT raised as FileCorruptedException. The cache is not updated on its own and can
 * lag behind the disk until Refresh runs again. CopyToEx streams through EnhancedFileStream to
 * raise ProgressChanged, and GetFileVersion copies the file to a drive-letter temp location before
 * reading version data.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using Quavilor.Support.NativeWrapper.Win32APIWrapper;

namespace Quavilor.Support.IO
{
    public sealed class EnhancedFileInfo : EnhancedFileSystemInfo
    {
        /// <summary>
        /// Upper limit for the CopyToEx buffer: 1024 * 1024 * 1024 = 1,073,741,824 bytes, which
        /// still fits the int range the constant expression is computed in.
        /// </summary>
        private const ulong MAX_BLOCK_SIZE = 1024 * 1024 * 1024; // 1 Gb

        /// <summary>
        /// Cached from the last Refresh; reset to zero by Delete or when Refresh finds no file.
        /// </summary>
        private FileAttributes _attributes;
        private EnhancedDirectoryInfo _directory;
        private long _length;
        /// <summary>
        /// Parent directory path with a trailing backslash, as produced by GetDirectoryPath; it
        /// stays empty until the constructor's Refresh runs.
        /// </summary>
        private string _directoryName = string.Empty;

        /// <summary>
        /// OriginalPath keeps the argument exactly as given, even null, since it is assigned before
        /// the null check. Only spaces are trimmed. The path must then pass IsValidFilePath and
        /// must not be a bare volume root. A missing file is not an error: Refresh just leaves
        /// Exists false.
        /// </summary>
        public EnhancedFileInfo(string path)
        {
            OriginalPath = path;

            if (path == null)
            {
                throw new ArgumentNullException("path can not be null");
            }

            path = path?.Trim(new char[] { ' ' });

            if (!IsValidFilePath(path))
            {
                throw new ArgumentException("path is invalid");
            }

            if (IsRootPath(path))
            {
                throw new ArgumentException("path is invalid");
            }

            _fullName = path;

            Refresh();
        }

        /// <summary>
        /// The getter returns the cached value. The setter calls the native SetFileAttributes only
        /// when the new value differs from the cache, so assigning the same flags again does
        /// nothing.
        /// </summary>
        public override FileAttributes Attributes
        {
            get
            {
                return _attributes;
            }
            set
            {
                if (value != _attributes)
                {
                    SetAttributes(value);
                }
            }
        }

        public EnhancedDirectoryInfo Directory
        {
            get
            {
                return _directory;
            }
        }

        public string DirectoryName
        {
            get
            {
                return _directoryName;
            }
        }

        /// <summary>
        /// Read from the cached attributes, so it reflects the file as of the last Refresh.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                if ((_attributes &
                    FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    return true;
                }

                return false;
            }

            set
            {
                SetReadOnly(value);
            }
        }

        public long Length
        {
            get
            {
                return _length;
            }
        }

        #region methods
        public EnhancedFileInfo CopyTo(string path)
        {
            return CopyTo(path,
                          false);
        }

        /// <summary>
        /// Trimming happens before the null check, which the null-conditional operator makes
        /// possible. The destination's parent directory is created first. A FileCorruptedException
        /// from that step passes through unchanged, and any other failure is wrapped in
        /// IOException. This object keeps describing the source.
        /// </summary>
        public EnhancedFileInfo CopyTo(string path,
                                       bool overwrite)
        {
            path = path?.Trim(new char[] { ' ' });

            if (path == null)
            {
                throw new ArgumentNullException("path",
                                                "This argument cannot be null");
            }

            if (!IsValidFilePath(path))
            {
                throw new ArgumentException("Invalid path",
                                            "path");
            }

            try
            {
                EnhancedDirectoryInfo dir = new EnhancedDirectoryInfo(GetDirectoryPath(path));
                dir.Create();
            }
            catch (FileCorruptedException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new IOException("Failed to create file directory",
                                      e);
            }

            // CopyFile's third argument means fail-if-exists, hence the negation. With overwrite
            // false, an existing target fails with ERROR_FILE_EXISTS, reported as IOException.
            if (!Kernel32Wrapper.CopyFile(_fullName,
                                          path,
                                          !overwrite))
            {
                WinError eWinError = (WinError)Marshal.GetLastWin32Error();

                switch (eWinError)
                {
                    case WinError.ERROR_FILE_NOT_FOUND:
                        throw new FileNotFoundException("File not found",
                                                        _fullName);

                    case WinError.ERROR_ACCESS_DENIED:
                        throw new SecurityException("Access denied");

                    case WinError.ERROR_ALREADY_EXISTS:
                    case WinError.ERROR_FILE_EXISTS:
                        throw new IOException("File already exists");

                    case WinError.ERROR_FILE_CORRUPT:
                        throw new FileCorruptedException("File is corrupted");

                    default:
                        throw new IOException(
                            "Failed to copy file with error code " + eWinError);

                }

            }

            // The returned object is built fresh, so its Refresh reads the copied file's
            // attributes and length.
            return new EnhancedFileInfo(path);
        }

        public EnhancedFileInfo CopyToEx(string path)
        {
            return CopyToEx(path,
                            false);
        }

        /// <summary>
        /// Uses the same validation and directory step as CopyTo, but the data goes through two
        /// EnhancedFileStreams so ProgressChanged can be raised. The source is opened shared for
        /// reading. The destination is opened exclusively: Create replaces an existing file and
        /// CreateNew fails on one.
        /// </summary>
        public EnhancedFileInfo CopyToEx(string path,
                                         bool overwrite)
        {
            path = path?.Trim(new char[] { ' ' });

            if (path == null)
            {
                throw new ArgumentNullException("path",
                                                "This argument cannot be null");
            }

            if (!IsValidFilePath(path))
            {
                throw new ArgumentException("Invalid path",
                                            "path");
            }

            try
            {
                EnhancedDirectoryInfo dir = new EnhancedDirectoryInfo(GetDirectoryPath(path));
                dir.Create();
            }
            catch (FileCorruptedException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new IOException("Failed to create file directory",
                                      e);
            }

            EnhancedFileStream srcFile = new EnhancedFileStream(_fullName,
                                                                FileMode.Open,
                                                                FileAccess.Read,
                                                                FileShare.Read);

            EnhancedFileStream dstFile = null;

            try
            {
                if (overwrite)
                {
                    dstFile = new EnhancedFileStream(path,
                                                  FileMode.Create,
                                                  FileAccess.ReadWrite,
                                                  FileShare.None);
                }
                else
                {
                    dstFile = new EnhancedFileStream(path,
                                                  FileMode.CreateNew,
                                                  FileAccess.ReadWrite,
                                                  FileShare.None);
                }

                // Aims at about a hundred reads. A 1,000,000-byte file uses 10,000-byte blocks. A
                // 50-byte file gives 0 and falls back to one 50-byte block. Anything above 100 GiB
                // is capped at MAX_BLOCK_SIZE.
                ulong blockSize = (ulong)srcFile.Length / 100;

                if (blockSize == 0)
                {
                    blockSize = (ulong)srcFile.Length;
                }

                if (blockSize > MAX_BLOCK_SIZE)
                {
                    blockSize = MAX_BLOCK_SIZE;
                }


                byte[] buffer = new byte[blockSize];
                int bytesRead = 0;
                ulong totalBytesRead = 0;
                double percentComplete = 0;

                do
                {
                    // The loop stops only after a read returns 0 at end of file, so that last pass
                    // writes zero bytes.
                    bytesRead = srcFile.Read(buffer, 0, buffer.Length);
                    dstFile.Write(buffer, 0, bytesRead);
                    totalBytesRead += (ulong)bytesRead;

                    if (ProgressChanged != null)
                    {
                        // srcFile.Length asks the OS for the size on every pass rather than using
                        // a stored value.
                        double currentPercent = (double)totalBytesRead / (double)srcFile.Length * 100;

                        // An event fires only when the percentage rose by more than one point
                        // since the last event. With blocks of exactly 1%, a one-point rise does
                        // not qualify, so events come roughly every second block.
                        if (currentPercent - percentComplete > 1)
                        {
                            percentComplete = currentPercent;
                            ProgressChanged(this,
                                            new FileCopyProgressChangedEventArgs(currentPercent,
                                                                                 totalBytesRead));
                        }
                    }

                } while (bytesRead > 0);

                // A closing 100% event is always raised for subscribers, even if the loop already
                // reported a value close to it.
                if (ProgressChanged != null)
                {
                    ProgressChanged(this,
                                    new FileCopyProgressChangedEventArgs(100,
                                                                         totalBytesRead));
                }
            }
            finally
            {
                // Both streams are closed even when copying throws, and a partly written
                // destination file stays on disk.
                srcFile.Dispose();
                dstFile?.Dispose();
            }

            return new EnhancedFileInfo(path);
        }

        /// <summary>
        /// Refreshes first so _directory is current, creates the parent directory if it is missing,
        /// then creates the file with CreateNew. An existing file is accepted silently, so this
        /// call never truncates. The temporary handle is then closed, the cache refreshed, and the
        /// file reopened as an exclusive read-write stream that the caller must dispose.
        /// </summary>
        public EnhancedFileStream Create()
        {
            Refresh();
            if (!_directory.Exists)
            {
                _directory.Create();
            }

            WinError eWinError = 0;

            uint dwDesiredAccess = (uint)DWAccess.GenericRead;
            uint fileShare = (uint)DWShareMode.ShareRead |
                             (uint)DWShareMode.ShareWrite;

            IntPtr pSecurity = IntPtr.Zero;

            uint mode = (uint)DWCreationDisposition.CreateNew;

            uint dwFlagsAndAttributes = 0;
            IntPtr hTemplate = IntPtr.Zero;

            SafeFileHandle fileHandle = Kernel32Wrapper.CreateFile(_fullName,
                                                                   dwDesiredAccess,
                                                                   fileShare,
                                                                   pSecurity,
                                                                   mode,
                                                                   dwFlagsAndAttributes,
                                                                   hTemplate);

            if (fileHandle.IsInvalid)
            {
                eWinError = (WinError)Marshal.GetLastWin32Error();

                switch (eWinError)
                {
                    // Not an error here: the existing file is left as it is and opened below.
                    case WinError.ERROR_FILE_EXISTS:
                    case WinError.ERROR_ALREADY_EXISTS:
                        break;

                    case WinError.ERROR_FILE_CORRUPT:
                        throw new FileCorruptedException("Failed to create file \"" +
                                                         _fullName + "\"" +
                                               " with error code " +
                                               eWinError);

                    default:
                        throw new IOException("Failed to create file \"" +
                                              _fullName + "\"" +
                                              " with error code " +
                                              eWinError);

                }
            }

            // On the existing-file path this handle is invalid, and disposing an invalid
            // SafeFileHandle releases nothing.
            fileHandle.Dispose();
            Refresh();

            return new EnhancedFileStream(_fullName,
                                          FileMode.Open,
                                          FileAccess.ReadWrite,
                                          FileShare.None);
        }

        /// <summary>
        /// A file that is already gone counts as deleted. In both cases the cached attributes,
        /// existence and length are cleared. Name and FullName stay, so Create can still make the
        /// file again at the same path.
        /// </summary>
        public override void Delete()
        {
            if (!Kernel32Wrapper.DeleteFile(_fullName))
            {
                WinError eWinError = (WinError)Marshal.GetLastWin32Error();
                switch (eWinError)
                {
                    case WinError.ERROR_FILE_NOT_FOUND:
                        break;

                    case WinError.ERROR_ACCESS_DENIED:
                        throw new SecurityException("Access denied");

                    case WinError.ERROR_FILE_CORRUPT:
                        throw new FileCorruptedException("File is corrupted");

                    default:
                        throw new IOException(
                            "Failed to delete file with error code " +
                            eWinError);
                }
            }

            _attributes = (FileAttributes)0;
            _exists = false;
            _length = 0;
        }

        /// <summary>
        /// Copy followed by delete, not a rename. It never overwrites an existing target, and a
        /// source that cannot be deleted fails the move as Delete does. Afterwards this object
        /// describes the new path.
        /// </summary>
        public void MoveTo(string path)
        {
            path = path?.Trim(new char[] { ' ' });

            if (path == null)
            {
                throw new ArgumentNullException("path",
                                                "This argument cannot be null");
            }

            if (!IsValidFilePath(path))
            {
                throw new ArgumentException("Invalid path",
                                            "path");
            }

            try
            {
                EnhancedDirectoryInfo dir = new EnhancedDirectoryInfo(GetDirectoryPath(path));
                dir.Create();
            }
            catch (FileCorruptedException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new IOException("Failed to create file directory",
                                      e);
            }

            // Passing true makes CopyFile fail if the target exists, so a move never replaces a
            // file.
            if (!Kernel32Wrapper.CopyFile(_fullName,
                                          path,
                                          true))
            {
                WinError eWinError = (WinError)Marshal.GetLastWin32Error();

                switch (eWinError)
                {
                    case WinError.ERROR_FILE_NOT_FOUND:
                        throw new FileNotFoundException("File not found",
                                                        _fullName);

                    case WinError.ERROR_ACCESS_DENIED:
                        throw new SecurityException("Access denied");

                    case WinError.ERROR_ALREADY_EXISTS:
                    case WinError.ERROR_FILE_EXISTS:
                        throw new IOException("File already exists");

                    case WinError.ERROR_FILE_CORRUPT:
                        throw new FileCorruptedException("File is corrupted");

                    default:
                        throw new IOException(
                            "Failed to move file with error code " + eWinError);

                }

            }

            // Runs only after the copy succeeded. If Delete throws, the copy already sits at the
            // target while this object still points at the source, because the path is switched
            // only afterwards.
            Delete();
            _fullName = path;

            Refresh();
        }

        /// <summary>
        /// Loads the cache by opening the file with CreateFile for read, so it needs read access.
        /// It tolerates only ERROR_FILE_NOT_FOUND and leaves _attributes untouched in that case.
        /// Length comes from GetFileSizeEx and attributes from a separate GetFileAttributes call.
        /// The handle is closed on every exit after a successful open.
        /// </summary>
        public void RefreshOld()
        {
            WinError eWinError = WinError.ERROR_SUCCESS;

            _name = GetFileName(_fullName);
            _directoryName = GetDirectoryPath(_fullName);
            _directory = new EnhancedDirectoryInfo(_directoryName);

            SafeFileHandle fileHandle = Kernel32Wrapper.CreateFile(_fullName,
                                        (uint)DWAccess.GenericRead,
                                        (uint)DWShareMode.ShareRead | (uint)DWShareMode.ShareWrite,
                                        IntPtr.Zero,
                                        (uint)DWCreationDisposition.OpenExisting,
                                        0,
                                        IntPtr.Zero);

            if (fileHandle.IsInvalid)
            {
                eWinError = (WinError)Marshal.GetLastWin32Error();
                if (eWinError == WinError.ERROR_FILE_NOT_FOUND)
                {
                    _exists = false;
                    _length = 0;
                    return;
                }
                else if (eWinError == WinError.ERROR_FILE_CORRUPT)
                {
                    throw new FileCorruptedException("Failed to get file information with error code " + eWinError);
                }
                else
                {
                    throw new IOException("Failed to get file information with error code " + eWinError);
                }
            }

            _exists = true;

            if (!Kernel32Wrapper.GetFileSizeEx(fileHandle, out _length))
            {
                eWinError = (WinError)Marshal.GetLastWin32Error();
                fileHandle.Dispose();
                throw new IOException("Failed to get file length information with error code " + eWinError);
            }

            uint attributes = NativeWrapper.Win32APIWrapper.Kernel32Wrapper.GetFileAttributes(_fullName);
            if (attributes == uint.MaxValue) //INVALID_FILE_ATTRIBUTES
            {
                eWinError = (WinError)Marshal.GetLastWin32Error();
                fileHandle.Dispose();
                throw new IOException("Failed to get file attributes information with error code " + eWinError);
            }

            _attributes = (FileAttributes)attributes;

            fileHandle.Dispose();
        }

        /// <summary>
        /// Recomputes Name, DirectoryName and Directory from the path before touching the disk, so
        /// they are right even for a missing file. Metadata comes from FindFirstFile, which reads
        /// the directory entry without opening the file.
        /// </summary>
        public override void Refresh()
        {
            WinError eWinError = WinError.ERROR_SUCCESS;

            _name = GetFileName(_fullName);
            _directoryName = GetDirectoryPath(_fullName);
            _directory = new EnhancedDirectoryInfo(_directoryName);

            Kernel32Wrapper.Win32FindData findData;

            IntPtr hFile = Kernel32Wrapper.FindFirstFile(_fullName,
                                                         out findData);

            if (hFile == Kernel32Wrapper.InvalidHandleValue)
            {
                eWinError = (WinError)Marshal.GetLastWin32Error();

                // ERROR_PATH_NOT_FOUND means the parent directory is missing. Both cases yield a
                // non-existent file with a cleared cache rather than an exception.
                if (eWinError == WinError.ERROR_FILE_NOT_FOUND ||
                    eWinError == WinError.ERROR_PATH_NOT_FOUND)
                {
                    _attributes = (FileAttributes)0;
                    _exists = false;
                    _length = 0;
                    return;
                }
                else if (eWinError == WinError.ERROR_FILE_CORRUPT)
                {
                    throw new FileCorruptedException("Failed to get file information with error " + eWinError);
                }
                else
                {
                    throw new IOException("Failed to get file information with error " + eWinError);
                }
            }

            // IsValidFilePath rejects '*' and '?' after the volume prefix, so the search names a
            // single entry and the handle can be closed right after the first result.
            Kernel32Wrapper.FindClose(hFile);
            hFile = IntPtr.Zero;

            _attributes = (FileAttributes)findData.dwFileAttributes;
            _exists = true;

            // The size arrives as two 32-bit halves, and casting through uint prevents sign
            // extension. Example: high 1 and low 16 give (1 << 32) | 16 = 4,294,967,312.
            _length = (uint)findData.nFileSizeHigh;
            _length <<= 32;
            _length |= (uint)findData.nFileSizeLow;
        }
        #endregion

        #region Private Members
        /// <summary>
        /// The cache is updated only after the native call succeeds, so a failure leaves Attributes
        /// unchanged.
        /// </summary>
        private void SetAttributes(FileAttributes attributes)
        {
            if (!Kernel32Wrapper.SetFileAttributes(_fullName, attributes))
            {
                WinError eWinError = (WinError)Marshal.GetLastWin32Error();
                throw new IOException(
                    "Failed to set file attributes with error code " + eWinError);
            }
            _attributes = attributes;
        }

        /// <summary>
        /// Goes through the Attributes setter, so nothing is written when the bit is already as
        /// requested. For example, clearing it on ReadOnly|Archive leaves Archive.
        /// </summary>
        private void SetReadOnly(bool readOnly)
        {
            if (readOnly)
            {
                Attributes |= FileAttributes.ReadOnly;
            }
            else
            {
                Attributes &= ~FileAttributes.ReadOnly;
            }
        }

        /// <summary>
        /// Cuts the last backslash and everything after it, then puts one backslash back:
        /// "A\dir\f.txt" becomes "A\dir\". A path with no backslash yields an empty string.
        /// </summary>
        private string GetDirectoryPath(string path)
        {
            Regex dirNameRegex = new Regex(@"\\[^\\]*$");

            if (dirNameRegex.Match(path).Success)
            {
                path = dirNameRegex.Replace(path, @"\");
                return path;
            }

            return string.Empty;
        }
        #endregion

        /// <summary>
        /// Reads version data through FileVersionInfo using a drive-letter path. The file is first
        /// copied to a temp location under its device path, then read through the matching mount
        /// point. Under WinPE the copy goes to a rectemp folder on the boot source drive and is
        /// removed afterwards; errors while reading or cleaning up are swallowed, and whatever was
        /// read by then is returned. Otherwise the volume is found by the temp folder's drive
        /// letter, null is returned when none matches, and the temp copy is left in place.
        /// </summary>
        public FileVersionInfo GetFileVersion()
        {
            string tempFile = "tempFile.file";

            if (SystemInfo.IsWinPE())
            {
                VolumeInfo drive = SystemInfo.GetSystemInfo().BootSourceDrive;
                string tempFilePath = System.IO.Path.Combine(drive.DeviceID,
                    "rectemp",
                    tempFile);

                EnhancedFileInfo file = new EnhancedFileInfo(tempFilePath);

                // The same temp file, addressed through the mount point instead of the DeviceID,
                // for FileVersionInfo.
                var realFilePath = file.FullName.Replace(drive.DeviceID, drive.MountPoint);

                // Overwrite is on, so a temp copy left by an earlier call is replaced.
                CopyTo(tempFilePath, true);
                FileVersionInfo fileInfo = null;
                try
                {
                    fileInfo = FileVersionInfo.GetVersionInfo(realFilePath);
                    file.Delete();
                    // Removes the rectemp folder itself once the temp file is gone.
                    file.Directory.Delete();
                }
                catch (Exception)
                {
                }

                return fileInfo;
            }
            else
            {
                string tempDir = Path.GetTempPath();
                var drive = VolumeInfo.GetVolumes(false)
                    .Where(v => !string.IsNullOrEmpty(v.MountPoint))
                    .FirstOrDefault(v => v.MountPoint.ToLower().StartsWith(tempDir.Substring(0, 1).
                    ToLower()));
                if (drive == null)
                {
                    return null;
                }

                // Substring(3) drops a drive prefix such as "C:\", and the rest of the temp folder
                // path is joined under the DeviceID.
                string tempFilePath = Path.Combine(drive.DeviceID,
                    tempDir.Substring(3),
                    tempFile);

                CopyTo(tempFilePath, true);
                // Read back through the drive-letter temp folder, which addresses the same file as
                // tempFilePath.
                return FileVersionInfo.GetVersionInfo(Path.Combine(tempDir, tempFile));
            }
        }

        /// <summary>
        /// Raised only by CopyToEx, with the percentage and the byte count copied so far.
        /// </summary>
        public event FileCopyProgressChangedEventHandler ProgressChanged;
    }
}
