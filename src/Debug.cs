using Proxy.Mono.Utility.PrxLog;

namespace Proxy.Mono.Utility.PrxLog
{
    /// <summary>
    /// Process-wide logger under the "PhServer" name; each class wraps it in a lazily created
    /// InstanceLogger.
    /// </summary>
    static class Debug
    {
        public static Proxy.Mono.Utility.PrxLog.Logger Log = new Logger("PhServer");
    }
}
