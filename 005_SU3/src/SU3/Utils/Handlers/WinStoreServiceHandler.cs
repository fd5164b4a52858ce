namespace SU3.Utils.Handlers
{
    /// <summary>
    /// The handle DataSourceManager keeps for Store (UWA) queries; the queries themselves are made
    /// by SU3CondEnvUtil, so it carries no state.
    /// </summary>
    public class WinStoreServiceHandler
    {
    }
}
