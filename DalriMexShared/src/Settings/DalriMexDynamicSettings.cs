/*
 * Stores settings as values of one registry key under HKEY_LOCAL_MACHINE, one instance per key:
 * the root key, a plugin's key named by its lowercase Guid, or a subkey of that. Defaults
 * registered with SetDefault and SetDefaultEncryptedSetting live only in memory and are used on
 * reads when the registry has no value. A default also fixes the type a stored value is converted
 * to. Writes map .NET types to registry kinds that GetSetting can convert back, and encrypted
 * settings are sealed with DPAPI at machine scope and stored as Base64 text through the same write
 * path.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DalriMex.Shared.Settings
{
    /// <summary>
    /// Settings kept as values of one key under HKLM\SOFTWARE\Garleto\DalriMex_v1.0, read and
    /// written as dynamic members (store.Gen_FacHost). A read returns the stored value in the
    /// type of its default, else the default, else throws KeyNotFoundException.
    /// </summary>
    public class DalriMexDynamicSettings : DynamicObject
    {
        public const string ROOT_KEY = @"SOFTWARE\Garleto\DalriMex_v1.0";

        /// <summary>
        /// Relative to HKLM; each read, write and delete opens the key anew, so no handle is held
        /// between calls.
        /// </summary>
        private readonly string m_keyPath;
        /// <summary>
        /// Names compare without case, so SetDefault("Port", ...) also serves a read of "port".
        /// </summary>
        private readonly Dictionary<string, object> m_defaults = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> m_encryptedDefaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public DalriMexDynamicSettings() : this(ROOT_KEY) { }

        public DalriMexDynamicSettings(Guid pluginUuid) : this(PluginKey(pluginUuid)) { }

        /// <summary>
        /// Example: subKey "Cache" gives ROOT_KEY\Plugins\&lt;guid in lowercase&gt;\Cache.
        /// </summary>
        public DalriMexDynamicSettings(Guid pluginUuid, string subKey) : this(PluginKey(pluginUuid) + "\\" + subKey) { }

        public DalriMexDynamicSettings(string keyPath)
        {
            m_keyPath = keyPath;
        }

        private static string PluginKey(Guid uuid)
        {
            return ROOT_KEY + "\\Plugins\\" + uuid.ToString().ToLower();
        }

        /// <summary>
        /// Touches only memory; a null value counts as no default, so the read of a missing value
        /// then throws.
        /// </summary>
        public void SetDefault(string name, object value)
        {
            m_defaults[name] = value;
        }

        public void SetDefaultEncryptedSetting(string name, string value)
        {
            m_encryptedDefaults[name] = value;
        }

        /// <summary>
        /// A missing key reads like a missing value. The registry gives int for DWORD, long for
        /// QWORD and string[] for multi-strings. With a default of true and a stored DWORD 0, the
        /// types differ, so the bool branch gives false. With a default of 5L and a stored DWORD 5,
        /// ChangeType gives 5L.
        /// </summary>
        public object GetSetting(string name)
        {
            object value;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(m_keyPath))
            {
                value = key?.GetValue(name);
            }
            m_defaults.TryGetValue(name, out object defaultValue);
            if (value == null)
            {
                if (defaultValue == null)
                    throw new KeyNotFoundException("Setting " + name + " not found in " + m_keyPath);
                return defaultValue;
            }
            // Without a default, the value comes back in its raw registry type.
            if (defaultValue == null || defaultValue.GetType() == value.GetType())
                return value;
            // Convert.ToInt64 also takes the text "1", but text such as "true" throws
            // FormatException.
            if (defaultValue is bool)
                return Convert.ToInt64(value) != 0;
            // Enums are written by name (see SetSetting). A name that is not defined throws
            // ArgumentException.
            if (defaultValue.GetType().IsEnum)
                return Enum.Parse(defaultValue.GetType(), value.ToString());
            // For example, the text "443" with an int default gives 443. Text that cannot convert
            // throws.
            return Convert.ChangeType(value, defaultValue.GetType());
        }

        public void SetSetting(string name, object value)
        {
            // CreateSubKey creates any missing keys on the path, so the first write makes a
            // plugin's key.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(m_keyPath))
            {
                switch (value)
                {
                    case bool b:
                        key.SetValue(name, b ? 1 : 0, RegistryValueKind.DWord);
                        break;
                    case int i:
                        key.SetValue(name, i, RegistryValueKind.DWord);
                        break;
                    case long l:
                        key.SetValue(name, l, RegistryValueKind.QWord);
                        break;
                    case ulong ul:
                        // The cast keeps the bits, so ulong.MaxValue is stored as the QWORD that
                        // reads back as long -1.
                        key.SetValue(name, unchecked((long)ul), RegistryValueKind.QWord);
                        break;
                    case string[] list:
                        key.SetValue(name, list, RegistryValueKind.MultiString);
                        break;
                    case Enum e:
                        key.SetValue(name, e.ToString(), RegistryValueKind.String);
                        break;
                    default:
                        // Convert.ToString gives "" for null and formats numbers such as doubles
                        // in the current culture.
                        key.SetValue(name, Convert.ToString(value), RegistryValueKind.String);
                        break;
                }
            }
        }

        /// <summary>
        /// An encrypted default is returned as the plain text it was given. A stored value that is
        /// not text counts as missing, bad Base64 throws FormatException, and DPAPI machine scope
        /// lets any account on this machine unseal it.
        /// </summary>
        public string GetEncryptedSetting(string name)
        {
            string stored;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(m_keyPath))
            {
                stored = key?.GetValue(name) as string;
            }
            if (stored == null)
            {
                if (m_encryptedDefaults.TryGetValue(name, out string plain))
                    return plain;
                throw new KeyNotFoundException("Encrypted setting " + name + " not found in " + m_keyPath);
            }
            byte[] clear = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(clear);
        }

        public void SetEncryptedSetting(string name, string value)
        {
            byte[] sealedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.LocalMachine);
            SetSetting(name, Convert.ToBase64String(sealedBytes));
        }

        /// <summary>
        /// Deletes one value. A missing key or a missing value is ignored.
        /// </summary>
        public void DeleteSubSetting(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(m_keyPath, true))
            {
                key?.DeleteValue(name, false);
            }
        }

        public void DeleteSettings(string[] names)
        {
            foreach (string name in names)
                DeleteSubSetting(name);
        }

        /// <summary>Every value of the key by name; null when the key does not exist.</summary>
        public Dictionary<string, object> GetSubSettings()
        {
            // Values come back raw: no defaults and no conversion. An unnamed default value
            // appears under "".
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(m_keyPath))
            {
                if (key == null)
                    return null;
                Dictionary<string, object> all = new Dictionary<string, object>();
                foreach (string name in key.GetValueNames())
                    all[name] = key.GetValue(name);
                return all;
            }
        }

        /// <summary>
        /// Always true, so a missing setting surfaces as the KeyNotFoundException from GetSetting.
        /// </summary>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = GetSetting(binder.Name);
            return true;
        }

        /// <summary>
        /// Each dynamic assignment writes to the registry at once.
        /// </summary>
        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            SetSetting(binder.Name, value);
            return true;
        }
    }
}
