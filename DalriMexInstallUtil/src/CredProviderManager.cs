using System;
using System.IO;
using System.Reflection;
using log4net;
using Microsoft.Win32;

namespace DalriMex.CredentialProvider.Registration
{
    /// <summary>
    /// The action ExecuteDefaultAction performs.
    /// </summary>
    public enum OperationMode
    {
        REGISTER_CP,
        ENABLE_CP,
        UNREGISTER_CP
    }

    /// <summary>
    /// What the manager is asked to do. A class, so callers can switch OpMode in place on
    /// mgr.CpInfo between calls.
    /// </summary>
    public class CredProviderInfo
    {
        public OperationMode OpMode { get; set; }
    }

    /// <summary>
    /// Registers the agent's credential provider (the logon screen's C++ DLL, installed beside
    /// this program) as an in-process COM class and as a logon credential provider, enables it,
    /// or removes both registrations.
    /// </summary>
    public class CredProviderManager
    {
        /// <summary>
        /// CLSID of the agent's credential provider. It names both the COM class key and the
        /// credential provider key.
        /// </summary>
        private static readonly Guid PROVIDER_CLSID = new Guid("C6A36495-B638-449A-861A-7A3972E5191E");
        private static readonly string PROVIDER_NAME = "DalriMex Credential Provider";
        private static readonly string PROVIDER_DLL = "DalriMexCredentialProvider.dll";

        private static readonly string CLSID_ROOT = "SOFTWARE\\Classes\\CLSID";
        private static readonly string PROVIDERS_ROOT =
            "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\Credential Providers";

        /// <summary>
        /// A DWORD under the provider key; nonzero hides the provider from the logon screen.
        /// Enabling removes it.
        /// </summary>
        private static readonly string DISABLED_VALUE = "Disabled";

        /// <summary>
        /// The install folder is wherever this executable sits, as for the rest of the installer.
        /// </summary>
        private static readonly string PROVIDER_DLL_FULL_PATH = Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), PROVIDER_DLL);

        private static readonly string CLSID_KEY = "{" + PROVIDER_CLSID.ToString().ToUpperInvariant() + "}";

        private static ILog m_logger = LogManager.GetLogger("DalriMex.CredentialProvider.Registration");

        public CredProviderInfo CpInfo { get; private set; }

        private CredProviderManager()
        {
            CpInfo = new CredProviderInfo();
        }

        /// <summary>
        /// A new manager whose OpMode is REGISTER_CP until the caller sets it.
        /// </summary>
        public static CredProviderManager GetManager()
        {
            return new CredProviderManager();
        }

        /// <summary>
        /// Does what CpInfo.OpMode says. Registry errors propagate to the caller.
        /// </summary>
        public void ExecuteDefaultAction()
        {
            switch (CpInfo.OpMode)
            {
                case OperationMode.REGISTER_CP:
                    Register();
                    break;
                case OperationMode.ENABLE_CP:
                    Enable();
                    break;
                case OperationMode.UNREGISTER_CP:
                    Unregister();
                    break;
                default:
                    throw new ArgumentOutOfRangeException("OpMode", CpInfo.OpMode, "Unknown operation mode");
            }
        }

        private static string ClsidSubKey
        {
            get { return CLSID_ROOT + "\\" + CLSID_KEY; }
        }

        private static string ProviderSubKey
        {
            get { return PROVIDERS_ROOT + "\\" + CLSID_KEY; }
        }

        /// <summary>
        /// The logon screen runs natively, so on a 64-bit system the keys go to the 64-bit view
        /// even when this program runs as a 32-bit process.
        /// </summary>
        private static RegistryKey OpenLocalMachine()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default);
        }

        private void Register()
        {
            // The DLL is registered even if missing: the logon screen skips a provider it cannot
            // load, and a later repair install puts the file in place.
            if (!File.Exists(PROVIDER_DLL_FULL_PATH))
            {
                m_logger.WarnFormat("Credential provider DLL not found: {0}", PROVIDER_DLL_FULL_PATH);
            }

            using (RegistryKey hklm = OpenLocalMachine())
            {
                using (RegistryKey clsid = hklm.CreateSubKey(ClsidSubKey))
                {
                    m_logger.DebugFormat("Writing {0}", clsid.ToString());
                    clsid.SetValue("", PROVIDER_NAME);
                    using (RegistryKey inproc = clsid.CreateSubKey("InprocServer32"))
                    {
                        inproc.SetValue("", PROVIDER_DLL_FULL_PATH);
                        inproc.SetValue("ThreadingModel", "Apartment");
                    }
                }

                using (RegistryKey provider = hklm.CreateSubKey(ProviderSubKey))
                {
                    m_logger.DebugFormat("Writing {0}", provider.ToString());
                    provider.SetValue("", PROVIDER_NAME);
                }
            }
            m_logger.InfoFormat("Registered {0} {1} ({2})", PROVIDER_NAME, CLSID_KEY, PROVIDER_DLL_FULL_PATH);
        }

        private void Enable()
        {
            using (RegistryKey hklm = OpenLocalMachine())
            using (RegistryKey provider = hklm.OpenSubKey(ProviderSubKey, true))
            {
                if (provider == null)
                {
                    throw new InvalidOperationException(string.Format(
                        "Credential provider {0} is not registered, cannot enable it", CLSID_KEY));
                }
                m_logger.DebugFormat("Removing {0} from {1}", DISABLED_VALUE, provider.ToString());
                provider.DeleteValue(DISABLED_VALUE, false);
            }
            m_logger.InfoFormat("Enabled {0} {1}", PROVIDER_NAME, CLSID_KEY);
        }

        private void Unregister()
        {
            // Missing keys are not an error, so uninstalling twice, or after a failed install,
            // succeeds.
            using (RegistryKey hklm = OpenLocalMachine())
            {
                m_logger.DebugFormat("Deleting {0}\\{1}", hklm.ToString(), ProviderSubKey);
                hklm.DeleteSubKeyTree(ProviderSubKey, false);
                m_logger.DebugFormat("Deleting {0}\\{1}", hklm.ToString(), ClsidSubKey);
                hklm.DeleteSubKeyTree(ClsidSubKey, false);
            }
            m_logger.InfoFormat("Unregistered {0} {1}", PROVIDER_NAME, CLSID_KEY);
        }
    }
}
