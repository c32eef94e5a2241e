using Microsoft.Win32;

namespace FAC_Config.TwoFactorAuth
{
  using System;
  using System.Security.AccessControl;
  using System.Security.Principal;
  using System.Threading;
  using DalriMex.Shared.Settings;

  public class TFASettings
  {
    /// <summary>
    /// Same GUID as the last segment of IIS_AgentSubKey; keep the two in step.
    /// </summary>
    public static Guid ConfigUuid { get { return new Guid("{62de74d4-902b-44ee-8741-4f046b0e2583}"); } }
    private static log4net.ILog m_logger = log4net.LogManager.GetLogger("Settings");
    #region App.config values
    const String IIS_AgentSubKey = "SOFTWARE\\Garleto\\DalriMex_v1.0\\Plugins\\62de74d4-902b-44ee-8741-4f046b0e2583";
    private static DalriMex.Shared.Settings.DalriMexDynamicSettings m_settings = new DalriMex.Shared.Settings.DalriMexDynamicSettings(ConfigUuid);
    private static readonly SecurityIdentifier ADMIN_GROUP = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly SecurityIdentifier IIS_GROUP = new SecurityIdentifier("S-1-5-32-568");
    private static readonly SecurityIdentifier USERS_GROUP = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
    #endregion
    private static void ShowSecurity(RegistrySecurity security)
    {
      foreach (RegistryAccessRule ace in security.GetAccessRules(true, true, typeof(NTAccount)))
      {
        m_logger.DebugFormat("           User: {0}", ace.IdentityReference);
        m_logger.DebugFormat("           Type: {0}", ace.AccessControlType);
        m_logger.DebugFormat("         Rights: {0}", ace.RegistryRights);
        m_logger.DebugFormat("    Inheritance: {0}", ace.InheritanceFlags);
        m_logger.DebugFormat("    Propagation: {0}", ace.PropagationFlags);
        m_logger.DebugFormat("      Inherited? {0}", ace.IsInherited);
      }
    }
    public static void SetRegistryAcls(String subkey)
    {
      // CreateSubKey opens the key if present and creates it otherwise; both need write access to
      // HKLM, so this must run elevated.
      using (RegistryKey rootKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(subkey))
      {
        if (rootKey != null)
        {
          m_logger.InfoFormat("Setting ACLs on {0}", rootKey.Name);

          // Set Administrators to have full access recursively
          RegistryAccessRule administratorsAce = new RegistryAccessRule(ADMIN_GROUP,
              RegistryRights.FullControl,                                                          //permissions
              InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,                  //inheritance
              PropagationFlags.None,                                                               // propagation
              AccessControlType.Allow);

          // Set IIS to have read access recursively
          RegistryAccessRule iisAce = new RegistryAccessRule(IIS_GROUP,
              RegistryRights.ExecuteKey,                                                           //permissions
              InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,                  //inheritance
              PropagationFlags.None,                                                               // propagation
              AccessControlType.Allow);

          RegistrySecurity sec = rootKey.GetAccessControl();
          
          if (m_logger.IsDebugEnabled)
          {
            m_logger.DebugFormat("{0} before update:", rootKey.Name);
            ShowSecurity(sec);
          }

          sec.SetAccessRuleProtection(true, false); // isProtected=true, preserveInheritance=false - this removes all inherited rules and prevents parents from setting rules
          // Explicit rules already on the key survive; only inherited ones were dropped, so the
          // key ends with those plus the two added here.
          sec.AddAccessRule(administratorsAce);
          sec.AddAccessRule(iisAce);
          rootKey.SetAccessControl(sec);


          if (m_logger.IsDebugEnabled)
          {
            m_logger.DebugFormat("{0} after update: ", rootKey.Name);
            ShowSecurity(sec);
          }
        }
      }

    }

