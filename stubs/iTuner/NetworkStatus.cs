// Replacement for the iTuner NetworkStatus class (not a served package): tells when the network
// becomes available or unavailable, from System.Net.NetworkInformation.NetworkChange. The
// handler delegate is the one in 005_SU3/src/iTuner.
using System;
using System.Net.NetworkInformation;

namespace iTuner
{
    public class NetworkStatusChangedArgs : EventArgs
    {
        public NetworkStatusChangedArgs(bool isAvailable)
        {
            IsAvailable = isAvailable;
        }

        public bool IsAvailable { get; }
    }

    public static class NetworkStatus
    {
        private static NetworkStatusChangedHandler _handler;
        private static bool _isAvailable;

        /// <summary>Raised when the availability changes; the first subscriber starts the watching.</summary>
        public static event NetworkStatusChangedHandler AvailabilityChanged
        {
            add
            {
                if (_handler == null)
                {
                    _isAvailable = NetworkInterface.GetIsNetworkAvailable();
                    NetworkChange.NetworkAvailabilityChanged += OnAvailabilityChanged;
                    NetworkChange.NetworkAddressChanged += OnAddressChanged;
                }
                _handler += value;
            }
            remove
            {
                _handler -= value;
                if (_handler == null)
                {
                    NetworkChange.NetworkAvailabilityChanged -= OnAvailabilityChanged;
                    NetworkChange.NetworkAddressChanged -= OnAddressChanged;
                }
            }
        }

        private static void OnAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            Signal(e.IsAvailable);
        }

        private static void OnAddressChanged(object sender, EventArgs e)
        {
            Signal(NetworkInterface.GetIsNetworkAvailable());
        }

        private static void Signal(bool isAvailable)
        {
            if (isAvailable == _isAvailable)
                return;

            _isAvailable = isAvailable;
            _handler?.Invoke(null, new NetworkStatusChangedArgs(isAvailable));
        }
    }
}
