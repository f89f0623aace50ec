using System;
using System.ServiceModel;

namespace MinoTia.WSEventing.Common
{
    /// <summary>
    /// How and where the events of a subscription are delivered.
    /// </summary>
    public class Delivery
    {
        public string DeliveryMode { get; set; }

        public EndpointAddress NotifyTo { get; set; }
    }

    /// <summary>
    /// When a subscription expires.
    /// </summary>
    public class Expires
    {
        public Expires(DateTime value)
        {
            Value = value;
        }

        public DateTime Value { get; private set; }
    }

    /// <summary>
    /// The identifier of a subscription.
    /// </summary>
    public class Identifier
    {
        public Identifier(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }

    /// <summary>
    /// The reference to a subscription at its manager.
    /// </summary>
    public class SubscriptionManager
    {
        public Identifier Identifier { get; set; }
    }
}
