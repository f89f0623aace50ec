/*
 * Declares the WCF administration contract: purging one entity, reloading the cache, stopping and
 * starting. Only PurgeEntity and RefreshCache declare typed faults that a client may receive.
 */
using System.ServiceModel;
using MinoTia.EIS.FaultContracts;

namespace MinoTia.EIS.Contracts
{
    [ServiceContract]
    public interface IAdministration
    {
        [OperationContract]
        [FaultContract(typeof(UnexpectedError))]
        [FaultContract(typeof(EntityTypeIdentifierDoesNotExist))]
        [FaultContract(typeof(DomainIdentifierDoesNotExist))]
        void PurgeEntity(string domainIdentifier, string entityTypeIdentifier, string entityIdentifier);

        [OperationContract]
        [FaultContract(typeof(UnexpectedError))]
        void RefreshCache();

        [OperationContract]
        void Stop();

        [OperationContract]
        void Start();
    }
}
