using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace DalriMex.Shared.Logging
{
    /// <summary>Sets up log4net once per process: a rolling file in the log folder beside the running program.</summary>
    public static class Logging
    {
        private static readonly object s_lock = new object();
        private static bool s_initialized;

        public static void Init()
        {
            lock (s_lock)
            {
                if (s_initialized)
                    return;
                s_initialized = true;

                // The install folder, where this library sits; a host such as mono-service may
                // give the process another base directory.
                string folder = Path.Combine(Path.GetDirectoryName(typeof(Logging).Assembly.Location), "log");
                string program = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
                PatternLayout layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
                layout.ActivateOptions();
                RollingFileAppender appender = new RollingFileAppender
                {
                    File = Path.Combine(folder, program + ".log"),
                    AppendToFile = true,
                    RollingStyle = RollingFileAppender.RollingMode.Size,
                    MaxSizeRollBackups = 5,
                    MaximumFileSize = "10MB",
                    StaticLogFileName = true,
                    Layout = layout
                };
                appender.ActivateOptions();

                Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
                hierarchy.Root.AddAppender(appender);
                hierarchy.Root.Level = log4net.Core.Level.Debug;
                hierarchy.Configured = true;
            }
        }
    }
}