    /// <summary>
    /// Members bind at run time, e.g. Store.Gen_FacHost, so a misspelled setting name is not caught
    /// at compile time.
    /// </summary>
    public static dynamic Store { get { return m_settings; } }
    /// <summary>
    /// Stored as ints in the defaults below, so these numbers are the saved format; renumbering
    /// changes what existing settings mean.
    /// </summary>
    public enum AuthFailActions
    {
      AUTH_FAIL_ACTION_BLOCK = 0,
      AUTH_FAIL_ACTION_ALLOW = 1
    }
    public enum NoUserTokenActions
    {
      AUTH_NO_TOKEN_BLOCK = 0,
      AUTH_NO_TOKEN_ALLOW = 1
    }
    /// <summary>
    /// Runs before Main, a member of this class, so defaults are registered before Logging.Init,
    /// even by an instance that then exits on the mutex check.
    /// </summary>
    static TFASettings()
    {
      dynamic settingsObject = m_settings;
      var basepath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
      // E.g. an assembly in C:\A\B\bin gives iis_up1_full C:\A, so the CA file defaults to
      // C:\A\garleto_ca.crt.
      var iis_up1_full = System.IO.Directory.GetParent(System.IO.Directory.GetParent(basepath).FullName).FullName;
      

      settingsObject.SetDefault("Gen_FacHost", "192.168.0.123");
      settingsObject.SetDefault("Gen_AdminName", "admin");
      try
      {
        settingsObject.SetDefaultEncryptedSetting("Gen_RestAPIKey", "garleto");
      }
      catch (System.Security.Cryptography.CryptographicException)
      {
        // setting the encrypted default failed, set the encrypted setting directly
        settingsObject.SetEncryptedSetting("Gen_RestAPIKey", "garleto");
      }
      settingsObject.SetDefault("Gen_VerifyServerCert", false);
      settingsObject.SetDefault("Gen_ServerSubjName", "FAC-VM0A12001111");
      settingsObject.SetDefault("Gen_CACertificateFile", iis_up1_full + "\\garleto_ca.crt");

      // Must come before the Gen_InternalOwaHost default, which reads this value.
      settingsObject.SetDefault("Gen_OwaHost", "localhost");

      // The host used to access the 2FA URL internally.
      settingsObject.SetDefault("Gen_InternalOwaHost", settingsObject.Gen_OwaHost);
      settingsObject.SetDefault("Gen_2faRoot", "/garleto/login2fa");
      settingsObject.SetDefault("Gen_OwaRoot", "/owa/");
      settingsObject.SetDefault("Gen_EcpRoot", "/ecp/");
      settingsObject.SetDefault("Gen_ExchangeVersion", "Exchange 2016");


      settingsObject.SetDefault("Auth_ProtectionDisabled", 0);
      settingsObject.SetDefault("Auth_NumRetries", 3);
      settingsObject.SetDefault("Auth_Timeout", 5);
      settingsObject.SetDefault("Auth_FailAction", (int)AuthFailActions.AUTH_FAIL_ACTION_BLOCK);
      settingsObject.SetDefault("Auth_NoUserTokenAction", (int)NoUserTokenActions.AUTH_NO_TOKEN_BLOCK);
      settingsObject.SetDefault("Auth_CacheCredPeriod", 30);
      settingsObject.SetDefault("Auth_TestIP", "");
      settingsObject.SetDefault("Auth_RealmBased", false);
      settingsObject.SetDefault("Auth_AllowAdminOTP", false);
      settingsObject.SetDefault("Auth_AdminOverrideNames", new string[] {});
      settingsObject.SetDefault("Dom_IncludedInTFA", new string[] {});
      settingsObject.SetDefault("EU_UserList", new string[] {});
    }
    // Held for the life of the program, so the collector cannot finalize and release a mutex.
    private static readonly System.Collections.Generic.List<Mutex> s_appMutexes = new System.Collections.Generic.List<Mutex>();
    /// <summary>
    /// Throws TimeoutException when the mutex is held elsewhere past 50 ms or cannot be opened;
    /// otherwise this thread owns it until it exits.
    /// </summary>
    private static void CreateSingleMutex(string mutexName, MutexSecurity securitySettings)
    {
      bool createNew = false;
      try
      {
        Mutex appMutex = null;
        { // explicitly call constructor with no initial owner, rather than default, to ensure we can get the lock.
          bool createdNew; // unused
          appMutex = new Mutex(false, mutexName, out createdNew, securitySettings);
          s_appMutexes.Add(appMutex);
        }
        try
        {
          // An abandoned mutex raises AbandonedMutexException yet still gives this thread
          // ownership, so that case counts as acquired.
          if (!appMutex.WaitOne(50, false))
          {
            createNew = true;
          }
        }
        catch (AbandonedMutexException)
        {
        }
      }
      catch (UnauthorizedAccessException)
      {
        // This occurs when trying to create a mutex against an existing mutex with security
        // that doesn't allow access.
        createNew = true;
      }
      if (createNew)
      {
        throw new TimeoutException(string.Format("App Mutex already in use: {0}", mutexName));
      }
    }

    // create the mutexes for the installer.
    private static void CreateMutexesForInstaller(string localMutexName)
    {
      // The Global\ prefix makes the name visible across sessions; the bare name is local to the
      // caller's session.
      string globalMutexName = string.Format("Global\\{0}", localMutexName);
      // Everyone gets full control so instances under other accounts open the same mutex rather
      // than failing with UnauthorizedAccessException.
      MutexAccessRule appMutexAce = new MutexAccessRule(
          new SecurityIdentifier(WellKnownSidType.WorldSid, null),         //account
          MutexRights.FullControl,                                         //permission
          AccessControlType.Allow                                          //type
          );
      MutexSecurity appMutexSecurity = new MutexSecurity();
      appMutexSecurity.AddAccessRule(appMutexAce);
      // Note: the session local mutex should be unneescary, as this should only ever run in session 0.
      //  however we create one anyway, to be consistant (and to allow testing in sessions other than 0)
      CreateSingleMutex(localMutexName, appMutexSecurity);
      // this is the guard for Session 0 only.
      CreateSingleMutex(globalMutexName, appMutexSecurity);
    }

    /// <summary>
    /// Windows Forms needs a single-threaded apartment for clipboard and common dialogs.
    /// </summary>
    [STAThread]
    static void Main(String[] args)
    {
      try
      {
        // Before logging is set up, so a second instance exits without writing a log.
        CreateMutexesForInstaller("Garleto_FAC_OWA_Agent_Running");
      }
      catch (TimeoutException)
      {
        // Mutex existed, exit.
        return;
      }

      DalriMex.Shared.Logging.Logging.Init();
      var runConfiguration = true;
      foreach (String arg in args)
      {
        // Exact, case-sensitive match; later arguments are not examined.
        if (arg.Equals("/postinstall"))
        {
          runConfiguration = false;
          new TFASettings();
          SetRegistryAcls(IIS_AgentSubKey);
          // Relative to this assembly's folder; each is removed separately, so one failure does
          // not stop the others.
          var deletedirs = new string[] { "Globals", "Interfaces", "Logging", "Properties", "Registration", "Settings", "Types", "obj" };

          var fullpath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
          foreach (var d in deletedirs)
          {
            var rmpath = fullpath + "\\" + d;
            try
            {
              if (System.IO.Directory.Exists(rmpath))
              {
                System.IO.Directory.Delete(rmpath, true);
              }
            }
            catch (Exception)
            {
              // swallow exceptions. They aren't important to the installer.
            }

          }

          break;
        }
      }
      if (runConfiguration)
      {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        System.Windows.Forms.Application.Run(new Configuration());
      }
    }
  }
}
