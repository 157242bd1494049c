/*
 * Sets up one log4net logger, ServerLog, on first use of Log, writing date, thread, level, message
 * and exception through a file appender in this assembly's repository.
 */
using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace SelraNia.Common.Logging
{
    public static class Log
    {
        public static readonly ILog ServerLog;

        static Log()
        {
            // The server log is written to App_Data/Server.log under the application's folder.
            PatternLayout layout = new PatternLayout("%date [%thread] %-5level %message%newline%exception");
            // MinimalLock opens the file only for each write and does not hold it between entries.
            FileAppender appender = new FileAppender
            {
                File = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "Server.log"),
                Layout = layout,
                LockingModel = new FileAppender.MinimalLock()
            };
            // Activation applies the options set above, so it must come before Configure.
            layout.ActivateOptions();
            appender.ActivateOptions();
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Log).Assembly), appender);
            ServerLog = LogManager.GetLogger(typeof(Log).Assembly, "ServerLog");
        }
    }
}
