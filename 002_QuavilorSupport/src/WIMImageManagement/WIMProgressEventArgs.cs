/*
 * Carries a percentage and a remaining-time value to WIMProgress handlers. WIMImage fills them
 * from the progress message's wParam and from lParam divided by 1000.
 */
namespace Quavilor.Support.WIMImageManagement
{
    public class WIMProgressEventArgs
    {
        private uint _percentage;
        private ulong _remainingTime;

        public WIMProgressEventArgs(uint percentage, ulong remainingTime)
        {
            _percentage = percentage;
            _remainingTime = remainingTime;
        }

        public uint Percentage { get { return _percentage; } }
        public ulong RemainingTime { get { return _remainingTime; } }
    }
}
