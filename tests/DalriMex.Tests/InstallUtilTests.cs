/*
 * Tests the install helper in CredProviderManager's assembly: its Main and its service step are
 * reached by reflection, and provider registration runs through CredProviderManager's operation
 * modes. Registration is checked by reading the COM class key and the logon credential provider
 * key under the local machine hive. The constructor records which keys on the way to those two are
 * absent, and Dispose deletes only those, so keys that existed before a test survive it while keys
 * it created do not. Snapshot turns every install key into text so a test can compare the registry
 * before and after a call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DalriMex.CredentialProvider.Registration;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Microsoft.Win32;
using Xunit;

namespace DalriMex.Tests
{
    public class InstallUtilTests : IDisposable
    {
        private const string ClsidKey = @"SOFTWARE\Classes\CLSID\{C6A36495-B638-449A-861A-7A3972E5191E}";
        private const string ProvidersRoot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers";
        private const string ProviderKey = ProvidersRoot + @"\{C6A36495-B638-449A-861A-7A3972E5191E}";

        /// <summary>Every key post-install or post-uninstall writes or deletes.</summary>
        private static readonly string[] s_installKeys =
        {
            @"SOFTWARE\Garleto\DalriMex_v1.0",
            @"SOFTWARE\Garleto\DalriMex_v1.0\Plugins\27c65014-b660-4141-b9c4-9d35cfe99ae5",
            ClsidKey, ProviderKey, ProvidersRoot,
            @"SYSTEM\CurrentControlSet\Control\SafeBoot\Network\TalviTra Agent",
        };

        /// <summary>The keys on the way to the provider keys that are absent now; Dispose removes them again.</summary>
        private readonly List<string> m_absent = new List<string>();

        public InstallUtilTests()
        {
            // For each prefix of both paths, e.g. SOFTWARE, SOFTWARE\Classes,
            // SOFTWARE\Classes\CLSID and then the full CLSID key, a prefix that cannot be opened
            // is recorded once; ProvidersRoot is a prefix of ProviderKey, so it is covered too.
            foreach (string path in new[] { ClsidKey, ProviderKey })
            {
                string[] parts = path.Split('\\');
                for (int i = 1; i <= parts.Length; i++)
                {
                    string sub = string.Join("\\", parts.Take(i));
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(sub))
                    {
                        if (key == null && !m_absent.Contains(sub))
                            m_absent.Add(sub);
                    }
                }
            }
        }

        public void Dispose()
        {
            // Longest paths first puts each child before its parent; false skips any key that is
            // already gone, such as one the test removed itself.
            foreach (string sub in m_absent.OrderByDescending(s => s.Length))
                Registry.LocalMachine.DeleteSubKeyTree(sub, false);
        }

        private static string Snapshot()
        {
            List<string> lines = new List<string>();
            foreach (string path in s_installKeys)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                {
                    // Each install key gives one line, its path, with " absent" added when it
                    // cannot be opened, so a key appearing or vanishing changes the text just as a
                    // value does.
                    lines.Add(path + (key == null ? " absent" : ""));
                    if (key != null)
                        foreach (string name in key.GetValueNames().OrderBy(n => n))
                        {
                            // Values come in sorted name order so the text does not depend on
                            // enumeration order; a multi-string { "a", "b" } becomes "a|b", other
                            // kinds go through Convert.ToString.
                            object v = key.GetValue(name);
                            lines.Add(name + "=" + (v is string[] list ? string.Join("|", list) : Convert.ToString(v)));
                        }
                }
            }
            return string.Join("\n", lines);
        }

        private static void Run(OperationMode mode)
        {
            // The mode set on the manager's CpInfo is what ExecuteDefaultAction is run with, so
            // each test picks the action by mode alone.
            CredProviderManager mgr = CredProviderManager.GetManager();
            mgr.CpInfo.OpMode = mode;
            mgr.ExecuteDefaultAction();
        }

        [Theory]
        [InlineData("")]
        [InlineData("install")]
        [InlineData("bogus post-install")]
        public void MainWithoutAnActionOrWithAnUnknownOneReturns1AndChangesNothing(string line)
        {
            MethodInfo main = typeof(CredProviderManager).Assembly.GetType("DalriMex.InstallUtil.Program", true)
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            string before = Snapshot();
            // Here an action that ran would also end in 1 (Mono lacks its APIs), so the log tells them apart.
            MemoryAppender log = new MemoryAppender();
            ((Hierarchy)LogManager.GetRepository()).Root.AddAppender(log);
            // The appender is removed in finally, even when an assertion fails, so it does not
            // keep collecting events in later tests.
            try
            {
                // Splitting on spaces with empty entries removed turns "" into no arguments,
                // "install" into one and "bogus post-install" into two, so the rows cover no
                // action, an unknown action, and an unknown first argument followed by
                // post-install.
                object rc = main.Invoke(null, new object[] { line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) });

                Assert.Equal(1, rc);
                Assert.Equal(before, Snapshot());
                Assert.DoesNotContain(log.GetEvents(), e => e.RenderedMessage.StartsWith("Exception occurred"));
            }
            finally
            {
                ((Hierarchy)LogManager.GetRepository()).Root.RemoveAppender(log);
            }
        }

        [Fact]
        public void ServiceExecutableIsLookedForBesideTheHelperNotInTheWorkingFolder()
        {
            string folder = Path.GetDirectoryName(typeof(CredProviderManager).Assembly.Location);
            string exe = Path.Combine(folder, "DalriMex.Service.ServiceHost.exe");
            // A zero-byte file is placed only when none exists, and placed records that, so the
            // finally deletes only a file this test created.
            bool placed = !File.Exists(exe);
            if (placed)
                File.WriteAllBytes(exe, new byte[0]);
            string workingFolder = Environment.CurrentDirectory;
            // With the working folder moved to the temp folder, a lookup relative to the working
            // folder would miss the executable placed beside the assembly.
            Environment.CurrentDirectory = Path.GetTempPath();
            try
            {
                MethodInfo install = typeof(CredProviderManager).Assembly.GetType("DalriMex.InstallUtil.Program", true)
                    .GetMethod("InstallAndStartService", BindingFlags.NonPublic | BindingFlags.Static);
                // The executable is found; the step then stops at the service lookup, which Mono lacks.
                TargetInvocationException e = Assert.Throws<TargetInvocationException>(() => install.Invoke(null, null));
                // Reflection wraps what the invoked method throws in TargetInvocationException, so
                // the step's own exception is read from InnerException.
                Assert.IsType<NotImplementedException>(e.InnerException);
            }
            finally
            {
                // Restored in finally because the working folder is shared by the whole process
                // and every later test.
                Environment.CurrentDirectory = workingFolder;
                if (placed)
                    File.Delete(exe);
            }
        }

        [Fact]
        public void RegisterEnableThenUnregisterWritesThenRemovesTheProviderKeys()
        {
            string dll = Path.Combine(Path.GetDirectoryName(typeof(CredProviderManager).Assembly.Location), "DalriMexCredentialProvider.dll");
            try
            {
                Run(OperationMode.REGISTER_CP);
                using (RegistryKey inproc = Registry.LocalMachine.OpenSubKey(ClsidKey + @"\InprocServer32"))
                {
                    // GetValue("") reads the key's default value, which must be the DLL path
                    // beside CredProviderManager's assembly.
                    Assert.Equal(dll, inproc.GetValue(""));
                    Assert.Equal("Apartment", inproc.GetValue("ThreadingModel"));
                }
                using (RegistryKey provider = Registry.LocalMachine.OpenSubKey(ProviderKey, true))
                {
                    Assert.Equal(Registry.LocalMachine.OpenSubKey(ClsidKey).GetValue(""), provider.GetValue(""));
                    // The test sets Disabled itself so that ENABLE_CP has a value to remove.
                    provider.SetValue("Disabled", 1, RegistryValueKind.DWord);
                }

                Run(OperationMode.ENABLE_CP);
                using (RegistryKey provider = Registry.LocalMachine.OpenSubKey(ProviderKey))
                    Assert.DoesNotContain("Disabled", provider.GetValueNames());
                // Enabling must leave the COM registration in place.
                Assert.NotNull(Registry.LocalMachine.OpenSubKey(ClsidKey + @"\InprocServer32"));

                Run(OperationMode.UNREGISTER_CP);
                Assert.Null(Registry.LocalMachine.OpenSubKey(ProviderKey));
                Assert.Null(Registry.LocalMachine.OpenSubKey(ClsidKey));
                // With both keys already gone, a second UNREGISTER_CP passes only if it throws
                // nothing.
                Run(OperationMode.UNREGISTER_CP);
            }
            finally
            {
                // Removes whatever an assertion failure left behind midway; false makes a missing
                // key no error.
                Registry.LocalMachine.DeleteSubKeyTree(ProviderKey, false);
                Registry.LocalMachine.DeleteSubKeyTree(ClsidKey, false);
            }
        }

        [Fact]
        public void EnableBeforeRegisterThrowsAndWritesNothing()
        {
            // ENABLE_CP with nothing registered must throw InvalidOperationException and create
            // neither key along the way.
            Assert.Throws<InvalidOperationException>(() => Run(OperationMode.ENABLE_CP));
            Assert.Null(Registry.LocalMachine.OpenSubKey(ProviderKey));
            Assert.Null(Registry.LocalMachine.OpenSubKey(ClsidKey));
        }
    }
}
