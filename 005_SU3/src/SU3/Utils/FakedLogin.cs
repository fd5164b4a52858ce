/*
 * Makes the current thread act as the user logged on at the active console session. Start takes
 * that session's user token, duplicates it, and impersonates the duplicate, handing both handles
 * back through ref parameters. End reverts the impersonation and closes those handles. Callers
 * must pass End the flag and handles from Start even when Start returned false, because handles
 * gained before a failing step are still open.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Serilog;

namespace SU3.Utils
{
    /// <summary>
    /// Fake login
    /// </summary>
    internal class FakedLogin
    {
        /// <summary>
        /// Laid out sequentially to match the native structure passed by reference to
        /// DuplicateTokenEx.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            public int Length;

            public IntPtr lpSecurityDescriptor;

            [MarshalAs(UnmanagedType.Bool)]
            public bool bInheritHandle;
        }

        /// <summary>
        /// Passed as the desired access when the user token is duplicated.
        /// </summary>
        public const int GENERIC_ALL_ACCESS = 0x10000000;

        enum LogonType : int
        {
            Interactive = 2,
            Network,
            Batch,
            Service,
            Unlock = 7,
            NetworkClearText,
            NewCredentials
        }

        /// <summary>
        /// Members take the implicit values 0 to 3 in declaration order, and the integer reaches
        /// native code, so the order must not change.
        /// </summary>
        public enum SECURITY_IMPERSONATION_LEVEL : int
        {
            SecurityAnonymous,
            SecurityIdentification,
            SecurityImpersonation,
            SecurityDelegation
        }

        /// <summary>
        /// Numbered from 1, so TokenPrimary is 1 and TokenImpersonation is 2 when cast to int.
        /// </summary>
        public enum TOKEN_TYPE : int
        {
            TokenPrimary = 1,
            TokenImpersonation
        }

        enum LogonProvider : int
        {
            Default = 0, // default for platform (use this!)
            WinNT35,
            WinNT40,     // uses NTLM
            WinNT50      // negotiates Kerb or NTLM
        }
        /// <summary>
        /// Members are numbered implicitly from 0, and that number is what
        /// WTSQuerySessionInformation receives. Inserting or reordering members would change which
        /// information is requested.
        /// </summary>
        public enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType,
            WTSIdleTime,
            WTSLogonTime,
            WTSIncomingBytes,
            WTSOutgoingBytes,
            WTSIncomingFrames,
            WTSOutgoingFrames,
            WTSClientInfo,
            WTSSessionInfo
        }


        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("Wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSQuerySessionInformation(IntPtr hServer, uint sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSQueryUserToken(uint sessionId, out IntPtr Token);
        [DllImport("advapi32.dll", EntryPoint = "DuplicateTokenEx")]
        public static extern bool DuplicateTokenEx(
                        IntPtr ExistingTokenHandle,
                        uint dwDesiredAccess,
                        ref SECURITY_ATTRIBUTES lpThreadAttributes,
                        int TokenType,
                        int ImpersonationLevel,
                        ref IntPtr DuplicateTokenHandle);
        [DllImport("advapi32.DLL")]
        public static extern bool ImpersonateLoggedOnUser(IntPtr hToken);
        [DllImport("advapi32.DLL")]
        public static extern bool RevertToSelf();
        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr hToken);

        /// <summary>
        /// Returns true only when the token query, the duplication and the impersonation all
        /// succeed. The &amp;&amp; chain stops at the first failing call, so hUserToken may already
        /// hold a token while hFakeToken still has the caller's value.
        /// </summary>
        public Boolean Start(ref IntPtr hUserToken, ref IntPtr hFakeToken)
        {
            Boolean bFaked = false;

            try
            {
                uint length = 0;
                IntPtr ptr = IntPtr.Zero;
                WTSQuerySessionInformation(IntPtr.Zero, WTSGetActiveConsoleSessionId(), WTS_INFO_CLASS.WTSUserName, out ptr, out length);
                
                SECURITY_ATTRIBUTES sa = new SECURITY_ATTRIBUTES();
                

                // WTSGetActiveConsoleSessionId is called again here, so the token comes from
                // whichever session is at the console at this moment.
                if (WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out hUserToken) &&
                    DuplicateTokenEx(hUserToken, GENERIC_ALL_ACCESS, ref sa, (int)SECURITY_IMPERSONATION_LEVEL.SecurityIdentification, (int)TOKEN_TYPE.TokenPrimary, ref hFakeToken) &&
                    ImpersonateLoggedOnUser(hFakeToken))
                {
                    bFaked = true;
                }
            }
            catch (Exception e)
            {
                // An exception is logged and Start reports false. Any handle already written to
                // the ref parameters is still returned for End to close.
                var className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                var methodName = MethodBase.GetCurrentMethod().Name;
                Log.Error(className + ">" + methodName + " : " + e.Message);
                Log.Verbose(e.StackTrace);
            }

            return bFaked;

        }

        /// <summary>
        /// Reverts only if Start impersonated, then closes each handle that is not IntPtr.Zero.
        /// Initialising both handles to IntPtr.Zero before Start lets End skip the ones that were
        /// never filled.
        /// </summary>
        public void End(Boolean bFaked, IntPtr hUserToken, IntPtr hFakeToken)
        {
            if (bFaked != false)
            {
                RevertToSelf();
            }

            if (hUserToken != IntPtr.Zero)
            {
                CloseHandle(hUserToken);
            }

            if (hFakeToken != IntPtr.Zero)
            {
                CloseHandle(hFakeToken);
            }
        }

    }
}
