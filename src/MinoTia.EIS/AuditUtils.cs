/*
 * Formats an audit event as one trace line holding a UTC round-trip timestamp, the level, facility
 * and code, then subject and each contract entry as key=JSON, all separated by spaces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using MinoTia.Security.Audit;

namespace MinoTia.EIS
{
    /// <summary>
    /// Writes one audit line per call through System.Diagnostics.Trace.
    /// </summary>
    public static class AuditUtils
    {
        public static void LogMessage(AuditLevel level, AuditFacility facility, CodeSystem.EIS code,
            object subject, Dictionary<string, object> contract)
        {
            Trace.WriteLine(String.Format("{0:o} AUDIT {1} {2} {3} subject={4} {5}", DateTime.UtcNow, level, facility, code,
                ToJson(subject), String.Join(" ", contract.Select(pair => pair.Key + "=" + ToJson(pair.Value)))));
        }

        private static string ToJson(object value)
        {
            if (value == null)
                return "null";
            using (MemoryStream stream = new MemoryStream())
            {
                // The serializer is built for the runtime type, so a subtype is written with its
                // own members. An exception from serialization propagates, and then no line is
                // written.
                new DataContractJsonSerializer(value.GetType()).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
