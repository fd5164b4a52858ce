/*
 * Carries one file path, lower-cased by WIMImage's message callback, to WIMProcess handlers.
 */
using System.IO;

namespace Quavilor.Support.WIMImageManagement
{
    public class WIMProcessEventArgs
    {
        private string _file;

        public WIMProcessEventArgs(string file)
        {
            _file = file;
        }

        public string File { get { return _file; } }
    }
}
