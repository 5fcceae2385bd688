/*
 * Hosts DataTransfers as a WCF service whose endpoints come from configuration, running until
 * console input arrives.
 */
using System;
using System.ServiceModel;

namespace WCFDataTransfers
{
    class RunServies
    {
        static void Main(string[] args)
        {
            ServiceHost host = new ServiceHost(typeof(DataTransfers));
            host.Open();

            Console.Write("服务中......");

            // The host stays open until two Console.Read calls return.
            Console.Read();
            Console.Read();
        }
    }
}
