using System.ServiceProcess;

namespace WindowsService1
{
    /// <summary>
    /// The process must be started by the Service Control Manager. Launched directly,
    /// ServiceBase.Run cannot connect to it and the service never runs.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            // Blocks until every listed service has stopped.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
