/*
 * Sending and receiving through the SVK HTTP server stand-in, started in process on free loopback
 * ports, with the gates joined as the example joins them: one test a job, then the error paths of
 * host switching and sending.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

using obveza.Stubs;
using obveza.Transport;
using obveza.Transport.SvkMqInteraction;
using Xunit;

namespace obveza.Transport.Tests
{
    public class TransportTests
    {
        /// <summary>
        /// Binding to port 0 lets the system pick an unused loopback port, which is read and
        /// released at once. The returned host is free only until something else takes it. Tests
        /// use these hosts both for servers they start and for hosts they deliberately leave
        /// closed.
        /// </summary>
        private static string freeHost()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "127.0.0.1:" + port;
        }

        /// <summary>
        /// The server expects the same user and password that gate passes by default, so only a
        /// gate built with another password gets refused. redirectHost is set only in the test that
        /// expects a 301.
        /// </summary>
        private static SvkHttpServer startServer(string host, string redirectHost = null)
        {
            return new SvkHttpServer("http://" + host + "/", "operator", "s3cret", redirectHost);
        }

        /// <summary>
        /// Both the sending and the receiving address are host plus "/box". A message put through a
        /// gate can therefore be browsed or received back through that same gate.
        /// </summary>
        private static GateParameters gate(string host, string reservedHosts = null, string password = "s3cret")
        {
            SvkConfig config = new SvkConfig
            {
                TimeOut = 10, Attempt = 2, httpServer = host, ReservedHosts = reservedHosts,
                httpServerTo = host + "/box", httpServerFrom = host + "/box", DecryptedAppUser = "operator", DecryptedAppPassword = password
            };
            return new GateParameters { Name = "test", SvkParameters = config };
        }

        private static InfoToSvkMessage message(string filename, string text)
        {
            // The filename also serves as Id, and the text becomes UTF-8 bytes. An empty text
            // gives an empty Data array, which the last test relies on.
            return new InfoToSvkMessage { Id = filename, Filename = filename, Format = "INFO", AddrTo = "ADDR", Data = Encoding.UTF8.GetBytes(text) };
        }

        /// <summary>
        /// An output whose writer switches between the hosts of a reserve list, as the example builds it.
        /// </summary>
        private static ASendResult putThroughList(GateParameters gate, HttpUrlReserveList list, out SvkHttpWriter writer)
        {
            SvkConfig config = gate.SvkParameters;
            // Writer and output get the same target address from the config. The writer is handed
            // back through out so a test can read from BaseUri which host it ended on.
            writer = new SvkHttpWriter(config.httpAdrTo(), config, list);
            return new SvkHttpOutput(config.httpAdrTo(), gate, writer).Put(message("a.txt", "text"));
        }

        [Fact]
        public void SentFileIsBrowsedDownloadedAndDeleted()
        {
            string host = freeHost();
            // Id holds the file path because DataInFile is set, so the body is read from this
            // file. The non-ASCII name checks that the filename survives the round trip unchanged.
            string file = Path.Combine(Path.GetTempPath(), "письмо.xml");
            File.WriteAllText(file, "<epd/>");

            using (startServer(host))
            {
                GateParameters gatePrm = gate(host);
                ASendResult sent = new SvkHttpOutput(gatePrm.SvkParameters.httpAdrTo(), gatePrm).Put(
                    new InfoToSvkMessage { Id = file, DataInFile = true, Filename = "письмо.xml", Format = "XMLEPD", AddrTo = "ADDR" });
                BufferedSvkHttpInput input = new BufferedSvkHttpInput(gatePrm.SvkParameters.httpAdrFrom(), gatePrm);

                // Exactly one item is expected, carrying the filename and format used when
                // sending. getData then fills item.Data, and after Delete a second browse must be
                // empty.
                SourceItem item = Assert.Single(input.browse());
                Assert.True(sent.Processed);
                Assert.Equal("письмо.xml", item.Filename);
                Assert.Equal("XMLEPD", item.Format);
                Assert.True(input.getData(item).DataRead);
                Assert.Equal("<epd/>", Encoding.UTF8.GetString(item.Data));
                input.Delete(item);
                Assert.Empty(input.browse());
            }
        }

        [Fact]
        public void NextMessagesAreReceivedInOrderUntilNoneWaits()
        {
            string host = freeHost();

            using (startServer(host))
            {
                GateParameters gatePrm = gate(host);
                SvkHttpOutput output = new SvkHttpOutput(gatePrm.SvkParameters.httpAdrTo(), gatePrm);
                SvkHttpInput input = new SvkHttpInput(gatePrm.SvkParameters.httpAdrFrom(), gatePrm);
                // One result object is reused across every receive, so DataRead reflects only the
                // latest call. Once both messages are deleted, receive returns null and DataRead
                // turns false.
                GetMessageDataResult result = new GetMessageDataResult();
                output.Put(message("первое.txt", "one"));
                output.Put(message("second.txt", "two"));

                // Messages are expected back in the order they were put, starting with the
                // non-ASCII name. Each one is deleted before the next receive.
                foreach (string expected in new[] { "первое.txt", "second.txt" })
                {
                    SourceItem item = input.receive(result);
                    Assert.True(result.DataRead);
                    Assert.Equal(expected, item.Filename);
                    Assert.Equal("INFO", item.Format);
                    input.Delete(item);
                }
                Assert.Null(input.receive(result));
                Assert.False(result.DataRead);
            }
        }

        [Fact]
        public void ClosedMainHostMovesToReserveHost()
        {
            // No server is ever started on main, so the writer has to move on to reserve.
            string main = freeHost(), reserve = freeHost();

            using (startServer(reserve))
            {
                ASendResult sent = putThroughList(gate(main), new HttpUrlReserveList(main, reserve), out SvkHttpWriter writer);

                Assert.True(sent.Processed);
                Assert.Equal("http://" + reserve + "/box", writer.BaseUri.ToString());
                // A separate input on the reserve server finds the message. This proves the send
                // actually landed there, not just that the writer's address changed.
                Assert.Single(new BufferedSvkHttpInput("svk-http://" + reserve + "/box", gate(reserve)).browse());
            }
        }

        [Fact]
        public void HostSwitchingAndSendErrors()
        {
            string main = freeHost(), closed = freeHost(), reserve = freeHost(), other = freeHost();

            // Every host down: the writer goes back to the main host and doQuery gives the error.
            HttpUrlReserveList list = new HttpUrlReserveList(main, closed);
            ASendResult sent = putThroughList(gate(main), list, out SvkHttpWriter writer);
            // With no server listening, Put still returns a result with Processed false and an
            // error message, rather than the test failing on an exception.
            Assert.False(sent.Processed);
            Assert.False(string.IsNullOrEmpty(sent.Msg));
            Assert.Equal(main, list.GetCurrentHost());
            Assert.Equal("http://" + main + "/box", writer.BaseUri.ToString());

            // The main server redirects to reserve, and other is running too. This makes it
            // visible whether the writer follows the redirect or simply takes the next host in the
            // list.
            using (startServer(main, reserve))
            using (startServer(reserve))
            using (startServer(other))
            {
                // A 301 names the second reserve host, which is chosen over the next one in the list.
                sent = putThroughList(gate(main), new HttpUrlReserveList(main, other + ";" + reserve), out writer);
                Assert.True(sent.Processed);
                Assert.Equal("http://" + reserve + "/box", writer.BaseUri.ToString());

                // A 401 for a wrong password is not tried on the reserve host.
                list = new HttpUrlReserveList(reserve, main);
                sent = putThroughList(gate(reserve, password: "wrong"), list, out writer);
                Assert.False(sent.Processed);
                Assert.Contains("401", sent.Msg);
                Assert.Equal(reserve, list.GetCurrentHost());

                // An empty message is not sent.
                GateParameters gatePrm = gate(reserve);
                InfoToSvkMessage empty = message("empty.txt", "");
                sent = new SvkHttpOutput(gatePrm.SvkParameters.httpAdrTo(), gatePrm).Put(empty);
                Assert.False(sent.Processed);
                Assert.Contains("empty.txt", sent.Msg);
                // The one message here is the one the redirect test sent to reserve. Neither the
                // refused send nor the empty one added anything.
                Assert.Single(new BufferedSvkHttpInput(gatePrm.SvkParameters.httpAdrFrom(), gatePrm).browse());
            }
        }
    }
}
