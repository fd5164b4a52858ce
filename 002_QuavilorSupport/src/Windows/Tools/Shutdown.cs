/*
 * Points the inherited command-tool runner at shutdown.exe in the System folder with a 60-minute
 * timeout; it sets no arguments of its own.
 */
using System;
using System.IO;

namespace Quavilor.Support.Windows.Tools
{
    public class Shutdown : CmdToolBase
    {
        private static readonly string DEFAULT_EXEC_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "shutdown.exe");
        private static readonly int TIMEOUT = 3600000; //60 mins

        public Shutdown()
        {
            ExecPath = DEFAULT_EXEC_PATH;
            _timeout = TIMEOUT;
            _output = string.Empty;
        }
    }
}
