/*
 * Tests NAT discovery at three levels. The full path runs through a NetworkManager against a local
 * STUN server process and must put the NAT type and public endpoint on the local descriptor. The
 * STUN wire protocol is tested alone: it encodes binding requests and decodes an RFC 5769 sample
 * response and an error response. NATSTUNQueryManager is tested for how it maps mapping and
 * filtering behaviour to NatType, and for its timeout when nothing answers. StartStunServer
 * launches the Python stub and waits until it reports ready, and the test that uses it kills it in
 * a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using Carbon.Core.IO.Streams;
using Carbon.Network;
using Xunit;

namespace Carbon.Network.Tests
{
    public class NatDiscoveryTests
    {
        // RFC 5769 2.2, sample IPv4 response: SOFTWARE "test vector", XOR-MAPPED-ADDRESS
        // 192.0.2.1:32853, MESSAGE-INTEGRITY, FINGERPRINT.
        private static readonly byte[] kRfc5769Response = Convert.FromHexString(
            "0101003c2112a442b7e7a701bc34d686fa87dfae" +
            "8022000b7465737420766563746f7220" +
            "002000080001a147e112a643" +
            "000800142b91f599fd9e90c38c7489f92af9ba53f06be7d7" +
            "80280004c07d4c96");

        [Fact]
        public void EvaluateRemoteIPAddress_PutsNatTypeAndPublicEndpointInLocalDescriptor()
        {
            using Process stunServer = StartStunServer(24478, 24479);
            // The manager is created outside the try block so that finally can always stop it.
            var manager = new NetworkManager();
            try
            {
                IPeerDescriptor descriptor = null;
                manager.OnNetworkPeerDescriptorChanged += d => descriptor = d;
                manager.InitializeCarbonSuite(new NetworkManager.CarbonSuiteSettings { GamePort = 24400, MaxPeers = 4, LocalPlayOnly = true });
                manager.StartNetwork();
                IProtocolSuite suite = manager.GetProtocolSuite(manager.CarbonSuite);
                CarbonEndpoint server = suite.CreateEndpoint<string, CarbonEndpoint>("ipv4://127.0.0.1:24478");

                int calls = 0;
                bool success = false;
                ((UDPTransportManager)suite.Transport).EvaluateRemoteIPAddress(server, true, (s, ok) => { calls++; success = ok; Assert.Same(server, s); });
                var watch = Stopwatch.StartNew();
                // Pumps for up to 3 seconds, and once the callback has run, keeps pumping until at
                // least 200 ms have passed so that a second callback would be counted. For
                // example, a callback at 50 ms ends the loop at 200 ms, while one at 500 ms ends
                // it at the next check.
                while (watch.ElapsedMilliseconds < 3000 && (calls == 0 || watch.ElapsedMilliseconds < 200))
                {
                    manager.PumpNetwork();
                    Thread.Sleep(1);
                }

                Assert.Equal(1, calls);
                Assert.True(success);
                var local = Assert.IsType<CarbonPeerDescriptor>(descriptor);
                // The server sees the manager's own loopback address and game port, so no NAT is
                // found and the public endpoint equals the local one.
                Assert.Equal(NatType.None, local.NATType);
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, 24400), local.GlobalIPv4Endpoint.Endpoint);
            }
            finally
            {
                manager.StopNetwork();
                stunServer.Kill();
            }
        }

        [Fact]
        public void StunMessages_EncodeAndDecodeRfc5389Layout()
        {
            var stun = new UDPSTUNWireProtocol();
            var key = new object();
            // A serialization context is keyed by any object, and every later call on this
            // protocol passes the same key.
            stun.CreateSerializationContext(key);

            UDPSTUNWireProtocol.CreateBindingRequest(out var request);
            UDPSTUNWireProtocol.WriteChangeRequestAttribute(ref request, true, true);
            // Bytes 8 to 19 of an RFC 5389 header are the transaction ID; copying the sample's ID
            // into the request makes the sample response answer this request.
            Array.Copy(kRfc5769Response, 8, request.Request, 8, 12);
            // The returned Guid identifies the queued request in the response event and in the
            // read calls below.
            Guid transactionID = stun.SendRequest(key, request);

            var writer = new BinaryStreamWriter();
            stun.SerializePacket(key, writer, 1472);
            // The serialized request must match the expected bytes exactly, and afterwards nothing
            // may remain queued.
            Assert.Equal("000100082112a442b7e7a701bc34d686fa87dfae" + "0003000400000006",
                Convert.ToHexString(writer.Stream.ToArray()).ToLowerInvariant());
            Assert.False(stun.IsDataQueuedForSerialization(key));

            object raisedKey = null;
            stun.OnTransactionResponseReceived += (contextKey, id) => { raisedKey = contextKey; Assert.Equal(transactionID, id); };
            byte[] wrongCookie = (byte[])kRfc5769Response.Clone();
            // Flipping the byte at offset 4, where the magic cookie starts, makes the packet fail
            // to parse instead of raising the response event.
            wrongCookie[4] ^= 0xFF;
            Assert.False(stun.DeserializePacket(key, new BinaryStreamReader(new MemoryStream(wrongCookie))));
            // The unaltered sample parses and raises the event with the context key and the queued
            // transaction ID.
            Assert.True(stun.DeserializePacket(key, new BinaryStreamReader(new MemoryStream(kRfc5769Response))));
            Assert.Same(key, raisedKey);

            Assert.True(stun.ReadResponseBegin(key, transactionID, out var response));
            // Each attribute read starts from a fresh copy of the response token, because the
            // readers take it by ref and may move it.
            var token = response;
            Assert.True(UDPSTUNWireProtocol.ReadSoftwareAttribute(ref token, out string software));
            Assert.Equal("test vector", software);
            token = response;
            Assert.True(UDPSTUNWireProtocol.ReadAddressTypeAttribute(ref token, out IPEndPoint mapped, UDPSTUNWireProtocol.AttributeType.XorMappedAddress));
            Assert.Equal(new IPEndPoint(IPAddress.Parse("192.0.2.1"), 32853), mapped);
            // Ending the read releases the response, so a second begin for the same ID fails.
            stun.ReadResponseEnd(key, transactionID);
            Assert.False(stun.ReadResponseBegin(key, transactionID, out _));
        }

        [Fact]
        public void StunMessages_WriteResponsePortAndReadErrorCode()
        {
            var stun = new UDPSTUNWireProtocol();
            var key = new object();
            stun.CreateSerializationContext(key);
            UDPSTUNWireProtocol.CreateBindingRequest(out var request);
            Assert.True(UDPSTUNWireProtocol.WriteResponsePortAttribute(ref request, 27001));
            stun.SendRequest(key, request);
            var writer = new BinaryStreamWriter();
            stun.SerializePacket(key, writer, 1472);
            string sent = Convert.ToHexString(writer.Stream.ToArray()).ToLowerInvariant();
            // Hex characters 16 to 39 are header bytes 8 to 19, the transaction ID, which this
            // test leaves as CreateBindingRequest made it; cutting them out compares only the
            // fixed start of the header and the attribute.
            Assert.Equal("000100082112a442" + "002700046979ffff", sent.Substring(0, 16) + sent.Substring(40));

            // RFC 5389 error response: an empty ERROR-CODE, then 420 "Unknown Attribute" padded to 24 bytes.
            byte[] error = Convert.FromHexString("011100242112a442b7e7a701bc34d686fa87dfae" + "0009000400000000" + "0009001500000414" +
                Convert.ToHexString(System.Text.Encoding.ASCII.GetBytes("Unknown Attribute")) + "000000");
            // Offset 20 skips the 20-byte STUN header so reading starts at the first attribute;
            // the asserts show that the reader returns the 420 attribute, not the empty one before
            // it.
            var token = new UDPSTUNWireProtocol.TransactionResponseReadToken(error, new byte[16]) { Offset = 20 };
            Assert.True(UDPSTUNWireProtocol.ReadErrorAttribute(ref token, out var errorInf));
            Assert.Equal(UDPSTUNWireProtocol.Errno.UnknownAttribute, errorInf.Code);
            Assert.Equal("Unknown Attribute", errorInf.Phrase);
        }

        [Theory]
        [InlineData(NATSTUNQueryManager.NATBehaviour.None, NATSTUNQueryManager.NATBehaviour.AddressPortDependent, NatType.None)]
        [InlineData(NATSTUNQueryManager.NATBehaviour.EndpointIndependent, NATSTUNQueryManager.NATBehaviour.AddressDependent, NatType.RestrictedCone)]
        [InlineData(NATSTUNQueryManager.NATBehaviour.AddressDependent, NATSTUNQueryManager.NATBehaviour.AddressPortDependent, NatType.Type6_ADM_APDF)]
        [InlineData(NATSTUNQueryManager.NATBehaviour.AddressPortDependent, NATSTUNQueryManager.NATBehaviour.AddressPortDependent, NatType.Symmetric)]
        [InlineData(NATSTUNQueryManager.NATBehaviour.EndpointIndependent, NATSTUNQueryManager.NATBehaviour.Unknown, NatType.Unknown)]
        internal void NatType_FollowsMappingAndFilteringOutcomes(NATSTUNQueryManager.NATBehaviour mapping, NATSTUNQueryManager.NATBehaviour filtering, NatType expected)
        {
            // Each case pairs a mapping behaviour and a filtering behaviour with the expected
            // NatType: no mapping behaviour gives None whatever the filtering, and an unknown
            // filtering gives Unknown.
            Assert.Equal(expected, NATSTUNQueryManager.MapToNATType(mapping, filtering));
        }

        [Fact]
        public void UnansweredQuery_EndsWithoutEndpointsAfterTimeout()
        {
            // The argument is the time after which an unanswered query ends; the elapsed time
            // asserted below must be at least this 300.
            var queries = new NATSTUNQueryManager(300);
            // Nothing in this test answers on this port, so the query can only time out.
            var server = new IPv4Endpoint(IPAddress.Loopback, 24001);
            int calls = 0;
            IPEndPoint publicIPv4 = null;
            var watch = Stopwatch.StartNew();
            // An unanswered query must still call back exactly once, with an Unknown NAT type and
            // no public endpoint of either address family.
            queries.EvaluateRemoteIPAddress(server, true, (s, natType, v4, v6) => { calls++; publicIPv4 = v4 ?? v6; Assert.Equal(NatType.Unknown, natType); });

            while (calls == 0 && watch.ElapsedMilliseconds < 3000)
            {
                queries.Update();
                Thread.Sleep(10);
            }
            // One more update after the callback, so that a second call would be counted.
            queries.Update();
            Assert.Equal(1, calls);
            Assert.Null(publicIPv4);
            Assert.InRange(watch.ElapsedMilliseconds, 300, 3000);
        }

        /// <summary>
        /// Starts stubs/stun_server.py on 127.0.0.1 and 127.0.0.2 with the two ports.
        /// </summary>
        internal static Process StartStunServer(int primaryPort, int alternatePort)
        {
            // Resolves stubs/stun_server.py two directories above the folder that holds this
            // source file, so the script is found whatever the working directory is.
            string script = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourceFile()), "..", "..", "stubs", "stun_server.py"));
            var server = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" {primaryPort} {alternatePort}") {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            });
            // Blocks until the script prints ready, so no test sends before the server's sockets
            // are bound; any other first line fails the test.
            Assert.Equal("ready", server.StandardOutput.ReadLine());
            return server;
        }

        /// <summary>
        /// C# fills path with the full path of the calling source file at build time.
        /// </summary>
        private static string SourceFile([CallerFilePath] string path = "") => path;
    }
}
