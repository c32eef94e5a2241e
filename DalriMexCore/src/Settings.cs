using System.IO;
using DalriMex.Shared.Settings;

namespace DalriMex.Core
{
    /// <summary>
    /// The agent's own settings, the values of the base key HKLM\SOFTWARE\Garleto\DalriMex_v1.0.
    /// </summary>
    public static class Settings
    {
        public static readonly DalriMexDynamicSettings s_settings = new DalriMexDynamicSettings();

        static Settings()
        {
            // The install folder: the folder this library was loaded from.
            s_settings.SetDefault("PluginDirectories", new string[] { Path.GetDirectoryName(typeof(Settings).Assembly.Location) });
            s_settings.SetDefault("DisableMSPasswordProvider", false);
        }

        public static dynamic Get => s_settings;
    }
}
