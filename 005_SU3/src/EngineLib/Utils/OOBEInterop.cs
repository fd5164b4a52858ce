/*
 * Blocks the calling thread while it polls kernel32's OOBEComplete once a second. It returns true
 * once the flag is set, or false after 600 tries.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;

namespace EngineLib.Utils
{
    public static class OOBEInterop
    {
        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = false)]
        private static extern bool OOBEComplete(ref bool bOOBEComplete);

        public static bool CheckOOBE()
        {
            bool bOOBEComplete = false;
            // 10 mins
            for (int i = 0; i < 600; i++)
            {
                // The call's return value is ignored, and only the ref flag decides the loop.
                OOBEComplete(ref bOOBEComplete);
                if (bOOBEComplete) { break; }
                Thread.Sleep(1000);
            }
            return bOOBEComplete;
        }

    }
}
