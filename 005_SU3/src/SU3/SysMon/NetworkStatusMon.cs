/*
 * Keeps a network availability flag, seeded by a server check in Start and then updated from
 * availability-change events.
 */
using iTuner;
using SU3.Data;
using System.Threading.Tasks;

namespace SU3.SysMon
{
    class NetworkStatusMon
    {
        private bool _isAvailable;

        public bool IsAvailable { get { return _isAvailable; } }

        public async Task Start()
        {
            _isAvailable = ServerInterface.Instance.CheckNetworkStatus();
            NetworkStatus.AvailabilityChanged += OnAvailabilityChanged;
        }

        private void OnAvailabilityChanged(object s, NetworkStatusChangedArgs e)
        {
            // The exit happens only when the network goes from down to up with no remaining job.
            // The flag is set afterwards, so this test sees the old state.
            if(!_isAvailable && e.IsAvailable && !DataSourceManager.Instance.HasRemainJob)
            {
                System.Environment.Exit(0);
            }
            _isAvailable = e.IsAvailable;
        }
    }
}
