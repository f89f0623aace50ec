/*
 * In-process WS-Eventing subscription manager. Subscribe files each request under a fresh GUID in
 * the static Subscriptions dictionary and returns that GUID as the subscription identifier.
 * Unsubscribe removes the entry again by the same identifier. Because the dictionary is static,
 * every service instance sees the same subscriptions.
 */
using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using MinoTia.WSEventing.Common;

namespace MinoTia.WSEventing
{
    public class SubscribeRequest
    {
        public string SubscriptionTopic { get; set; }

        public Delivery Delivery { get; set; }

        public Expires Expires { get; set; }

        /// <summary>
        /// Null: every event of the topic is delivered.
        /// </summary>
        public XPathMessageFilter Filter { get; set; }
    }

    public class SubscribeResponse
    {
        public SubscriptionManager SubscriptionManager { get; set; }
    }

    public class UnsubscribeRequest
    {
        public UnsubscribeRequest(Identifier identifier)
        {
            Identifier = identifier;
        }

        public Identifier Identifier { get; private set; }
    }

    public class UnsubscribeResponse
    {
    }

    /// <summary>
    /// Keeps the subscriptions in one in-process store, which the notifications read.
    /// </summary>
    public class SubscriptionManagerService
    {
        /// <summary>
        /// Keyed by the identifier string handed out in SubscribeResponse; ConcurrentDictionary
        /// lets calls on several threads add and remove entries.
        /// </summary>
        public static readonly ConcurrentDictionary<string, SubscribeRequest> Subscriptions =
            new ConcurrentDictionary<string, SubscribeRequest>();

        public SubscribeResponse Subscribe(SubscribeRequest request)
        {
            Identifier identifier = new Identifier(Guid.NewGuid().ToString());
            Subscriptions[identifier.Value] = request;
            return new SubscribeResponse
            {
                SubscriptionManager = new SubscriptionManager { Identifier = identifier }
            };
        }

        public UnsubscribeResponse Unsubscribe(UnsubscribeRequest request)
        {
            SubscribeRequest removed;
            // A second Unsubscribe with the same identifier, or an identifier that was never
            // issued, finds nothing and reaches the client as a FaultException.
            if (!Subscriptions.TryRemove(request.Identifier.Value, out removed))
                throw new FaultException("The subscription " + request.Identifier.Value + " does not exist");
            return new UnsubscribeResponse();
        }
    }
}
