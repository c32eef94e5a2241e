/*
 * Hosts the agent as a Windows service: HostedService creates and starts a new Service each time
 * the service starts and stops it on stop, and HostInstaller registers the service under the same
 * name.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace DalriMex.Service.ServiceHost
{
    /// <summary>
    /// The Windows-service form of the agent, installed by InstallUtil under the name it looks
    /// for; under Mono it runs with mono-service.
    /// </summary>
    class Program
    {
        public const string Name = "TalviTra Agent";

        static void Main()
        {
            ServiceBase.Run(new HostedService());
        }
    }

    public class HostedService : ServiceBase
    {
        private Impl.Service m_service;

        public HostedService()
        {
            ServiceName = Program.Name;
        }

        protected override void OnStart(string[] args)
        {
            // A new Service is created on each start, so logging is initialized and the plugin
            // folders are read again.
            m_service = new Impl.Service();
            m_service.Start();
        }

        protected override void OnStop()
        {
            m_service.Stop();
        }
    }

    /// <summary>
    /// RunInstaller(true) lets InstallUtil find and run this installer.
    /// </summary>
    [RunInstaller(true)]
    public class HostInstaller : Installer
    {
        public HostInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            // The service runs as LocalSystem and starts automatically at boot.
            Installers.Add(new ServiceInstaller { ServiceName = Program.Name, DisplayName = Program.Name, StartType = ServiceStartMode.Automatic });
        }
    }
}
