// Stand-in for the QuasaRo client SDK's logging (see README, "Stand-ins"): hands on to log4net.
using System;

namespace QuasaRo.Common.Lib.Logging
{
    public interface ILog : log4net.ILog
    {
    }

    public static class LogManager
    {
        public static ILog GetLogger(Type type)
        {
            return new Logger(log4net.LogManager.GetLogger(type));
        }

        private class Logger : log4net.Core.LogImpl, ILog
        {
            public Logger(log4net.ILog log) : base(log.Logger)
            {
            }
        }
    }
}
