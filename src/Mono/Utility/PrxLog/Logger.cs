using System;

namespace Proxy.Mono.Utility.PrxLog
{
    /// <summary>
    /// A named logger writing one line per entry to standard error.
    /// </summary>
    public class Logger
    {
        private string name_;

        public Logger(string name)
        {
            name_ = name;
        }

        public void WriteDebug(string format, params object[] args)
        {
            Write("debug", null, string.Format(format, args));
        }

        public void Write(string level, object owner, string text)
        {
            Console.Error.WriteLine("{0:HH:mm:ss.fff} {1} {2} {3}: {4}", DateTime.Now, name_, level,
                owner == null ? "-" : owner.GetType().Name, text);
        }
    }

    /// <summary>
    /// Writes through a Logger on behalf of one owner object. The mask is not filtered.
    /// </summary>
    public class InstanceLogger
    {
        private Logger logger_;
        private object owner_;

        public InstanceLogger(Logger logger, object owner)
        {
            logger_ = logger;
            owner_ = owner;
        }

        public void WriteInfo(ulong mask, string format, params object[] args)
        {
            logger_.Write("info", owner_, string.Format(format, args));
        }

        public void WriteError(ulong mask, string text)
        {
            logger_.Write("error", owner_, text);
        }

        public void WriteException(ulong mask, Exception e)
        {
            logger_.Write("exception", owner_, e.ToString());
        }
    }
}
