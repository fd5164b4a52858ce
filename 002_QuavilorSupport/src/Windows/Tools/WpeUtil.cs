/*
 * Runs wpeutil.exe from the System folder with a 3-minute timeout, passing "Reboot" or "Shutdown"
 * as its only argument.
 */
using System;
using System.IO;

namespace Quavilor.Support.Windows.Tools
{
    public class WpeUtil : CmdToolBase
    {
        private static readonly string DEFAULT_EXEC_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wpeutil.exe");
        private static readonly int TIMEOUT = 180000; //3 mins

        public WpeUtil()
        {
            ExecPath = DEFAULT_EXEC_PATH;
            _timeout = TIMEOUT;
            _output = string.Empty;
        }

        public void Reboot()
        {
            // Each call overwrites _args, so arguments from an earlier call never carry over.
            _args = "Reboot";
            Exec();
        }

        public void Shutdown()
        {
            _args = "Shutdown";
            Exec();
        }
    }
}
