using System;
using System.ServiceProcess;

namespace FenreTec
{
    static class Program
    {
        static void Main()
        {
            try
            {

                // Blocks until the service control manager stops the service.
                ServiceBase.Run(new ServiceAgent());

            }
            catch (Exception ex)
            {

                // Anything thrown at startup, including running outside the service manager, only
                // goes to the event log.
                Agent.LogError("Main", ex);

            }
        }
    }
}
