/*
 * Opens one WCF ServiceHost for each type in Services, whose endpoints come from the application
 * configuration, prints every endpoint address of every host, and then blocks the main thread for
 * good so the hosts keep listening until the process is stopped from outside.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;

namespace MinoTia.EIS.Host
{
    /// <summary>
    /// Hosts the five services with the endpoints of App.config until the process is stopped.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The order here is the order in which hosts are opened and their endpoints printed.
        /// </summary>
        public static readonly Type[] Services =
        {
            typeof(AdministrationImpl), typeof(EntityManagementImpl), typeof(LinkAlgorithmManagement),
            typeof(QueryFunctionsImpl), typeof(Subscriber)
        };

        public static void Main()
        {
            foreach (ServiceHost host in Open())
                foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
                    Console.WriteLine("{0} listens at {1}", host.Description.ServiceType.Name, endpoint.Address.Uri);
            // The hosts are never closed here; they live as long as the process.
            Thread.Sleep(Timeout.Infinite);
        }

        public static List<ServiceHost> Open()
        {
            List<ServiceHost> hosts = new List<ServiceHost>();
            foreach (Type service in Services)
            {
                // Each host is opened right after it is made, so an exception from one Open leaves
                // this method and no later service in the array gets opened.
                ServiceHost host = new ServiceHost(service);
                host.Open();
                hosts.Add(host);
            }
            return hosts;
        }
    }
}
