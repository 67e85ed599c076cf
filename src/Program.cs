using System.ServiceProcess;

namespace TerminalService
{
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
				new TerminalService() 
			};
            // Run blocks until the service control manager has stopped every service in the array.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
