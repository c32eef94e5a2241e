/*
 * Hosts the service from a console: creates it, logs its plugin directories at debug level, starts
 * it, then waits for a keypress before stopping it.
 */
using DalriMex.Service.Impl;
using log4net;
using System;

namespace DalriMex.Service.Console
{
    class Program
    {
        static void Main()
        {
            var logger = LogManager.GetLogger("DalriMex.Console");

            // Normal Service Test
            var svc = new Impl.Service();
            logger.DebugFormat("Service created, using plugin directories: ");

            foreach (string pluginDirectory in svc.PluginDirectories)
            {
                logger.DebugFormat("  {0}", pluginDirectory);
            }

            svc.Start();
            // System.Console is written out in full because inside this namespace a bare Console
            // would name the enclosing DalriMex.Service.Console namespace.
            System.Console.WriteLine("Any key to stop...");
            System.Console.ReadKey();
            svc.Stop();
        }
    }
}
