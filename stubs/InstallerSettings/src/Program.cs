// Stand-in for the registry settings that the Windows installer's post-install step
// (DalriMex.InstallUtil.exe post-install) leaves on a machine with no domain: AvailableDomains
// ".:.", InstallPath (the install folder) and the two-factor plugin's state value. Under Mono the
// post-install stops at its Windows-only ACL step before it gets there, so this runs that
// program's own registry-settings step (ValidateRegistrySettingsFromInstaller) by reflection.
using System;
using System.IO;
using System.Reflection;

namespace InstallerSettings
{
    class Program
    {
        static int Main()
        {
            string installUtil = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalriMex.InstallUtil.exe");
            if (!File.Exists(installUtil))
            {
                Console.Error.WriteLine("{0} not found: build it first", installUtil);
                return 1;
            }
            Type program = Assembly.LoadFrom(installUtil).GetType("DalriMex.InstallUtil.Program", true);
            program.GetMethod("ValidateRegistrySettingsFromInstaller", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            Console.WriteLine("Installer registry settings written; details in log/InstallerSettings.log");
            return 0;
        }
    }
}
