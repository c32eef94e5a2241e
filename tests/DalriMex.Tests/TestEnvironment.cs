/*
 * Shared test infrastructure, with test parallelization turned off for the whole assembly so tests
 * run one at a time. RegistrySnapshot copies the agent's HKLM tree into memory and rewrites it on
 * dispose. AuthServerProcess launches the test authentication server as a dotnet child process and
 * waits until it reports that it is listening. Codes computes the one-time and emergency codes
 * that server expects. FormRunner shows a Windows Forms window on its own STA thread, runs a test
 * body against it, and drives it through reflection and dynamic.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using DalriMex.Shared.Settings;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, the plugin's static state and the stand-in servers: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalriMex.Tests
{
    /// <summary>Saves the agent's whole registry tree and puts it back as it was.</summary>
    public sealed class RegistrySnapshot : IDisposable
    {
        /// <summary>
        /// In-memory copy of one registry key: its values with their kinds, and its sub-keys by
        /// name, recursively.
        /// </summary>
        private sealed class Node
        {
            public readonly List<(string, object, RegistryValueKind)> Values = new List<(string, object, RegistryValueKind)>();
            public readonly Dictionary<string, Node> Keys = new Dictionary<string, Node>();
        }

        private const string Parent = @"SOFTWARE\Garleto";
        private readonly Node m_saved;
        /// <summary>
        /// Decides what Dispose deletes: only the agent root if the parent key already existed, or
        /// the whole parent if it first appeared during the tests.
        /// </summary>
        private readonly bool m_parentExisted;

        public RegistrySnapshot()
        {
            using (RegistryKey parent = Registry.LocalMachine.OpenSubKey(Parent))
                m_parentExisted = parent != null;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DalriMexDynamicSettings.ROOT_KEY))
                m_saved = key == null ? null : Save(key);
        }

        private static Node Save(RegistryKey key)
        {
            Node node = new Node();
            foreach (string name in key.GetValueNames())
                node.Values.Add((name, key.GetValue(name), key.GetValueKind(name)));
            foreach (string name in key.GetSubKeyNames())
                using (RegistryKey sub = key.OpenSubKey(name))
                    node.Keys[name] = Save(sub);
            return node;
        }

        /// <summary>
        /// Runs after Dispose has deleted the tree, so CreateSubKey recreates every saved key
        /// before its values and children are written back.
        /// </summary>
        private static void Restore(RegistryKey key, Node node)
        {
            foreach (var (name, value, kind) in node.Values)
                key.SetValue(name, value, kind);
            foreach (var sub in node.Keys)
                using (RegistryKey child = key.CreateSubKey(sub.Key))
                    Restore(child, sub.Value);
        }

        /// <summary>A value under HKLM, null when it or its key is absent.</summary>
        public static object Value(string key, string name) => Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + key, name, null);

        public void Dispose()
        {
            // Passing false avoids an exception when the key is already gone. After the delete,
            // the tree holds only what was saved, so values the tests added disappear; if the root
            // was absent at the start, m_saved is null and nothing is rewritten.
            Registry.LocalMachine.DeleteSubKeyTree(m_parentExisted ? DalriMexDynamicSettings.ROOT_KEY : Parent, false);
            if (m_saved != null)
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(DalriMexDynamicSettings.ROOT_KEY))
                    Restore(key, m_saved);
        }
    }

    /// <summary>The authentication-server stand-in, started on a loopback address for the tests.</summary>
    public sealed class AuthServerProcess : IDisposable
    {
        /// <summary>
        /// Two folders above the test binaries; the server DLL and its users file are found under
        /// it.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
        private readonly Process m_process;
        private readonly string m_certificate;

        /// <summary>Where the stand-in on this address writes its certificate: the CA file the plugin checks it with.</summary>
        public static string CertificateFile(string address) => Path.Combine(Path.GetTempPath(), "authserver-" + address + ".cer");

        public AuthServerProcess(string address)
        {
            m_certificate = CertificateFile(address);
            // Arguments are the listen address, the users data file and the path where the server
            // writes its certificate.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", $"\"{Root}/bin/AuthServer/AuthServer.dll\" {address} \"{Root}/stubs/AuthServer/users.json\" \"{m_certificate}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            m_process = Process.Start(start);
            string line;
            // Reads stdout line by line until one starts with "listening"; a null line means the
            // process closed its output first, which is reported as a startup failure.
            while ((line = m_process.StandardOutput.ReadLine()) != null && !line.StartsWith("listening"))
            {
            }
            if (line == null)
                throw new InvalidOperationException("The authentication-server stand-in did not start on " + address);
            // Both redirected streams keep being drained so the child never blocks on a full pipe,
            // and the threads are background threads so they don't keep the test host alive.
            new System.Threading.Thread(() => m_process.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
            new System.Threading.Thread(() => m_process.StandardError.ReadToEnd()) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            if (!m_process.HasExited)
                m_process.Kill();
            // Waiting for exit first means the certificate is deleted only after the process is
            // gone.
            m_process.WaitForExit();
            File.Delete(m_certificate);
        }
    }

    /// <summary>One-time codes as the stand-in's data file defines them for its users.</summary>
    public static class Codes
    {
        public const string AliceSecret = "3132333435363738393031323334353637383930";
        public const string BobSecret = "00112233445566778899aabbccddeeff00112233";
        public const string CarolSecret = "a10dc141241d92e50cb109db8482709057fed39b";

        /// <summary>
        /// Turns each pair of hex digits into one byte; for example "0a1f" gives the bytes 10 and
        /// 31.
        /// </summary>
        private static byte[] Hex(string hex) => Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();

        /// <summary>
        /// The counter becomes 8 big-endian bytes hashed with HMAC-SHA1 under the secret. The low
        /// four bits of the last hash byte give an offset from 0 to 15, and the four bytes from
        /// there, top bit cleared, form a 31-bit number. Its last six decimal digits are the code,
        /// zero-padded, so a remainder of 1234 gives "001234".
        /// </summary>
        public static string Hotp(string secretHex, long counter)
        {
            byte[] message = BitConverter.GetBytes(counter);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(message);
            byte[] h = new HMACSHA1(Hex(secretHex)).ComputeHash(message);
            int offset = h[19] & 0xf;
            int value = ((h[offset] & 0x7f) << 24) | (h[offset + 1] << 16) | (h[offset + 2] << 8) | h[offset + 3];
            return (value % 1000000).ToString("D6");
        }

        /// <summary>
        /// The counter is the number of whole 30-second steps since the Unix epoch, so the code
        /// changes every 30 seconds and a test crossing a step boundary gets a new one.
        /// </summary>
        public static string Totp(string secretHex) => Hotp(secretHex, DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);

        /// <summary>
        /// Hashes with HMAC-SHA256 the ASCII text "emergency:", the day as yyMMdd, a colon and the
        /// index. The first four hash bytes, read big-endian with the sign bit masked off, are
        /// taken modulo 100000000 and zero-padded to eight digits.
        /// </summary>
        public static string Emergency(string secretHex, DateTime day, int index)
        {
            byte[] h = new HMACSHA256(Hex(secretHex)).ComputeHash(Encoding.ASCII.GetBytes("emergency:" + day.ToString("yyMMdd") + ":" + index));
            int value = ((h[0] << 24) | (h[1] << 16) | (h[2] << 8) | h[3]) & 0x7fffffff;
            return (value % 100000000).ToString("D8");
        }
    }

    /// <summary>
    /// Runs a settings window on an STA thread of its own. The test project has no
    /// System.Windows.Forms reference, so the form and its controls are reached through dynamic.
    /// </summary>
    public static class FormRunner
    {
        /// <summary>
        /// The Timer and Application types are taken from this assembly, which is loaded at run
        /// time by its full strong name.
        /// </summary>
        private static readonly Assembly Forms = Assembly.Load("System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");

        /// <summary>
        /// Creates and shows the form, then runs the body there. A timer closes every message box
        /// the body raises; their texts are returned.
        /// </summary>
        public static List<string> OnForm(string formType, Action<dynamic> body)
        {
            List<string> boxes = new List<string>();
            Exception error = null;
            // Any exception on the form's thread, failed asserts included, is captured here and
            // rethrown on the calling thread after Join as the inner exception.
            Thread thread = new Thread(() =>
            {
                try
                {
                    dynamic form = Activator.CreateInstance(Type.GetType(formType, true));
                    dynamic timer = Activator.CreateInstance(Forms.GetType("System.Windows.Forms.Timer"));
                    timer.Interval = 100;
                    // On each 100 ms tick, every open form except the test window counts as a
                    // message box: its private msgbox_text field is recorded and the box is
                    // closed, so a modal box raised by body cannot stall the thread. OpenForms is
                    // copied to a list first because closing a form changes that collection.
                    timer.Tick += new EventHandler((s, e) =>
                    {
                        foreach (dynamic open in ((System.Collections.IEnumerable)Forms.GetType("System.Windows.Forms.Application").GetProperty("OpenForms").GetValue(null)).Cast<object>().ToList())
                            if (!ReferenceEquals(open, form))
                            {
                                boxes.Add((string)open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(open));
                                open.Close();
                            }
                    });
                    timer.Start();
                    form.Show();
                    // DoEvents processes pending messages so the shown window reports Visible
                    // before body runs.
                    Forms.GetType("System.Windows.Forms.Application").GetMethod("DoEvents").Invoke(null, null);
                    Assert.True((bool)form.Visible);
                    body(form);
                    timer.Stop();
                    form.Dispose();
                }
                catch (Exception e) { error = e; }
            });
            // Windows Forms controls need a single-threaded apartment thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
                throw new Exception("on the form's thread", error);
            return boxes;
        }

        /// <summary>
        /// Reads a private instance field of the form by name, such as one of its control fields,
        /// so tests can reach controls without a compile-time type.
        /// </summary>
        public static dynamic Control(object form, string name) => form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }
}
