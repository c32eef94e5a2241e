// Stand-in for System.DirectoryServices.AccountManagement under Mono, with no domain controller.
// Same name and version as the framework assembly the plugin was written against, unsigned.
using System.Reflection;

[assembly: AssemblyTitle("System.DirectoryServices.AccountManagement (Mono stand-in, no domain controller)")]
[assembly: AssemblyVersion("4.0.0.0")]
[assembly: AssemblyFileVersion("4.0.0.0")]
