using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace FenreTec
{
    /// <summary>
    /// Registers the agent as an automatic service running as LocalSystem.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            var processInstaller = new ServiceProcessInstaller();
            processInstaller.Account = ServiceAccount.LocalSystem;

            var serviceInstaller = new ServiceInstaller();
            serviceInstaller.ServiceName = Agent.SERVICENAME;
            serviceInstaller.DisplayName = Agent.SERVICEDISPLAY;
            serviceInstaller.Description = Agent.SERVICEDESCRIPTION;
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
