/*
 * Entry point that hands one Service1 instance to ServiceBase.Run, which blocks while the service
 * control manager drives it.
 */
using System.ServiceProcess;

namespace SelviTo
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
				new Service1() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
