/*
 * Holds the shared logger named "PhServer" that each InstanceLogger above writes through.
 */
namespace Proxy.Mono.Utility.PrxLog
{
    static class Debug
    {
        public static Logger Log = new Logger("PhServer");
    }
}
