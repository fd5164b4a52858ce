/*
 * Wraps a raw Win32 file handle in a Stream. The constructor maps FileMode, FileAccess and
 * FileShare to CreateFile flags. Every read, write, seek, length and position query goes straight
 * to the matching kernel32 call with no buffering. Public overrides cast their int and long
 * arguments to unsigned types and delegate to private overloads. Native failures surface through
 * Marshal.ThrowExceptionForHR, except in the constructor, which throws FileCorruptedException or
 * IOException. The stream owns the handle and Dispose releases it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Microsoft.Win32.SafeHandles;
using Quavilor.Support.NativeWrapper.Win32APIWrapper;

namespace Quavilor.Support.IO
{
    public class EnhancedFileStream : Stream
    {
        /// <summary>
        /// Null after Dispose; every native call goes through this handle.
        /// </summary>
        private SafeFileHandle _fileHandle;
        /// <summary>
        /// The access requested at construction; CanRead and CanWrite are derived from it.
        /// </summary>
        private FileAccess _fileAccess;


        /// <summary>
        /// Opens or creates the file through CreateFile with no security attributes, flags or
        /// template. ERROR_FILE_CORRUPT becomes FileCorruptedException and any other failure
        /// IOException, so a constructed stream always holds a valid handle.
        /// </summary>
        public EnhancedFileStream(string path,
                                  FileMode mode,
                                  FileAccess access,
                                  FileShare share)
        {
            WinError eWinError = WinError.ERROR_SUCCESS;

            _fileHandle = Kernel32Wrapper.CreateFile(path,
                                                     GetFileAccess(access),
                                                     GetFileShare(share),
                                                     IntPtr.Zero,
                                                     GetFileMode(mode),
                                                     0,
                                                     IntPtr.Zero);

            if (_fileHandle.IsInvalid)
            {
                eWinError = (WinError)Marshal.GetLastWin32Error();

                if (eWinError == WinError.ERROR_FILE_CORRUPT)
                {
                    throw new FileCorruptedException("Failed to open/create the file because of corruption: " + eWinError);
                }

                throw new IOException("Failed to open file with error code " + eWinError);
            }

            _fileAccess = access;
        }


        #region Properties
        /// <summary>
        /// Decided from the requested access only, not from whether the handle is still open.
        /// </summary>
        public override bool CanRead
        {
            get
            {
                if (_fileAccess != FileAccess.Read &&
                    _fileAccess != FileAccess.ReadWrite)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        public override bool CanSeek
        {
            get
            {
                return true;
            }
        }

        public override bool CanWrite
        {
            get
            {
                if (_fileAccess != FileAccess.Write &&
                    _fileAccess != FileAccess.ReadWrite)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Queried from the OS on each call, so it reflects writes at once.
        /// </summary>
        public override long Length
        {
            get
            {
                long size = 0;
                if(!Kernel32Wrapper.GetFileSizeEx(_fileHandle, out size))
                {
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }

                return size;


            }
        }

        public override long Position
        {
            get
            {
                ulong positionLow = 0;
                // Moving by 0 relative to the current position (origin 1) returns the current
                // pointer without changing it.
                if (!Kernel32Wrapper.SetFilePointerEx(_fileHandle, 0, out positionLow, 1))
                {
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }

                return (long)positionLow;
            }
            set
            {
                // Positions up to Length are accepted here, so a write can append; Seek has no
                // such check.
                if (value > Length)
                {
                    throw new EndOfStreamException("Cannot set position beyond the end of the disk.");
                }

                ulong newLowPosition = 0;
                // Origin 0 positions the pointer from the start of the file.
                if (!Kernel32Wrapper.SetFilePointerEx(_fileHandle, (ulong)value, out newLowPosition, 0))
                {
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Nulling the handle makes a second Dispose do nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_fileHandle != null)
            {
                _fileHandle.Dispose();
                _fileHandle = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Pushes OS buffers to disk; a disposed stream throws InvalidOperationException instead.
        /// </summary>
        public override void Flush()
        {
            if (_fileHandle != null &&
                !_fileHandle.IsInvalid &&
                !_fileHandle.IsClosed)
            {
                if (!Kernel32Wrapper.FlushFileBuffers(_fileHandle))
                {
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }
                return;
            }

            throw new InvalidOperationException("The file stream is closed");
        }

        /// <summary>
        /// Returns the count actually read, which is 0 at end of file; CopyToEx relies on this to
        /// end its loop.
        /// </summary>
        public override int Read(byte[] buffer,
                                 int offset,
                                 int count)
        {
            return (int)this.Read(buffer,
                                  (uint)offset,
                                  (uint)count);
        }

        /// <summary>
        /// SeekOrigin Begin, Current and End are 0, 1 and 2, the same numbers SetFilePointerEx
        /// uses, so the cast passes the origin through directly. The result is the new absolute
        /// position.
        /// </summary>
        public override long Seek(long offset,
                                  SeekOrigin origin)
        {
            return (long)Seek((ulong)offset,
                              (uint)origin);
        }

        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }

        public override void Write(byte[] buffer,
                                   int offset,
                                   int count)
        {
            Write(buffer,
                  (uint)offset,
                  (uint)count);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Builds the CreateFile access mask. ReadWrite matches all three tests and ends as
        /// GenericRead | GenericWrite, while Read alone gives only GenericRead.
        /// </summary>
        private uint GetFileAccess(FileAccess access)
        {
            uint dwAccess = 0;
            if ((access & FileAccess.Read) == FileAccess.Read)
            {
                dwAccess |= (uint)DWAccess.GenericRead;
            }
            if ((access & FileAccess.ReadWrite) == FileAccess.ReadWrite)
            {
                dwAccess |= (uint)DWAccess.GenericRead |
                            (uint)DWAccess.GenericWrite;
            }

            if ((access & FileAccess.Write) == FileAccess.Write)
            {
                dwAccess |= (uint)DWAccess.GenericWrite;
            }

            return dwAccess;
        }

        /// <summary>
        /// Builds the CreateFile share mask. Read | Delete gives ShareRead | ShareDelete, while
        /// Inheritable throws NotImplementedException before any handle is opened.
        /// </summary>
        private uint GetFileShare(FileShare share)
        {
            uint shareMode = 0;

            if ((share & FileShare.Delete) == FileShare.Delete)
            {
                shareMode |= (uint)DWShareMode.ShareDelete;
            }

            if ((share & FileShare.Inheritable) == FileShare.Inheritable)
            {
                throw new NotImplementedException();
            }

            if ((share & FileShare.None) == FileShare.None)
            {
                shareMode |= 0;
            }

            if ((share & FileShare.Read) == FileShare.Read)
            {
                shareMode |= (uint)DWShareMode.ShareRead;
            }

            if ((share & FileShare.ReadWrite) == FileShare.ReadWrite)
            {
                shareMode |= (uint)DWShareMode.ShareRead |
                             (uint)DWShareMode.ShareWrite;
            }

            if ((share & FileShare.Write) == FileShare.Write)
            {
                shareMode |= (uint)DWShareMode.ShareWrite;
            }

            return shareMode;
        }

        /// <summary>
        /// Maps FileMode to creation dispositions: Create to CreateAlways, CreateNew to CreateNew,
        /// Open to OpenExisting, OpenOrCreate to OpenAlways and Truncate to TruncateExisting.
        /// Append throws, and a value outside the enum leaves 0.
        /// </summary>
        private uint GetFileMode(FileMode mode)
        {
            uint creationDisposition = 0;

            switch (mode)
            {
                case FileMode.Append:
                    throw new NotImplementedException();

                case FileMode.Create:
                    creationDisposition = (uint)DWCreationDisposition.CreateAlways;
                    break;

                case FileMode.CreateNew:
                    creationDisposition = (uint)DWCreationDisposition.CreateNew;
                    break;

                case FileMode.Open:
                    creationDisposition = (uint)DWCreationDisposition.OpenExisting;
                    break;

                case FileMode.OpenOrCreate:
                    creationDisposition = (uint)DWCreationDisposition.OpenAlways;
                    break;

                case FileMode.Truncate:
                    creationDisposition = (uint)DWCreationDisposition.TruncateExisting;
                    break;
            }

            return creationDisposition;
        }

        /// <summary>
        /// Pins the buffer with fixed so ReadFile can fill it starting at offset. The null
        /// overlapped pointer makes the call synchronous, and the count the OS reports is returned.
        /// </summary>
        private uint Read(byte[] buffer,
                          uint offset,
                          uint count)
        {
            unsafe
            {
                uint bytesRead = 0;
                fixed (byte* p = buffer)
                {
                    if (!Kernel32Wrapper.ReadFile(_fileHandle,
                                                  p + offset,
                                                  count,
                                                  &bytesRead,
                                                  IntPtr.Zero))
                    {
                        Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                    }
                }

                return bytesRead;
            }
        }

        /// <summary>
        /// Returns the new absolute position reported by SetFilePointerEx.
        /// </summary>
        private ulong Seek(ulong offset,
                           uint origin)
        {
            ulong newPosition = 0;
            if (!Kernel32Wrapper.SetFilePointerEx(_fileHandle,
                                                  offset,
                                                  out newPosition,
                                                  origin))
            {
                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
            }
            return newPosition;
        }

        /// <summary>
        /// Pins the buffer and writes count bytes from offset synchronously; a failed call throws
        /// through ThrowExceptionForHR.
        /// </summary>
        private void Write(byte[] buffer,
                           uint offset,
                           uint count)
        {
            unsafe
            {
                uint writtenBytes = 0;
                fixed (byte* p = buffer)
                {
                    if (!Kernel32Wrapper.WriteFile(_fileHandle,
                                               p + offset,
                                               count,
                                               &writtenBytes,
                                               IntPtr.Zero))
                    {
                        Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                    }
                }
            }
        }
        #endregion
    }
}
