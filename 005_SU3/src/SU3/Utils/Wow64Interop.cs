/*
 * Turns WOW64 file system redirection off and on through kernel32, keeping the token needed to
 * restore it in shared static fields.
 */
using System;
using System.Runtime.InteropServices;

namespace SU3.Utils
{
    public static class Wow64Interop
    {
        /// <summary>
        /// This token is filled by Wow64DisableWow64FsRedirection and handed back on revert; only
        /// the latest one is kept.
        /// </summary>
        private static IntPtr _wow64Info = IntPtr.Zero;
        private static bool _wow64RedirectEnabled = true;
        
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);

        /// <summary>
        /// Returns the result of the kernel32 call, and the tracking flag changes only on success.
        /// Redirection state belongs to the calling thread, so each call with false must be matched
        /// by a call with true on the same thread.
        /// </summary>
        public static bool EnableWow64FSRedirection(bool enable)
        {
            bool isRevertOperation = false;

            if (!enable)
            {
                // Setting the flag to false
                if (!_wow64RedirectEnabled)
                {
                    // Revert is called to setup the resetting the Redirection
                    Wow64RevertWow64FsRedirection(_wow64Info);
                }
                // Disable redirection
                isRevertOperation = Wow64DisableWow64FsRedirection(ref _wow64Info);

                if (isRevertOperation)
                {
                    _wow64RedirectEnabled = false;
                }
            }
            else
            {
                // Enable redirection
                isRevertOperation = Wow64RevertWow64FsRedirection(_wow64Info);

                if (isRevertOperation)
                {
                    _wow64RedirectEnabled = true;
                }
            }

            return isRevertOperation;
        }
    }
}
