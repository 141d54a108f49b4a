/*
 * Opens a basic HTTP host for Service at the configured ServiceAddress and then starts the sync
 * worker. Main keeps the process alive afterward, while the test fixture calls Start itself and
 * closes the host it returns.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.Threading;
using DirectorySync;
namespace TalnoZa
{
    public static class Program
    {
        public static void Main()
        {
            Start();
            // Start returns at once, so Main must block here to keep the host open.
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Opens the IService host at ServiceAddress and starts the sync worker.
        /// </summary>
        public static ServiceHost Start()
        {
            string address = ConfigurationManager.AppSettings["ServiceAddress"];
            ServiceHost host = new ServiceHost(typeof(Service), new Uri(address));
            host.AddServiceEndpoint(typeof(IService), new BasicHttpBinding(), string.Empty);
            host.Open();
            ArchiveSyncWorker.GetInstance().StartWorker();
            Logger.Log("Listening on " + address, false);
            return host;
        }
    }
}
