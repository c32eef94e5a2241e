using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DalriMex.Shared.Interfaces;
using log4net;

namespace DalriMex.Core
{
    /// <summary>
    /// Finds the plugins (public classes implementing IPluginBase) in the plugin folders and
    /// reads their states: a bit mask stored under the core key by the plugin's Uuid.
    /// </summary>
    public static class PluginLoader
    {
        /// <summary>The state a plugin has before anything is stored for it: enabled, push approvals off.</summary>
        public static readonly int m_defaultPluginStates = 0x0F;

        /// <summary>State bit that lets the plugin answer push approval requests.</summary>
        public const int PushNotificationState = 0x40;

        private static readonly ILog m_logger = LogManager.GetLogger("PluginLoader");

        public static List<IPluginBase> LoadPlugins(IEnumerable<string> directories)
        {
            List<IPluginBase> plugins = new List<IPluginBase>();
            foreach (string directory in directories.Where(Directory.Exists))
            {
                foreach (string file in Directory.GetFiles(directory, "*.dll"))
                {
                    Type[] types;
                    try
                    {
                        types = Assembly.LoadFrom(file).GetExportedTypes();
                    }
                    catch (Exception ex)
                    {
                        m_logger.DebugFormat("Skipping {0}: {1}", file, ex.Message);
                        continue;
                    }
                    foreach (Type type in types.Where(t => t.IsClass && !t.IsAbstract && typeof(IPluginBase).IsAssignableFrom(t)))
                    {
                        IPluginBase plugin = (IPluginBase)Activator.CreateInstance(type);
                        m_logger.InfoFormat("Loaded plugin {0} ({1}) from {2}", plugin.Name, plugin.Uuid, file);
                        plugins.Add(plugin);
                    }
                }
            }
            return plugins;
        }

        public static int GetPluginState(IPluginBase plugin)
        {
            try
            {
                return Convert.ToInt32(Settings.s_settings.GetSetting(plugin.Uuid.ToString().ToUpper()));
            }
            catch (KeyNotFoundException)
            {
                return m_defaultPluginStates;
            }
        }
    }
}
