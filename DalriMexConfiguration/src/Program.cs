using System;
using System.Windows.Forms;
using DalriMex.Core;
using DalriMex.Shared.Interfaces;

namespace DalriMex.Configuration
{
    /// <summary>
    /// The agent's configuration program: loads the plugins from the service's plugin folders and
    /// shows the settings dialog of each one that has one.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            DalriMex.Shared.Logging.Logging.Init();
            Application.EnableVisualStyles();
            foreach (IPluginBase plugin in PluginLoader.LoadPlugins((string[])Settings.Get.PluginDirectories))
            {
                (plugin as IPluginConfiguration)?.Configure();
            }
        }
    }
}
