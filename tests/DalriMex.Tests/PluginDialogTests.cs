/*
 * Tests the two-factor plugin's settings dialog by opening it through FormRunner, setting controls
 * by name and pressing its buttons, then checking values under the plugin key, secrets read back
 * through Settings.Store, and a DWord bit field under the core key whose name is the plugin id in
 * capitals. The constructor leaves no plugin key and no state value, with AvailableDomains set to
 * ".:.", so a test that refuses input can check that neither key nor state was created. Tests that
 * save untick both certificate checks through NoCertificateCheck first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.Linq;
using System.Reflection;
using DalriMex.Plugin.TwoFactorAuth;
using Microsoft.Win32;
using Xunit;

namespace DalriMex.Tests
{
    /// <summary>The plugin's settings dialog, driven through FormRunner.</summary>
    public class PluginDialogTests : IDisposable
    {
        private const string CoreKey = @"SOFTWARE\Garleto\DalriMex_v1.0";
        private const string PluginKey = CoreKey + @"\Plugins\27c65014-b660-4141-b9c4-9d35cfe99ae5";
        private const string StateValue = "27C65014-B660-4141-B9C4-9D35CFE99AE5";
        /// <summary>
        /// Field initializers run before the constructor body, so this object exists before the
        /// plugin key and the state value are removed below.
        /// </summary>
        private readonly RegistrySnapshot m_registry = new RegistrySnapshot();

        public PluginDialogTests()
        {
            // What the installer leaves on a machine with no domain; no plugin settings, no state.
            Registry.LocalMachine.DeleteSubKeyTree(PluginKey, false);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(CoreKey))
            {
                key.SetValue("AvailableDomains", new[] { ".:." }, RegistryValueKind.MultiString);
                // An old state value would change the exact numbers the push-bit tests compare;
                // false makes a missing value no error.
                key.DeleteValue(StateValue, false);
            }
        }

        public void Dispose() => m_registry.Dispose();

        private static List<string> OnForm(Action<dynamic> body) => FormRunner.OnForm("DalriMex.Plugin.TwoFactorAuth.Configuration, DalriMex.Plugin.TwoFactorAuth", body);

        private static dynamic Control(object form, string name) => FormRunner.Control(form, name);

        /// <summary>The server certificates are checked by default, against a CA file this machine lacks: the user unticks it.</summary>
        private static void NoCertificateCheck(object form)
        {
            Control(form, "VerifyCACertCheckBox").Checked = false;
            Control(form, "VerifyCACertCheckBox2").Checked = false;
        }

        private static object Value(string key, string name) => RegistrySnapshot.Value(key, name);

        /// <summary>
        /// Writes the whole DWord, replacing any earlier value rather than adding bits to it.
        /// </summary>
        private static void SetState(int bits)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(CoreKey))
                key.SetValue(StateValue, bits, RegistryValueKind.DWord);
        }

        [Fact]
        public void StoredValuesShow()
        {
            // Written through the settings store, so the API key is stored with the same
            // encryption the dialog reads back.
            dynamic store = Settings.Store;
            store.Gen_FacHost = "fac.test";
            store.SetEncryptedSetting("Gen_RestAPIKey", "stored-key");
            store.Auth_Timeout = 42;
            store.EU_UserList = new[] { @".\bob" };
            // 0x4F holds the 0x40 bit that the Apply test shows is the push bit (0x47 without push
            // is 0x07), so checkPush must show ticked.
            SetState(0x4F);
            OnForm(form =>
            {
                Assert.Equal("fac.test", (string)Control(form, "FACNameIPTextBox").Text);
                Assert.Equal("stored-key", (string)Control(form, "RestAPIKeyTextBox").Text);
                Assert.Equal("42", (string)Control(form, "TimeoutTextBox").Text);
                Assert.True((bool)Control(form, "checkPush").Checked);
                Assert.Equal(@".\bob", (string)Control(form, "ExUserDG").Rows[0].Cells[0].Value);
                // Apply must start disabled because nothing has changed since loading.
                Assert.False((bool)Control(form, "applyButton").Enabled);
            });
        }

        [Fact]
        public void SaveWritesTheKeyEncryptedSecretsAndThePushBit()
        {
            OnForm(form =>
            {
                Control(form, "FACNameIPTextBox").Text = "fac2.test";
                Control(form, "RestAPIKeyTextBox").Text = "new-key";
                Control(form, "EnableOfflineCB").Checked = true;
                Control(form, "SharedSecretTextBox").Text = "secret";
                Control(form, "checkPush").Checked = true;
                NoCertificateCheck(form);
                Control(form, "saveButton").PerformClick();
                Assert.Equal("OK", form.DialogResult.ToString());
            });
            Assert.Equal("fac2.test", Value(PluginKey, "Gen_FacHost"));
            // Each secret must be stored as something other than the typed text, yet
            // GetEncryptedSetting must give the typed text back.
            Assert.NotEqual("new-key", Value(PluginKey, "Gen_RestAPIKey"));
            Assert.Equal("new-key", (string)Settings.Store.GetEncryptedSetting("Gen_RestAPIKey"));
            Assert.NotEqual("secret", Value(PluginKey, "Auth_OfflineSharedSecret"));
            Assert.Equal("secret", (string)Settings.Store.GetEncryptedSetting("Auth_OfflineSharedSecret"));
            // The state value was absent before, and saving with push ticked is expected to store
            // 0x4F, that is 0x40 plus the low bits 0x0F.
            Assert.Equal(0x4F, Value(CoreKey, StateValue));
        }

        [Fact]
        public void ApplyClearsThePushBitKeepsTheOtherBitsAndTheDialogOpen()
        {
            SetState(0x47);
            OnForm(form =>
            {
                Control(form, "checkPush").Checked = false;
                NoCertificateCheck(form);
                Control(form, "applyButton").PerformClick();
                // After Apply the button is disabled again and the dialog stays visible, unlike
                // Save, whose test expects a DialogResult of OK.
                Assert.False((bool)Control(form, "applyButton").Enabled);
                Assert.True((bool)form.Visible);
            });
            // Traced: 0x47 with push unticked becomes 0x07, so only the 0x40 bit is cleared and
            // the other set bits are kept.
            Assert.Equal(0x07, Value(CoreKey, StateValue));
            Assert.Equal("192.168.0.123", Value(PluginKey, "Gen_FacHost"));
        }

        [Fact]
        public void SecondaryServerIsSaved()
        {
            OnForm(form =>
            {
                Control(form, "SecondaryFacCheckBox").Checked = true;
                Control(form, "FACNameIPTextBox2").Text = "127.0.0.2";
                Control(form, "FACAdminTB2").Text = "admin2";
                Control(form, "RestAPIKeyTextBox2").Text = "key2";
                NoCertificateCheck(form);
                Control(form, "saveButton").PerformClick();
            });
            // Ticking the secondary box is expected to be stored as the DWord 1, with the API key
            // stored encrypted like the primary one.
            Assert.Equal(1, Value(PluginKey, "Gen_AltFacEnabled"));
            Assert.Equal("127.0.0.2", Value(PluginKey, "Gen_AltFacHost"));
            Assert.Equal("admin2", Value(PluginKey, "Gen_AltAdminName"));
            Assert.Equal("key2", (string)Settings.Store.GetEncryptedSetting("Gen_AltRestAPIKey"));
        }

        [Fact]
        public void LocalExemptUserIsAddedAsDotBackslashName()
        {
            OnForm(form =>
            {
                // The exempt users tab is selected before its controls are used; with "." picked
                // as the domain the added row is expected as ".\alice".
                Control(form, "TFAConfigTabControl").SelectedTab = Control(form, "ExemptUsersTab");
                Control(form, "ExUserDomDD").SelectedItem = ".";
                Control(form, "tbLocalUser").Text = "alice";
                Control(form, "AddExUserBtn").PerformClick();
                Assert.Equal(@".\alice", (string)Control(form, "ExUserDG").Rows[0].Cells[0].Value);
                NoCertificateCheck(form);
                Control(form, "saveButton").PerformClick();
            });
            // The list comes back as a string array, one entry per exempt user.
            Assert.Equal(new[] { @".\alice" }, Value(PluginKey, "EU_UserList"));
        }

        [Fact]
        public void ChildrenLoadedForANodeTheTreeNoLongerHoldsAreDropped()
        {
            OnForm(form =>
            {
                // Another domain was chosen while the old root's children were loading: the tree was cleared.
                dynamic oldRoot = Control(form, "ExUserDomBrowser").Nodes.Add("old root");
                Control(form, "ExUserDomBrowser").Nodes.Clear();
                // The completed result holds, in order, the node the children were loaded for, the
                // names to show and their directory entries.
                object[] loaded = { oldRoot, new List<string> { "No children" }, new List<DirectoryEntry> { null } };
                // The handler is private, so it is called by reflection with a null sender and
                // event args with no error and not cancelled, as if the worker had finished
                // normally.
                form.GetType().GetMethod("load_child_worker_done", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { null, new RunWorkerCompletedEventArgs(loaded, null, false) });
                // The cleared node is no longer in the tree, so nothing may be added under it.
                Assert.Equal(0, (int)oldRoot.Nodes.Count);
            });
        }

        [Fact]
        public void ApplyWithNothingChangedWritesNothing()
        {
            OnForm(form => Control(form, "applyButton").PerformClick());
            // With no change, Apply must not even create the plugin key.
            Assert.Null(Registry.LocalMachine.OpenSubKey(PluginKey));
        }

        [Theory]
        [InlineData(null, "FACNameIPTextBox", " ", "Please set the Name/IP of the TalviTra to connect to")]
        [InlineData("SecondaryFacCheckBox", "FACNameIPTextBox2", "", "Please set the Name/IP of the secondary TalviTra to connect to")]
        [InlineData(null, "TimeoutTextBox", "301", "The timeout value must be from 0 to 300 seconds")]
        [InlineData("EnableOfflineCB", "SharedSecretTextBox", "", "The shared secret must be configured when offline token validation is enabled.")]
        [InlineData("UserGroupCacheCB", "UserGroupCacheTB", "x", "The user group cache lifetime must be a positive 32-bit integer >= 0.")]
        public void BadInputIsRefusedWithItsMessageAndNothingIsWritten(string tick, string field, string text, string message)
        {
            // Each row ticks the box that turns its field's check on, if any, sets one bad text
            // and saves: " " is a host of only whitespace, 301 is one past the 300-second limit
            // and "x" is not a number.
            List<string> boxes = OnForm(form =>
            {
                if (tick != null)
                    Control(form, tick).Checked = true;
                Control(form, field).Text = text;
                NoCertificateCheck(form);
                Control(form, "saveButton").PerformClick();
                Assert.True((bool)form.Visible);
            });
            // The returned list must hold exactly the one message for that row, with no other box
            // before or after it.
            Assert.Equal(new[] { message }, boxes);
            Assert.Null(Registry.LocalMachine.OpenSubKey(PluginKey));
            // The state value must stay absent too, so a refused Save writes no bits either.
            Assert.Null(Value(CoreKey, StateValue));
        }
    }
}
