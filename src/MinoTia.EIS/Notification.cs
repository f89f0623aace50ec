/*
 * Builds one SOAP 1.1 envelope for an entity change and POSTs it over HTTP to each WS-Eventing
 * subscriber. The envelope holds the action, a UTC timestamp, the token and the data-contract
 * serialized entity inside a Notification element. Subscriptions are read from the shared
 * SubscriptionManagerService.Subscriptions values, and expired ones and those whose XPath filter
 * is false are skipped. Delivery runs one subscriber after another on the calling thread, and a
 * failed delivery is traced as a warning without stopping the rest.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using MinoTia.HL7.ITS.Extension.EIS;
using MinoTia.WSEventing;

namespace MinoTia.EIS
{
    /// <summary>
    /// Sends a change of an entity to the subscribers whose subscription has not expired and
    /// whose filter, if any, is true on the notification.
    /// </summary>
    public static class Notification
    {
        private const string DataContractNamespace = "urn://EISDataContracts";

        public static void Notify(Entity entity, DateTime timestamp, string action, string token)
        {
            XmlDocument body = new XmlDocument();
            // The writer is appended to an empty XmlDocument so the filters below run on the same
            // tree that is sent. The using block closes the writer before DocumentElement is read.
            using (XmlWriter writer = body.CreateNavigator().AppendChild())
            {
                writer.WriteStartElement("Notification", DataContractNamespace);
                writer.WriteElementString("Action", DataContractNamespace, action);
                writer.WriteElementString("Timestamp", DataContractNamespace, XmlConvert.ToString(timestamp, XmlDateTimeSerializationMode.Utc));
                writer.WriteElementString("Token", DataContractNamespace, token);
                // The entity goes in as an element named entity in the same namespace, so a filter
                // can reach it under Notification.
                new DataContractSerializer(typeof(Entity), "entity", DataContractNamespace).WriteObject(writer, entity);
                writer.WriteEndElement();
            }
            // The envelope is serialized once, and the same bytes go to every subscriber.
            byte[] message = Encoding.UTF8.GetBytes(
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" +
                body.DocumentElement.OuterXml + "</s:Body></s:Envelope>");

            foreach (SubscribeRequest subscription in SubscriptionManagerService.Subscriptions.Values)
            {
                // Expiry is compared with local time and only strictly earlier times are skipped,
                // so a subscription expiring exactly now still receives the message.
                if (subscription.Expires.Value < DateTime.Now)
                    continue;
                // Mono does not implement XPathMessageFilter.Match, so its XPath is evaluated here.
                if (subscription.Filter != null)
                {
                    // Wrapping the XPath in boolean() makes Evaluate return a bool for any
                    // expression, so a node-set filter is true when it matches at least one node.
                    XPathExpression filter = XPathExpression.Compile("boolean(" + subscription.Filter.XPath + ")");
                    // The subscription's namespace manager resolves the prefixes in its XPath. The
                    // navigator starts at the document root, above Notification.
                    filter.SetContext(subscription.Filter.Namespaces);
                    if (!(bool)body.CreateNavigator().Evaluate(filter))
                        continue;
                }
                Uri notifyTo = subscription.Delivery.NotifyTo.Uri;
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(notifyTo);
                    request.Method = "POST";
                    request.ContentType = "text/xml; charset=utf-8";
                    // SOAP 1.1 carries SOAPAction as a quoted string, here the topic value.
                    request.Headers["SOAPAction"] = "\"" + EISContracts.DataContracts.Topic.Value + "\"";
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(message, 0, message.Length);
                    // The response is closed without being read. A non-success HTTP status makes
                    // GetResponse throw a WebException, which the catch below handles.
                    request.GetResponse().Close();
                }
                catch (Exception e)
                {
                    // Any exception is traced with the token and the address, and the loop goes on
                    // to the remaining subscribers.
                    Trace.TraceWarning("Notification {0} to {1} failed: {2}", token, notifyTo, e.Message);
                }
            }
        }
    }
}
