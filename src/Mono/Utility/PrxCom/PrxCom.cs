using System;
using System.Threading;

namespace Proxy.Mono.Utility.PrxCom
{
    /// <summary>
    /// COM result codes: zero and positive values succeed, negative values fail.
    /// </summary>
    public static class HRESULT
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;

        public static bool SUCCEEDED(int hr)
        {
            return hr >= 0;
        }
    }

    /// <summary>
    /// A lock object; SimpleLock enters and leaves it.
    /// </summary>
    public class PrxCriticalSection
    {
    }

    public class SimpleLock : IDisposable
    {
        private PrxCriticalSection m_cs;

        public SimpleLock(ref PrxCriticalSection cs, bool bLock)
        {
            if (bLock)
            {
                m_cs = cs;
                Monitor.Enter(m_cs);
            }
        }

        public void Dispose()
        {
            if (m_cs != null)
            {
                Monitor.Exit(m_cs);
                m_cs = null;
            }
        }
    }

    public enum DVASPECT : uint
    {
        DVASPECT_CONTENT = 1
    }

    public enum TYMED : uint
    {
        TYMED_HGLOBAL = 1,
        TYMED_ISTREAM = 4
    }
}
