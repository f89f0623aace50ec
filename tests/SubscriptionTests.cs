/*
 * Tests for event subscriptions: each instance starts an HttpListener on a unique path, subscribes
 * it through Eis.Subscriber, makes entity changes and asserts which notifications arrive. The
 * listener callback parses each posted body and queues its Notification element. Received drains
 * that queue on the test thread. Every subscription is recorded so Dispose can unsubscribe it
 * before closing the listener.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Xml.Linq;
using MinoTia.WSEventing;
using Xunit;

namespace MinoTia.EIS.Tests
{
    /// <summary>
    /// Each test listens as a subscriber on a path of its own.
    /// </summary>
    public class SubscriptionTests : IDisposable
    {
        /// <summary>
        /// Namespace for the Notification, Action, entity and Identifier elements; note that
        /// "entity" is lower case.
        /// </summary>
        private static readonly XNamespace Contracts = "urn://EISDataContracts";
        private readonly string type = Eis.NewEntityType();
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each instance gets its own prefix
        /// on port 8091. HttpListener prefixes must end in a slash.
        /// </summary>
        private readonly string address = "http://localhost:8091/" + Guid.NewGuid().ToString("N") + "/";
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Lets the listener's callback thread hand notifications to the test thread.
        /// </summary>
        private readonly BlockingCollection<XElement> received = new BlockingCollection<XElement>();
        private readonly List<string> subscriptions = new List<string>();

        public SubscriptionTests()
        {
            listener.Prefixes.Add(address);
            listener.Start();
            // Only one receive is pending at a time, and Receive starts the next one.
            listener.BeginGetContext(Receive, null);
        }

        private void Receive(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                // Once Dispose closes the listener, this throws, and returning ends the receive
                // loop.
                context = listener.EndGetContext(result);
            }
            catch (Exception)
            {
                return;
            }
            // Starts the next receive before parsing, so a following notification can be accepted
            // meanwhile.
            listener.BeginGetContext(Receive, null);
            using (StreamReader reader = new StreamReader(context.Request.InputStream))
                received.Add(XDocument.Parse(reader.ReadToEnd()).Descendants(Contracts + "Notification").Single());
            context.Response.Close();
        }

        public void Dispose()
        {
            foreach (string subscription in subscriptions)
                Eis.Subscriber.Unsubscribe(subscription);
            listener.Close();
        }

        /// <summary>
        /// The returned identifier is recorded so Dispose removes the subscription.
        /// </summary>
        private string Subscribe(string domain = null, string entityType = null, string entity = null)
        {
            string subscription = Eis.Subscriber.Subscribe(address, domain, entityType, entity);
            subscriptions.Add(subscription);
            return subscription;
        }

        /// <summary>
        /// The notifications received as action:identifier, in order.
        /// </summary>
        private List<string> Received()
        {
            List<string> messages = new List<string>();
            XElement message;
            // Each take waits up to 500 ms, so draining stops after half a second with nothing
            // new.
            while (received.TryTake(out message, 500))
                messages.Add(message.Element(Contracts + "Action").Value + ":" + message.Element(Contracts + "entity").Element(Contracts + "Identifier").Value);
            return messages;
        }

        [Fact]
        public void EachChangeDeliversOneMessage()
        {
            // No one listens on port 8092, yet the full sequence must still reach this test's
            // listener.
            subscriptions.Add(Eis.Subscriber.Subscribe("http://localhost:8092/nobody/", null, null, null));
            Assert.True(Guid.TryParse(Subscribe(null, type), out Guid subscription));
            HL7.ITS.Extension.EIS.Entity entity = Eis.Entity("DOMAIN-A", type, "GivenName", "Ed");

            Eis.Entities.CreateEntity(entity);
            entity.TraitList[0].Value = "Eddie";
            Eis.Entities.UpdateTraitValues(entity);
            // The repeated update and the later repeated activate each add no message, because
            // only one of each is expected. The purge arrives as "delete".
            Eis.Entities.UpdateTraitValues(entity);
            Eis.Entities.InactivateEntity("DOMAIN-A", type, entity.Identifier);
            Eis.Entities.ActivateEntity("DOMAIN-A", type, entity.Identifier);
            Eis.Entities.ActivateEntity("DOMAIN-A", type, entity.Identifier);
            Eis.Administration.PurgeEntity("DOMAIN-A", type, entity.Identifier);

            Assert.Equal(new[] { "create", "update", "inactivate", "activate", "delete" }.Select(action => action + ":" + entity.Identifier), Received());
        }

        [Fact]
        public void AFilterLetsOnlyMatchingEntitiesThrough()
        {
            string quoted = "O'Neil\"s";
            Subscribe("DOMAIN-B", type);
            // This entity filter must match the identifier exactly. The named entity's identifier
            // only starts with quoted and is not delivered, but the entity created with Identifier
            // = quoted is.
            Subscribe(null, null, quoted);
            HL7.ITS.Extension.EIS.Entity named = Eis.Entity("DOMAIN-A", type);
            named.Identifier = quoted + Guid.NewGuid();

            // Filtered out: it is in DOMAIN-A and matches neither filter. The DOMAIN-B entity of a
            // fresh type below is also filtered out.
            Eis.Entities.CreateEntity(Eis.Entity("DOMAIN-A", type));
            string inDomainB = Eis.Entities.CreateEntity(Eis.Entity("DOMAIN-B", type));
            Eis.Entities.CreateEntity(Eis.Entity("DOMAIN-B", Eis.NewEntityType()));
            Eis.Entities.CreateEntity(named);
            Eis.Entities.InactivateEntity("DOMAIN-A", type, named.Identifier);
            Eis.Entities.CreateEntity(new HL7.ITS.Extension.EIS.Entity { DomainIdentifier = "DOMAIN-A", EntityTypeIdentifier = type, Identifier = quoted, TraitList = named.TraitList });

            Assert.Equal(new[] { "create:" + inDomainB, "create:" + quoted }, Received());
        }

        [Fact]
        public void AfterUnsubscribeNothingArrives()
        {
            string subscription = Subscribe();
            Eis.Subscriber.Unsubscribe(subscription);
            // Cleared so Dispose does not unsubscribe a second time.
            subscriptions.Clear();

            Eis.Entities.CreateEntity(Eis.Entity("DOMAIN-A", type));

            Assert.Empty(Received());
            // A second unsubscribe of the same identifier raises a fault.
            Assert.Throws<FaultException>(() => Eis.Subscriber.Unsubscribe(subscription));
        }

        [Fact]
        public void ExpirationIntervalSetsHowLongASubscriptionLasts()
        {
            DateTime expires = SubscriptionManagerService.Subscriptions[Subscribe()].Expires.Value;

            // Accepts a one-minute window ending thirty days from now.
            Assert.InRange(expires, DateTime.Now.AddDays(30).AddMinutes(-1), DateTime.Now.AddDays(30));
        }

        [Fact]
        public void AnAddressThatIsNotAnAbsoluteUriIsRefused()
        {
            Assert.Throws<FaultException>(() => Eis.Subscriber.Subscribe("localhost/relative", null, null, null));
        }
    }
}
