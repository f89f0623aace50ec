using System;
using System.Linq;
using System.ServiceModel;
using MinoTia.WSEventing.Common;
using MinoTia.WSEventing;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.ServiceModel.Dispatcher;
using EISContracts.DataContracts;
using MinoTia.EIS.Cache;
using System.Xml;
using MinoTia.Tracing;
using System.Reflection;

/// Implementation of ISubscriber contract defined in EISContracts.EISResources
/// Exposed as web service from EISServicehostHttps/Subscriber.svc 
/// and EISServicehostHttp/Subscriber.svc

namespace MinoTia.EIS
{
    public class Subscriber : ISubscribe
    {
        /// <summary>
        /// the number of days to expiration of the event
        /// default:  20 years.
        /// this allows to override the Expires parameter provided by the consumer on the WS-eventing
        /// when it calls Subscribe
        /// </summary>
        private static int daysToExpiration = 365 * 20;
        
        /// <summary>
        /// the manager of the Web-Events
        /// </summary>
        private static SubscriptionManagerService manager = new SubscriptionManagerService();

        /// <summary>
        /// static constructor.   
        /// Initializes data members necessary to process the Subscription requests
        /// and activates a WSeventing library
        /// </summary>
        static Subscriber()
        {
            // Timing and tracing wrap every method the same way: start is captured first, and the
            // finally block reports exit even when the body throws.
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry( MethodBase.GetCurrentMethod(), start);
            try
            {
                // Runs once per AppDomain before the first Subscribe or Unsubscribe; an exception
                // here leaves the type unusable for the process lifetime.
                if (!DTOCache.IsLoaded)
                    DTOCache.LoadCache();
                //gets the daysToExpiration from config file
                string daysToExpirationS = Minotia.Configuration.ConfigurationManager.ServiceAppSettings["ExpirationInterval"];
                // A missing ExpirationInterval key keeps the 20-year default from the field
                // initializer.
                if (daysToExpirationS != null)
                {
                    // TryParse sets daysToExpiration to 0 on failure, so the default has to be
                    // restored below. A parsed zero or negative value is kept and yields
                    // subscriptions that already expired.
                    if (!Int32.TryParse(daysToExpirationS, out daysToExpiration))//bad input
                        daysToExpiration = 365 * 20; //20 years by default
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }

        }

        /// <summary>
        /// Implements the Subscribe method of ISubscribe interface
        /// </summary>
        /// <param name="endpointAddress">where the clients wants the results sent (will be sent using "echoBinding.IEchoService service")</param>
        /// <param name="domainIdentifier">The domain Identifier. Can be null. Subscription applies to enties in this domain</param>
        /// <param name="entityIdentifier">Identifier of the entity of interest or null</param>
        /// <param name="entityTypeIdentifier">Entity type of the Entity of interest or null</param>
        /// <returns></returns>
        public string Subscribe(string endpointAddress, string domainIdentifier, string entityTypeIdentifier, string entityIdentifier)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), start);
            try
            {
              
                SubscribeRequest request = new SubscribeRequest();
                request.SubscriptionTopic = Topic.Value;
                request.Delivery = new Delivery();
                request.Delivery.DeliveryMode = "http://schemas.xmlsoap.org/ws/2004/08/eventing/DeliveryModes/Push";//subscriber to this service sets the service to push the responses to its endpointAddress
                // A null or non-absolute endpointAddress throws here, before anything is
                // registered with the manager.
                request.Delivery.NotifyTo = new EndpointAddress(new Uri(endpointAddress));

                // The service ignores any Expires the client might want; every subscription lasts
                // daysToExpiration days from local now, e.g. 30 in config gives now + 30 days.
                request.Expires = new Expires(DateTime.Now.Add(System.TimeSpan.FromDays(daysToExpiration)));//expiration is set by the service, not by the client
                XmlNamespaceManager ns = new XmlNamespaceManager(new XmlDocument().NameTable);
                // The nsmgr prefix in the filter expressions below resolves through this mapping.
                ns.AddNamespace("nsmgr", "urn://EISDataContracts");
                // Each given identifier adds one equality test, joined with "and", so all non-null
                // criteria must match. If all three are null no filter is set and the subscriber
                // gets every event on the topic.
                string filter = "";
                if (entityIdentifier != null)
                    filter += "//nsmgr:entity/nsmgr:Identifier =" + XPathLiteral(entityIdentifier);

                if (domainIdentifier != null)
                {
                    if (filter != "")
                        filter += " and ";
                    filter += "//nsmgr:entity/nsmgr:DomainIdentifier = " + XPathLiteral(domainIdentifier) + " ";
                }
                if (entityTypeIdentifier != null)
                {
                    if (filter != "")
                        filter += " and ";
                    filter += "//nsmgr:entity/nsmgr:EntityTypeIdentifier= " + XPathLiteral(entityTypeIdentifier);
                }
                if (filter != "")
                    request.Filter = new XPathMessageFilter(filter, ns);

               
                SubscribeResponse res = manager.Subscribe(request);

                // The identifier returned here is the value Unsubscribe expects.
                return res.SubscriptionManager.Identifier.Value.ToString();
                
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
                
        }

        /// <summary>
        /// Implements Unsubscribe method of ISubscribe contract.
        /// </summary>
        /// <param name="subscriptionIdentifier">SubscriptionIdentitier provided by Subscribe method</param>
        public void Unsubscribe(string subscriptionIdentifier)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), start);
            try
            {
               
                UnsubscribeRequest request = new UnsubscribeRequest(new Identifier(subscriptionIdentifier));
                
                manager.Unsubscribe(request);
               
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
            
            
        }

        /// <summary>
        /// Builds an XPath string literal for the value, so that it cannot change the filter expression
        /// </summary>
        /// <param name="value">the value to quote</param>
        /// <returns>the quoted XPath literal</returns>
        private static string XPathLiteral(string value)
        {
            // No quote character in the value means plain single quotes already form a literal it
            // cannot end early.
            if (!value.Contains("'"))
                return "'" + value + "'";
            // A value with ' but no " can be wrapped in double quotes.
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            // Values holding both quote kinds become concat() of single-quoted pieces with each '
            // emitted as "'"; for example a'b"c gives concat('a',"'",'b"c').
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

    }//class Subscriber


}//namespace EIS
