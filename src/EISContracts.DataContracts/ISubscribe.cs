using System.ServiceModel;

namespace EISContracts.DataContracts
{
    [ServiceContract]
    public interface ISubscribe
    {
        [OperationContract]
        string Subscribe(string endpointAddress, string domainIdentifier, string entityTypeIdentifier, string entityIdentifier);

        [OperationContract]
        void Unsubscribe(string subscriptionIdentifier);
    }

    /// <summary>
    /// The topic of the notifications that the service sends.
    /// </summary>
    public static class Topic
    {
        public const string Value = "urn://EISDataContracts/Notification";
    }
}
