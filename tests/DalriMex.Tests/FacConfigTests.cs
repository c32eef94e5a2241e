using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace DalriMex.Tests
{
    /// <summary>
    /// FAC_Config's settings window, driven on an STA thread of its own. The test project has no
    /// System.Windows.Forms reference, so the form and its controls are reached through dynamic.
    /// </summary>
    public class FacConfigTests : IDisposable
    {
        private const string CoreKey = @"SOFTWARE\Garleto\DalriMex_v1.0";
        private const string PluginKey = CoreKey + @"\Plugins\62de74d4-902b-44ee-8741-4f046b0e2583";
        private static readonly Assembly Forms = Assembly.Load("System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
        private readonly Dictionary<string, (object, RegistryValueKind)> m_saved;
        private readonly object m_savedDomains;

        public FacConfigTests()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PluginKey))
                m_saved = key?.GetValueNames().ToDictionary(n => n, n => (key.GetValue(n), key.GetValueKind(n)));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(CoreKey))
            {
                m_savedDomains = key.GetValue("AvailableDomains");
                key.SetValue("AvailableDomains", new string[0], RegistryValueKind.MultiString);
            }
            Registry.LocalMachine.DeleteSubKeyTree(PluginKey, false);
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(PluginKey, false);
            if (m_saved != null)
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PluginKey))
                    foreach (var v in m_saved)
                        key.SetValue(v.Key, v.Value.Item1, v.Value.Item2);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(CoreKey))
                if (m_savedDomains == null)
                    key.DeleteValue("AvailableDomains", false);
                else
                    key.SetValue("AvailableDomains", m_savedDomains, RegistryValueKind.MultiString);
        }

        /// <summary>Opens the window on a new STA thread, shows it and runs the test body there.</summary>
        private static void OnForm(Action<dynamic> body)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    dynamic form = Activator.CreateInstance(Type.GetType("FAC_Config.Configuration, FAC_Config", true));
                    form.Show();
                    DoEvents();
                    Assert.True(form.Visible);
                    body(form);
                    form.Dispose();
                }
                catch (Exception e) { error = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null)
                throw new Exception("on the form's thread", error);
        }

        private static void DoEvents() => Forms.GetType("System.Windows.Forms.Application").GetMethod("DoEvents").Invoke(null, null);

        private static dynamic Control(object form, string name) => form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        private static object Value(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(PluginKey))
                return key?.GetValue(name);
        }

        [Fact]
        public void OpensWithoutAvailableDomainsAndStoresTheList()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CoreKey, true))
                key.DeleteValue("AvailableDomains", false);
            OnForm(form => { });
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CoreKey))
            {
                Assert.Equal(RegistryValueKind.MultiString, key.GetValueKind("AvailableDomains"));
                Assert.Empty((string[])key.GetValue("AvailableDomains"));
            }
        }

        [Fact]
        public void StoredValuesShow()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PluginKey))
            {
                key.SetValue("Gen_FacHost", "fac.test");
                key.SetValue("Auth_Timeout", 42, RegistryValueKind.DWord);
                key.SetValue("Auth_TestIP", "10.0.0.9");
                key.SetValue("Gen_VerifyServerCert", 1, RegistryValueKind.DWord);
            }
            OnForm(form =>
            {
                Assert.Equal("fac.test", (string)Control(form, "FACNameIPTextBox").Text);
                Assert.Equal("42", (string)Control(form, "TimeoutTextBox").Text);
                Assert.Equal("10.0.0.9", (string)Control(form, "tbTestIP").Text);
                Assert.True((bool)Control(form, "VerifyCACertCheckBox").Checked);
            });
        }

        [Fact]
        public void ChangedValueSavedWithOkLandsInTheRegistry()
        {
            OnForm(form =>
            {
                Control(form, "FACNameIPTextBox").Text = "fac2.test";
                Control(form, "TimeoutTextBox").Text = "7";
                Control(form, "okButton").PerformClick();
                Assert.Equal("OK", form.DialogResult.ToString());
            });
            Assert.Equal("fac2.test", Value("Gen_FacHost"));
            Assert.Equal(7, Value("Auth_Timeout"));
            Assert.Equal("/owa/", Value("Gen_OwaRoot"));
        }

        [Fact]
        public void BadOwaPathIsRefusedAndNothingIsWritten()
        {
            List<string> boxes = new List<string>();
            OnForm(form =>
            {
                // The message box runs its own loop on this thread; a timer there closes it.
                dynamic timer = Activator.CreateInstance(Forms.GetType("System.Windows.Forms.Timer"));
                timer.Interval = 100;
                timer.Tick += new EventHandler((s, e) =>
                {
                    foreach (dynamic open in ((System.Collections.IEnumerable)Forms.GetType("System.Windows.Forms.Application").GetProperty("OpenForms").GetValue(null)).Cast<object>().ToList())
                        if (open != form)
                        {
                            boxes.Add(open.GetType().Name);
                            open.Close();
                        }
                });
                timer.Start();
                Control(form, "OWAPathTextBox").Text = "owa";
                Control(form, "okButton").PerformClick();
                timer.Stop();
                Assert.True((bool)form.Visible);
            });
            Assert.Single(boxes);
            Assert.Null(Registry.LocalMachine.OpenSubKey(PluginKey));
        }
    }
}
