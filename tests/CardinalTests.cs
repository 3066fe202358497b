/*
 * Drives the cardinal export end to end against a local SOAP listener. Each test sets the
 * listener's Respond callback, seeds orders through AddOrder, queues entries under a config type
 * from Config that points WebServiceURL at the listener, and runs QueueExportTests.Export. The
 * assertions then parse each recorded request with Call and read the queue entry's done flag and
 * LastResult. Action types 5 and 6 send one addOrderItemActivity call per item line, and type 7
 * sends one serviceOrders call per entry. The assertions index Requests by position, so they rely
 * on requests arriving in the order the entries were added.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace LordeVan.XStream.Tests
{
    /// <summary>
    /// Cardinal updates through Exporter.ExportData, against a SOAP listener on 127.0.0.1 that reads
    /// the envelopes and answers as the Enterprise Endpoint service would.
    /// </summary>
    public class CardinalTests
    {
        /// <summary>
        /// Namespace placed on the response body elements the listener sends back.
        /// </summary>
        private static readonly XNamespace Ns = "http://webservice.zenberix.norlerio.example/";

        /// <summary>
        /// Concatenates the fragment into a SOAP 1.1 envelope without escaping it, so the caller
        /// must pass well-formed XML.
        /// </summary>
        private static string Envelope(string body)
        {
            return "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" + body + "</soap:Body></soap:Envelope>";
        }

        /// <summary>
        /// Returns the one element inside the request's Body. Single throws and fails the test if
        /// there is no Body or if Body holds anything other than exactly one child element.
        /// Matching on LocalName lets the exporter use any prefix for the envelope namespace.
        /// </summary>
        private static XElement Call(HttpTestListener.Request request)
        {
            return XDocument.Parse(request.Body).Root.Elements().Single(e => e.Name.LocalName == "Body").Elements().Single();
        }

        private static decimal AddOrder(string pod, string signature, string stopStatus = null, int offset = 60)
        {
            // Abs is applied after % because the remainder of a negative hash is negative, which
            // keeps the id between 0 and 99999999.
            decimal orderId = Math.Abs(Guid.NewGuid().GetHashCode() % 100000000);
            EngineTests.Sql("INSERT INTO tblOrder (OrderID, POD, SignatureImage, StopStatusCode, StopStatusComment, CompletedTime, TimeStampOffset) VALUES (@p0, @p1, @p2, @p3, 'refused', '2026-03-01 10:00:00', @p4)",
                orderId, pod, signature, stopStatus, offset);
            // Both lines share the order id through @p0. Their barcodes end in AB-5001 and
            // AB-5002, which the serviceOrders test expects back as order numbers AB5001 and
            // AB5002.
            EngineTests.Sql("INSERT INTO tblOrderItems (OrderID, LineNumber, Description, ASNBarcode, Scanned, ScanTime, PalletNumber, ManualScan, ParcelStatusCode, ParcelStatusComment) VALUES (@p0, '1', 'Invoice: 5001, box', '0000000000AB-5001', 1, '2026-03-01 09:30:00', 'P1', 2, NULL, NULL), (@p0, '2', 'Invoice: 5002, box', '0000000000AB-5002', NULL, NULL, '', NULL, 'CH12', 'damaged')", orderId);
            return orderId;
        }

        /// <summary>
        /// Every call creates a new CARD config type. SystemName XSTEST is what the item activity
        /// calls carry as arg1.
        /// </summary>
        private static string Config(HttpTestListener listener)
        {
            return QueueExportTests.NewConfigType("CARD", "<appSettings>" + BatchExportTests.Setting("WebServiceURL", listener.Url + "enterprise") + BatchExportTests.Setting("SystemName", "XSTEST") + "</appSettings>");
        }

        [Fact]
        public void Received_and_loaded_entries_send_an_item_activity_per_line()
        {
            using (var listener = new HttpTestListener())
            {
                // Every request gets a 200 response with an empty addOrderItemActivityResponse, so
                // every line succeeds.
                listener.Respond = r => Tuple.Create(200, Envelope("<ns2:addOrderItemActivityResponse xmlns:ns2=\"" + Ns + "\"/>"));
                decimal orderId = AddOrder("Pat Smith", null);
                string configType = Config(listener);
                // Both entries refer to the same order. Action 5 is expected to report Receive and
                // action 6 to report Load.
                int received = QueueExportTests.AddEntry(configType, 5, orderId.ToString());
                int loaded = QueueExportTests.AddEntry(configType, 6, orderId.ToString());

                QueueExportTests.Export(configType);

                var calls = listener.Requests.Select(Call).ToList();
                // 2 entries × 2 item lines = 4 calls, one per line.
                Assert.Equal(4, calls.Count);
                Assert.All(calls, c => Assert.Equal("addOrderItemActivity", c.Name.LocalName));
                Assert.Equal(new[] { "Receive", "Receive", "Load", "Load" }, calls.Select(c => (string)c.Element("arg0").Element("activity")));
                Assert.Equal(new[] { "1", "2" }, calls.Take(2).Select(c => (string)c.Element("arg0").Element("lineNumber")));
                Assert.Equal(new[] { "true", "false" }, calls.Take(2).Select(c => (string)c.Element("arg0").Element("scanned")));
                // The line with pallet P1 is sent as PALLET, and the line with an empty pallet is
                // sent as ITEM.
                Assert.Equal(new[] { "PALLET", "ITEM" }, calls.Take(2).Select(c => (string)c.Element("arg0").Element("serviceLevel")));
                Assert.Equal("XSTEST", (string)calls[0].Element("arg1"));
                // 09:30 at an offset of +60 minutes is 08:30 UTC.
                Assert.Equal(new DateTime(2026, 3, 1, 8, 30, 0), DateTime.Parse((string)calls[0].Element("arg0").Element("effectiveDatetime")).ToUniversalTime());
                // Both entries count as done, so CompletedTime was set on each.
                Assert.True((bool)QueueExportTests.Entry(received)["done"] && (bool)QueueExportTests.Entry(loaded)["done"]);
            }
        }

        [Fact]
        public void A_service_orders_entry_sends_every_line_the_recipient_and_the_signature_or_refusal()
        {
            using (var listener = new HttpTestListener())
            {
                // Every request gets a 200 response with an empty serviceOrdersResponse.
                listener.Respond = r => Tuple.Create(200, Envelope("<ns2:serviceOrdersResponse xmlns:ns2=\"" + Ns + "\"/>"));
                string configType = Config(listener);
                // The first order has a POD and a signature. The second has neither but has stop
                // status CH07, which makes it the refusal case read from Requests[1].
                int signed = QueueExportTests.AddEntry(configType, 7, AddOrder("Pat Smith Jr", BatchExportTests.Signature).ToString());
                QueueExportTests.AddEntry(configType, 7, AddOrder(null, null, "CH07").ToString());

                QueueExportTests.Export(configType);

                XElement call = Call(listener.Requests[0]);
                Assert.Equal("serviceOrders", call.Name.LocalName);
                Assert.Equal(new[] { "AB5001", "AB5002" }, call.Elements("arg0").Select(o => (string)o.Element("orderNumber")));
                // The scanned line is accepted with 1, and the line with parcel status CH12 is
                // accepted with 0.
                Assert.Equal(new[] { "1", "0" }, call.Elements("arg0").Select(o => (string)o.Element("orderItemService").Element("acceptedQuantity")));
                // The reason code is the digits of CH12, the parcel status of the last line.
                Assert.Equal("12", (string)call.Elements("arg0").Last().Element("orderItemService").Element("reasonCode"));
                XElement recipient = call.Element("arg1");
                // The POD is split at its first space: the first word becomes firstName and the
                // rest becomes lastName.
                Assert.Equal("Pat", (string)recipient.Element("firstName"));
                Assert.Equal("Smith Jr", (string)recipient.Element("lastName"));
                Assert.Equal("JPG", (string)recipient.Element("signature").Element("format"));
                byte[] jpg = Convert.FromBase64String((string)recipient.Element("signature").Element("content"));
                // FF D8 is the JPEG start-of-image marker, which shows that the base64 content
                // decodes to a JPEG.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpg.Take(2));
                Assert.True((bool)QueueExportTests.Entry(signed)["done"]);

                XElement refused = Call(listener.Requests[1]).Element("arg1");
                // The CH07 stop status gives 07, the note is the order's StopStatusComment, and
                // with no POD the first name is sent as ".".
                Assert.Equal("07", (string)refused.Element("signatureReasonCode"));
                Assert.Equal("refused", (string)refused.Element("note"));
                Assert.Equal(".", (string)refused.Element("firstName"));
            }
        }

        [Fact]
        public void A_SOAP_fault_leaves_the_entry_failed_with_the_fault_text_also_when_a_later_line_is_sent()
        {
            using (var listener = new HttpTestListener())
            {
                // Line 1 of an item activity faults, line 2 is sent.
                listener.Respond = r => r.Body.Contains("addOrderItemActivity") && r.Body.Contains("<lineNumber>2</lineNumber>") ? Tuple.Create(200, Envelope("<ns2:addOrderItemActivityResponse xmlns:ns2=\"" + Ns + "\"/>"))
                    : Tuple.Create(500, Envelope("<soap:Fault><faultcode>soap:Server</faultcode><faultstring>Order not found</faultstring><detail>"
                    + "<ns2:EMobileServiceException xmlns:ns2=\"http://webservice.emobile.airversent.com/\"><errorCode>E42</errorCode><message>Order not found</message></ns2:EMobileServiceException>"
                    + "</detail></soap:Fault>"));
                string configType = Config(listener);
                int entry = QueueExportTests.AddEntry(configType, 7, AddOrder("Pat Smith", null).ToString());
                int activity = QueueExportTests.AddEntry(configType, 5, AddOrder("Pat Smith", null).ToString());

                QueueExportTests.Export(configType);

                foreach (int failed in new[] { entry, activity })
                {
                    Assert.False((bool)QueueExportTests.Entry(failed)["done"]);
                    Assert.Equal("E42 Order not found", QueueExportTests.Entry(failed)["LastResult"]);
                }

                // A fault without detail gives its text; line 2 of the item activity is still sent.
                listener.Respond = r => r.Body.Contains("addOrderItemActivity") && r.Body.Contains("<lineNumber>2</lineNumber>") ? Tuple.Create(200, Envelope("<ns2:addOrderItemActivityResponse xmlns:ns2=\"" + Ns + "\"/>"))
                    : Tuple.Create(500, Envelope("<soap:Fault><faultcode>soap:Server</faultcode><faultstring>Busy</faultstring></soap:Fault>"));
                // A new config type gives the second round its own entries, separate from the two
                // left failed above.
                configType = Config(listener);
                int orders = QueueExportTests.AddEntry(configType, 7, AddOrder("Pat Smith", null).ToString());
                int items = QueueExportTests.AddEntry(configType, 5, AddOrder("Pat Smith", null).ToString());
                // The count before the second export lets Skip(sent) look only at this round's
                // requests.
                int sent = listener.Requests.Count;

                QueueExportTests.Export(configType);

                // With no detail element, LastResult is the faultstring alone.
                Assert.Equal("Busy", QueueExportTests.Entry(orders)["LastResult"]);
                Assert.Equal("Busy", QueueExportTests.Entry(items)["LastResult"]);
                Assert.Contains(listener.Requests.Skip(sent), r => r.Body.Contains("<lineNumber>2</lineNumber>"));
            }
        }
    }
}
