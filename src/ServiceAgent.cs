using System;
using System.ServiceProcess;

namespace FenreTec
{
    /// <summary>
    /// Windows service that runs the Agent polling loop between start and stop.
    /// </summary>
    public class ServiceAgent : ServiceBase
    {
        public ServiceAgent()
        {
            ServiceName = Agent.SERVICENAME;
        }

        protected override void OnStart(string[] args)
        {
            Agent.Start();
        }

        protected override void OnStop()
        {
            Agent.Stop();
        }
    }
}
