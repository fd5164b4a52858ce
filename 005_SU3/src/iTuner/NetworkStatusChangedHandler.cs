/*
 * Delegate for network status change handlers, given the sender and change arguments.
 */
namespace iTuner
{
    public delegate void NetworkStatusChangedHandler(object sender, NetworkStatusChangedArgs e);
}
