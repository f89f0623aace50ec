using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using MinoTia.EIS.Contracts;
using MinoTia.HL7.ITS.Extension.EIS;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MinoTia.EIS.Tests
{
    /// <summary>
    /// The services as the host opens them (with this project's App.config, port 8090), and
    /// clients that call them over HTTP.
    /// </summary>
    public static class Eis
    {
        static Eis()
        {
            Host.Program.Open();
        }

        public static IAdministration Administration { get { return Client<IAdministration>("Administration"); } }
        public static IEntityManagement Entities { get { return Client<IEntityManagement>("EntityManagement"); } }
        public static ILinkAlgorithmManagement Links { get { return Client<ILinkAlgorithmManagement>("LinkAlgorithmManagement"); } }
        public static IQueryFunctions Queries { get { return Client<IQueryFunctions>("QueryFunctions"); } }
        public static EISContracts.DataContracts.ISubscribe Subscriber { get { return Client<EISContracts.DataContracts.ISubscribe>("Subscriber"); } }

        private static T Client<T>(string service)
        {
            return new ChannelFactory<T>(new BasicHttpBinding(), "http://localhost:8090/EIS/" + service).CreateChannel();
        }

        public static void Sql(string sql)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["EIS"].ConnectionString))
            {
                connection.Open();
                new NpgsqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A new entity type of the HL7 classifier with the four reference traits, known to the services.
        /// </summary>
        public static string NewEntityType()
        {
            string type = "T" + Guid.NewGuid().ToString("N");
            Sql("INSERT INTO ENTITY_TYPE VALUES ('" + type + "', 'HL7-RIM-V3-Entity'); INSERT INTO TRAIT_ASSIGNMENT SELECT '" + type + "', IDENTIFIER FROM TRAIT");
            Administration.RefreshCache();
            return type;
        }

        /// <summary>
        /// An entity of the type with the traits given as identifier, value, identifier, value, ...
        /// </summary>
        public static Entity Entity(string domain, string type, params string[] traits)
        {
            TraitList list = new TraitList();
            for (int i = 0; i < traits.Length; i += 2)
                list.Add(new Trait { Identifier = traits[i], Value = traits[i + 1] });
            return new Entity { DomainIdentifier = domain, EntityTypeIdentifier = type, Identifier = Guid.NewGuid().ToString(), TraitList = list };
        }

        public static string Traits(Entity entity)
        {
            return String.Join(",", entity.TraitList.Select(trait => trait.Identifier + "=" + trait.Value));
        }

        public static TDetail Fault<TDetail>(Action call)
        {
            return Assert.Throws<FaultException<TDetail>>(call).Detail;
        }
    }

    /// <summary>
    /// Keeps the trace lines (audit lines among them) that the services write.
    /// </summary>
    public class AuditListener : TraceListener
    {
        public static readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        public override void Write(string message)
        {
        }

        public override void WriteLine(string message)
        {
            Lines.Enqueue(message);
        }
    }
}
