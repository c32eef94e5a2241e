/*
 * Tests the first settings window by opening it through FormRunner against the local machine hive,
 * seeding or editing values, then checking what the controls show or what OK leaves under the
 * plugin key. The constructor starts every test with no plugin key and an empty AvailableDomains
 * list, and xUnit disposes the RegistrySnapshot field after each test. Controls are reached by
 * their field names, so renaming one in the form breaks these tests.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Xunit;

namespace DalriMex.Tests
{
    /// <summary>FAC_Config's settings window, driven through FormRunner.</summary>
    public class FacConfigTests : IDisposable
    {
        private const string CoreKey = @"SOFTWARE\Garleto\DalriMex_v1.0";
        private const string PluginKey = CoreKey + @"\Plugins\62de74d4-902b-44ee-8741-4f046b0e2583";
        /// <summary>
        /// Field initializers run before the constructor body, so this object exists before the
        /// plugin key is deleted and AvailableDomains is overwritten below.
        /// </summary>
        private readonly RegistrySnapshot m_registry = new RegistrySnapshot();

        public FacConfigTests()
        {
            // Passing false makes the delete a no-op when the key is missing, so every run starts
            // from the same state.
            Registry.LocalMachine.DeleteSubKeyTree(PluginKey, false);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(CoreKey))
                key.SetValue("AvailableDomains", new string[0], RegistryValueKind.MultiString);
        }

        public void Dispose() => m_registry.Dispose();

        private static List<string> OnForm(Action<dynamic> body) => FormRunner.OnForm("FAC_Config.Configuration, FAC_Config", body);

        private static dynamic Control(object form, string name) => FormRunner.Control(form, name);

        private static object Value(string name) => RegistrySnapshot.Value(PluginKey, name);

        [Fact]
        public void OpensWithoutAvailableDomainsAndStoresTheList()
        {
            // The value the constructor wrote is removed so the window opens with no
            // AvailableDomains at all; the test expects it back as an empty multi-string.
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
                // Written straight to the registry with these kinds, so the DWord 42 must show as
                // the text "42" and the DWord 1 must tick the certificate box.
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
            // The typed "7" is expected back as the integer 7, not a string, and the untouched OWA
            // root is expected as "/owa/", so OK stores it as well.
            Assert.Equal(7, Value("Auth_Timeout"));
            Assert.Equal("/owa/", Value("Gen_OwaRoot"));
        }

        [Fact]
        public void BadOwaPathIsRefusedAndNothingIsWritten()
        {
            List<string> boxes = OnForm(form =>
            {
                // "owa" lacks the slashes of the "/owa/" form; OK must then leave the window open
                // and return exactly one entry.
                Control(form, "OWAPathTextBox").Text = "owa";
                Control(form, "okButton").PerformClick();
                Assert.True((bool)form.Visible);
            });
            Assert.Single(boxes);
            // Nothing may be created at all: the plugin key, deleted by the constructor, must
            // still be absent.
            Assert.Null(Registry.LocalMachine.OpenSubKey(PluginKey));
        }
    }
}
