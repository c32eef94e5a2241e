/*
 * Exercises the dynamic settings store against the real HKLM registry, with each test writing
 * under a plugin key named by a fresh GUID and the RegistrySnapshot field putting the agent's
 * registry tree back when xUnit disposes the test class. The tests pin down several behaviours:
 * member reads fall back to defaults, stored values come back typed like their default, enums and
 * encrypted values have their own storage form, and a sub-key can list and delete its values.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using DalriMex.Shared;
using DalriMex.Shared.Settings;
using Microsoft.Win32;
using Xunit;

namespace DalriMex.Tests
{
    public class SettingsStoreTests : IDisposable
    {
        /// <summary>
        /// Created before the store writes anything, so Dispose restores the tree as it was before
        /// this test; xUnit builds a new class instance for every test.
        /// </summary>
        private readonly RegistrySnapshot m_registry = new RegistrySnapshot();
        private readonly Guid m_uuid = Guid.NewGuid();
        /// <summary>
        /// Declared dynamic so that reads and writes like m_store.Gen_FacHost go through the
        /// store's dynamic member lookup.
        /// </summary>
        private readonly dynamic m_store;

        public SettingsStoreTests()
        {
            m_store = new DalriMexDynamicSettings(m_uuid);
        }

        public void Dispose() => m_registry.Dispose();

        [Fact]
        public void MissingMemberWithoutDefaultThrowsAndDefaultIsReturnedUntilStored()
        {
            // A member with neither a stored value nor a default must throw KeyNotFoundException;
            // the cast to object forces the dynamic read inside the lambda.
            Assert.Throws<KeyNotFoundException>(() => (object)m_store.Gen_FacHost);
            m_store.SetDefault("Gen_FacHost", "host.example");
            Assert.Equal("host.example", (string)m_store.Gen_FacHost);
            m_store.Gen_FacHost = "other";
            Assert.Equal("other", (string)m_store.Gen_FacHost);
        }

        [Fact]
        public void StoredValuesReadBackAsTheTypeOfTheirDefault()
        {
            m_store.SetDefault("Flag", false);
            m_store.SetDefault("Count", 3);
            m_store.SetDefault("List", new string[0]);
            m_store.Flag = true;
            m_store.Count = 7;
            m_store.List = new[] { "a", "b" };
            m_store.Stamp = 1234567890123L;

            // Flag was written as a bool after a bool default, so it must read back as bool and be
            // kept as a DWord. Stamp has no default and a long value, so a QWord is expected.
            Assert.IsType<bool>(m_store.Flag);
            Assert.True((bool)m_store.Flag);
            Assert.Equal(7, (int)m_store.Count);
            Assert.Equal(new[] { "a", "b" }, (string[])m_store.List);
            Assert.Equal(1234567890123L, (long)m_store.Stamp);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DalriMexDynamicSettings.ROOT_KEY + "\\Plugins\\" + m_uuid))
            {
                Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("Flag"));
                Assert.Equal(RegistryValueKind.QWord, key.GetValueKind("Stamp"));
                Assert.Equal(RegistryValueKind.MultiString, key.GetValueKind("List"));
            }
        }

        [Fact]
        public void EnumIsStoredAsItsName()
        {
            m_store.CounterDirty = COUNTER_DIRTY.YES;
            Assert.Equal("YES", (string)m_store.CounterDirty);
        }

        [Fact]
        public void EncryptedSettingRoundTripsAndIsNotStoredInClear()
        {
            m_store.SetDefaultEncryptedSetting("Gen_RestAPIKey", "<default>");
            Assert.Equal("<default>", (string)m_store.GetEncryptedSetting("Gen_RestAPIKey"));
            m_store.SetEncryptedSetting("Gen_RestAPIKey", "s3cret");
            Assert.Equal("s3cret", (string)m_store.GetEncryptedSetting("Gen_RestAPIKey"));
            // GetSetting returns the raw stored text, which must differ from the plain secret.
            Assert.NotEqual("s3cret", (string)m_store.GetSetting("Gen_RestAPIKey"));
            Assert.Throws<KeyNotFoundException>(() => (object)m_store.GetEncryptedSetting("Other"));
        }

        [Fact]
        public void ValueThatDoesNotDecryptThrows()
        {
            m_store.Broken = "not base64!";
            // Text that is not Base64 fails before any decryption with FormatException, while
            // valid Base64 of eight arbitrary bytes gets as far as decryption and fails there with
            // CryptographicException.
            Assert.Throws<FormatException>(() => (object)m_store.GetEncryptedSetting("Broken"));
            m_store.Garbage = Convert.ToBase64String(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            Assert.Throws<CryptographicException>(() => (object)m_store.GetEncryptedSetting("Garbage"));
        }

        [Fact]
        public void SubSettingsListAllValuesAndDeleteSettingsRemovesThem()
        {
            dynamic sub = new DalriMexDynamicSettings(m_uuid, "User_Cache\\DOM\\USER");
            // A sub-key with no values yields null rather than an empty dictionary; once
            // DeleteSettings removes both names, an empty dictionary is expected instead.
            Assert.Null(sub.GetSubSettings());
            sub.SetSetting("2601010", "a");
            sub.UserSalt = "salt";
            Dictionary<string, object> all = sub.GetSubSettings();
            Assert.Equal(2, all.Count);
            Assert.Equal("a", all["2601010"]);
            sub.DeleteSettings(new[] { "2601010", "UserSalt" });
            Assert.Empty((Dictionary<string, object>)sub.GetSubSettings());
        }
    }
}
