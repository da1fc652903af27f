/*
 * Runs the catalogue synch as a Windows service. Main hands one SynchService to the service
 * runtime, and the start and stop callbacks pass straight on to ServiceLayer.Start and
 * ServiceLayer.Stop.
 */
using AzureCatalogSynchLib;
using System.ServiceProcess;

namespace AzureCatalogSynchService
{
    /// <summary>
    /// Windows service that runs the synch of ServiceLayer
    /// </summary>
    public class SynchService : ServiceBase
    {
        public SynchService()
        {
            ServiceName = "AzureCatalogSynch";
        }

        protected override void OnStart(string[] args)
        {
            ServiceLayer.Start();
        }

        protected override void OnStop()
        {
            ServiceLayer.Stop();
        }

        public static void Main()
        {
            // Run blocks until the service stops, and it starts nothing when the process was not
            // launched by the service control manager.
            ServiceBase.Run(new SynchService());
        }
    }
}
