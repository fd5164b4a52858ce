/*
 * Wraps one open WIM file handle from the native imaging API and runs image operations on it. The
 * constructor creates the file's folder if needed, opens or creates the file, and registers
 * MessageCallback for that handle. ApplyImage, CaptureImage and DeleteImage then work through the
 * handle, while MountImage and UnmountImage pass the file path instead. During native operations,
 * MessageCallback turns progress, process and compress messages into WIMProgress and WIMProcess
 * events, skips files listed through SetFilesToIgnore, and stops the operation after Abort or on
 * an error message. Dispose closes the file handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Quavilor.Support.IO;
using Quavilor.Support.NativeWrapper.Win32APIWrapper;
using static Quavilor.Support.NativeWrapper.Win32APIWrapper.Kernel32Wrapper;
using static Quavilor.Support.NativeWrapper.Win32APIWrapper.WimgapiWrapper;

namespace Quavilor.Support.WIMImageManagement
{
    public class WIMImage : IDisposable
    {
        private EnhancedFileInfo _imageFileInfo;
        /// <summary>
        /// Starts as the invalid value so Dispose can tell whether a handle is open.
        /// </summary>
        private IntPtr _wimHandle = InvalidHandleValue;
        private IntPtr _callbackData = IntPtr.Zero;
        /// <summary>
        /// Kept in a field so the delegate handed to native code stays referenced while the handle
        /// can still call it.
        /// </summary>
        private MessageCallback _messageCallback;
        private bool _abort = false;
        /// <summary>
        /// Keys are compared with lower-cased paths, so only lower-case keys can match; the values
        /// are never read.
        /// </summary>
        private IDictionary<string, string> _filesToIgnore;

        public WIMImage(string imageFilePath, WIMFileAccess fileAccess, WIMFileCreationDisposition fileCreationDisposition, WIMFlags flags, WIMCompressionType compressionType)
        {
            if (imageFilePath == null)
                throw new ArgumentNullException("imageFilePath", "Argument cannot be null");

            _imageFileInfo = new EnhancedFileInfo(imageFilePath);
            if (!_imageFileInfo.Directory.Exists)
                _imageFileInfo.Directory.Create();

            // Receives the disposition reported by WimCreateFile; it is not used afterwards.
            uint disposition = 0;
            _wimHandle = WimgapiWrapper.WimCreateFile(imageFilePath,
                                                      Convert.ToUInt32(fileAccess),
                                                      Convert.ToUInt32(fileCreationDisposition),
                                                      Convert.ToUInt32(flags),
                                                      Convert.ToUInt32(compressionType),
                                                      ref disposition);

            // Failure is accepted in either form, as an invalid or a null handle.
            if (_wimHandle == InvalidHandleValue || _wimHandle == NullHandleValue)
            {
                var errorCode = (WinError)Marshal.GetLastWin32Error();
                throw new IOException("Failed to open image file " + imageFilePath + " with error code " + errorCode, (int)errorCode);
            }

            _messageCallback = new MessageCallback(this.MessageCallback);
            if (WimgapiWrapper.WimRegisterMessageCallback(_wimHandle, _messageCallback, _callbackData) == uint.MaxValue)
            {
                var errorCode = (WinError)Marshal.GetLastWin32Error();
                // The constructor throws next, so Dispose will not run; the handle is closed here
                // so the file does not stay open.
                WimgapiWrapper.WimCloseHandle(_wimHandle);

                throw new IOException("Failed to register callback function with error code " + errorCode, (int)errorCode);
            }

            _filesToIgnore = new Dictionary<string, string>();
        }

        public uint ImageCount
        {
            get
            {
                return Convert.ToUInt32(WimgapiWrapper.WimGetImageCount(_wimHandle));
            }
        }

        public void ApplyImage(string applyDirPath, uint index, WIMFlags applyFlags)
        {
            // Picks the first volume whose DeviceID is a prefix of applyDirPath.
            var targetVolume = VolumeInfo.GetVolumes(false)
                                         .FirstOrDefault(v => applyDirPath.StartsWith(v.DeviceID));

            if (targetVolume == null)
                throw new Exception("Failed to get target volume info");

            if (string.IsNullOrEmpty(targetVolume.MountPoint))
                targetVolume.AssignLetter();

            // Queried again so targetVolume reflects the volume's state after AssignLetter.
            targetVolume = VolumeInfo.GetVolumes(false)
                                     .FirstOrDefault(v => applyDirPath.StartsWith(v.DeviceID));

            EnhancedDirectoryInfo applyDirInfo = new EnhancedDirectoryInfo(applyDirPath);
            if (!applyDirInfo.Exists)
                throw new DirectoryNotFoundException();

            // Temporary files are written to the target volume's mount point. The image is applied
            // to applyDirPath in its drive-letter form.
            if (!WimgapiWrapper.WimSetTemporaryPath(_wimHandle, targetVolume.MountPoint))
            {
                var errorCode = (WinError)Marshal.GetLastWin32Error();
                throw new IOException("Failed to set the image temporary path with error code " + errorCode, (int)errorCode);
            }

            var imageHandle = WimgapiWrapper.WimLoadImage(_wimHandle, index);
            if (imageHandle == InvalidHandleValue || imageHandle == NullHandleValue)
            {
                var errorCode = (WinError)Marshal.GetLastWin32Error();
                throw new IOException("Failed to load image with error code " + errorCode, (int)errorCode);
            }

            // Replaces the DeviceID prefix of applyDirPath with the mount point. For example, the
            // DeviceID followed by "Windows", with mount point "D:\", becomes "D:\Windows".
            if (!WimgapiWrapper.WimApplyImage(imageHandle, Path.Combine(targetVolume.MountPoint, applyDirPath.Substring(targetVolume.DeviceID.Length)), Convert.ToUInt32(applyFlags)))
            {
                // The error code is read before WimCloseHandle so the close call cannot overwrite
                // it.
                uint errorCode = (uint)Marshal.GetLastWin32Error();
                WimgapiWrapper.WimCloseHandle(imageHandle);
                throw new IOException("Failed to apply image with error code " + errorCode, (int)errorCode);
            }

            WimgapiWrapper.WimCloseHandle(imageHandle);

            // Keeps this instance, and with it the callback delegate, reachable until the native
            // call has returned.
            GC.KeepAlive(this);
        }

        public void CaptureImage(string captureDirPath, WIMFlags captureFlags)
        {
            // Captures captureDirPath as an image in the file; the returned handle only needs
            // closing.
            var imageHandle = WimgapiWrapper.WimCaptureImage(_wimHandle, captureDirPath, Convert.ToUInt32(captureFlags));
            if (imageHandle == InvalidHandleValue || imageHandle == NullHandleValue)
            {
                var errorCode = (WinError)Marshal.GetLastWin32Error();
                throw new IOException("Failed to capture image with error code " + errorCode, (int)errorCode);
            }

            if (!WimgapiWrapper.WimCloseHandle(imageHandle))
            {
                var errorCode = (WinError)Marshal.GetLastWin32Error();
                throw new IOException("Failed to close the image handle with error code " + errorCode, (int)errorCode);
            }

            GC.KeepAlive(this);
        }

        public void DeleteImage(uint imageIndex)
        {
            // Image indices start at 1, so 0 and any index above ImageCount are rejected before
            // the native call.
            if (imageIndex == 0 || imageIndex > ImageCount)
                throw new InvalidOperationException("Invalid image index: " + imageIndex);

            if (!WimgapiWrapper.WimDeleteImage(_wimHandle, imageIndex))
                throw new InvalidOperationException("Failed to delete image index " + imageIndex + " from image file " + _imageFileInfo.FullName + " with error code " + Marshal.GetLastWin32Error());

            GC.KeepAlive(this);
        }

        public void MountImage(string mountPath, uint imageIndex, string tempPath)
        {
            if (!Directory.Exists(mountPath))
                throw new DirectoryNotFoundException(mountPath);

            // Only indices above ImageCount are rejected here; mounting uses the file path, not
            // _wimHandle.
            if (imageIndex > ImageCount)
                throw new InvalidOperationException("Invalid image index: " + imageIndex);

            if (!WimgapiWrapper.WimMountImage(mountPath, _imageFileInfo.FullName, imageIndex, tempPath))
                throw new InvalidOperationException("Failed to mount image index " + imageIndex + " of image file " + _imageFileInfo.FullName + " with error code " + Marshal.GetLastWin32Error());

            GC.KeepAlive(this);
        }

        public string GetImageInformation()
        {
            IntPtr ppInfo = IntPtr.Zero;
            IntPtr sizePtr = IntPtr.Zero;

            WimgapiWrapper.WimGetImageInformation(_wimHandle, out ppInfo, out sizePtr);
            // Reads the information as a null-terminated UTF-16 string; the returned size is not
            // used.
            return Marshal.PtrToStringUni(ppInfo);
        }

        public void UnmountImage(string mountPath, uint imageIndex, bool commitChanges)
        {
            if (!Directory.Exists(mountPath))
                throw new DirectoryNotFoundException(mountPath);

            if (imageIndex > ImageCount)
                throw new InvalidOperationException("Invalid image index: " + imageIndex);

            if (!WimgapiWrapper.WimUnmountImage(mountPath, _imageFileInfo.FullName, imageIndex, commitChanges))
                throw new InvalidOperationException("Failed to unmount image index " + imageIndex + " of image file " + _imageFileInfo.FullName + " with error code " + Marshal.GetLastWin32Error());

            GC.KeepAlive(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_wimHandle != InvalidHandleValue)
                {
                    WimgapiWrapper.WimCloseHandle(_wimHandle);
                    // Reset after closing so a second Dispose call does nothing.
                    _wimHandle = InvalidHandleValue;
                }
            }
            GC.KeepAlive(this);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Abort()
        {
            // Read only when a WIM_MSG_PROCESS message arrives. The flag stays set for the life of
            // the instance, so later operations also stop at their first processed file.
            _abort = true;
        }

        /// <summary>
        /// WIM Image message callback function
        /// </summary>
        /// <param name="messageId">Message ID</param> 
        /// <param name="wParam">Message dependent</param>
        /// <param name="lParam">Message dependent</param>
        /// <param name="UserData">User defined callback environment</param>
        /// <returns>0 to continue, uint.MaxValue to abort</returns>
        private uint MessageCallback(uint messageId, IntPtr wParam, IntPtr lParam, IntPtr UserData)
        {
            uint messageResult = 0;
            WimMessages message = (WimMessages)messageId;

            switch (message)
            {
                case WimMessages.WIM_MSG_PROGRESS:
                    // Only the low byte of wParam is kept as the percentage.
                    byte percentage = (byte)wParam.ToInt64();
                    if (WIMProgress != null)
                        WIMProgress.Invoke(this, new WIMProgressEventArgs(percentage, (ulong)(lParam.ToInt64() / 1000)));
                    break;
                case WimMessages.WIM_MSG_PROCESS:
                    // Lower-cased before the ignore lookup and before being passed to handlers.
                    string file = Marshal.PtrToStringUni(wParam).ToLower();

                    if (_filesToIgnore.ContainsKey(file))
                    {
                        var fileIgnore = new byte[1];
                        // Writes a zero byte to where lParam points, clearing the low byte of that
                        // value so the native operation skips this file.
                        Marshal.Copy(fileIgnore, 0, lParam, fileIgnore.Length);
                    }

                    // Handlers are told about ignored files too.
                    if (WIMProcess != null)
                        WIMProcess.Invoke(this, new WIMProcessEventArgs(file));

                    if (_abort)
                        messageResult = uint.MaxValue;
                    break;

                case WimMessages.WIM_MSG_COMPRESS:
                    // Compress messages raise WIMProcess but bypass both the ignore list and the
                    // Abort check.
                    string fileName = Marshal.PtrToStringUni(wParam).ToLower();

                    if (WIMProcess != null)
                        WIMProcess.Invoke(this, new WIMProcessEventArgs(fileName));
                    break;

                case WimMessages.WIM_MSG_ERROR:
                    // Any error message makes the callback return uint.MaxValue.
                    messageResult = uint.MaxValue;
                    break;
            }

            return messageResult;
        }

        public void SetFilesToIgnore(Dictionary<string, string> filesToIgnore)
        {
            // Replaces the current dictionary rather than merging into it; keys must be lower case
            // to match.
            _filesToIgnore = filesToIgnore;
        }

        public event WIMProgressEventHandler WIMProgress;
        public event WIMProcessEventHandler WIMProcess;
    }

    public class WIMImageInfo
    {
        public WIMImageInfo()
        {
        }
    }
}
