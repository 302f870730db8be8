// Two peers on this machine: a connection, a message, a QoS probe and, given a STUN server, NAT
// discovery. Usage: dotnet run --project examples/Carbon.Network.Example -- [portA] [portB] [stunHost:port]
using System;
using System.Diagnostics;
using System.Threading;
using Carbon.Network;

internal static class Program
{
    /// <summary>
    /// Static so that Pump can drive both managers and the finally block can stop them.
    /// </summary>
    private static NetworkManager sA, sB;

    private static int Main(string[] args)
    {
        // Without arguments the peers use ports 27001 and 27002; the arguments are parsed before
        // the try block.
        ushort portA = args.Length > 0 ? ushort.Parse(args[0]) : (ushort)27001;
        ushort portB = args.Length > 1 ? ushort.Parse(args[1]) : (ushort)27002;
        string stunServer = args.Length > 2 ? args[2] : null;
        try
        {
            IPeerDescriptor descriptorA = null, descriptorB = null;
            // Each callback keeps the latest descriptor its manager reports, so descriptorA and
            // descriptorB hold whatever has been reported by the time they are read.
            sA = Start(portA, d => descriptorA = d);
            sB = Start(portB, d => descriptorB = d);
            IProtocolSuite a = sA.GetProtocolSuite(sA.CarbonSuite), b = sB.GetProtocolSuite(sB.CarbonSuite);
            Console.WriteLine($"Peer A listens on {portA}, peer B on {portB}.");

            // A opens a connection to B; B accepts the unknown caller.
            IConnection atA = null, atB = null;
            // Both handlers are attached before the open call, so neither open event can be
            // missed.
            a.ConnectionStore.OnConnectionOpened += c => atA = c;
            b.ConnectionStore.OnConnectionOpened += c => atB = c;
            CarbonEndpoint endpointOfB = a.CreateEndpoint<string, CarbonEndpoint>($"ipv4://127.0.0.1:{portB}");
            // The endpointID that RegisterPeer gives out is what OpenConnection takes to name the
            // peer.
            a.EndpointStore.RegisterPeer(endpointOfB, out uint endpointID);
            a.ConnectionStore.OpenConnection(endpointID, 1, descriptorB, descriptorA);
            // Waits up to 5000 ms for both sides; a timeout throws TimeoutException, which the
            // catch reports, and Main returns 1.
            Pump(() => atA != null && atB != null, 5000, "the connection to open");
            // X8 prints the ID as eight hex digits, for example 0000002A.
            Console.WriteLine($"Connection open: A -> B (endpoint {atA.EndpointID:X8}).");

            // A message in an envelope, printed when B gets it.
            Message received = null;
            // The router is given only the envelope's type ID, and its handler casts every
            // datagram it receives to MessageEnvelopeDatagram.
            var router = new TypeFilteredDatagramRouter(TypeFilteredDatagramRouter.FilterMode.Inclusive);
            router.AddDatagramType(MessageEnvelopeDatagram.DatagramTypeID);
            router.OnDatagramReceived += (from, datagram) => received = ((MessageEnvelopeDatagram)datagram).Message;
            b.EndpointStore.AddDatagramHandler(atB.EndpointID, router, "example");
            atA.Send(new MessageEnvelopeDatagram { Message = new LobbyChatMessage(1, PlayerChatType.LobbyGlobal, "hello from A") });
            Pump(() => received != null, 5000, "the message to arrive");
            Console.WriteLine($"B received {received.UniqueType}: \"{((LobbyChatMessage)received).ChatText}\"");

            // A QoS probe; a peer accepts a probe request when it probes back.
            bool probed = false;
            a.QoS.RequestProbe(endpointOfB, QoSProbeRequestDescriptor.LinkQualityTests, endpoint => probed = true);
            b.EndpointStore.TryGetEndpoint(atB.EndpointID, out IEndpoint endpointOfA);
            // B's callback does nothing; B probes only so that A's request is accepted.
            b.QoS.RequestProbe(endpointOfA, QoSProbeRequestDescriptor.LinkQualityTests, endpoint => { });
            Pump(() => probed, 15000, "the QoS probe to finish");
            a.QoS.RetrieveProbeResults(endpointOfB, out QosProbeResults results);
            // Seconds are scaled to milliseconds: an rttSeconds of 0.0004 prints as 0.4 ms. P0
            // prints the loss proportion as a whole percentage.
            Console.WriteLine($"QoS A -> B: rtt {results.rttSeconds * 1000:F1} ms, jitter {results.jitterSeconds * 1000:F1} ms, loss {results.lossProportion:P0}");

            if (stunServer != null)
            {
                // A value of null means discovery is still pending; the callback sets true or
                // false.
                bool? found = null;
                CarbonEndpoint server = a.CreateEndpoint<string, CarbonEndpoint>("ipv4://" + stunServer);
                ((UDPTransportManager)a.Transport).EvaluateRemoteIPAddress(server, true, (s, success) => found = success);
                Pump(() => found != null, 20000, "NAT discovery");
                if (found != true)
                    throw new Exception($"NAT discovery against {stunServer} failed.");
                var descriptor = (CarbonPeerDescriptor)descriptorA;
                Console.WriteLine($"NAT type {descriptor.NATType}, public endpoint {descriptor.GlobalIPv4Endpoint}");
            }

            // The handler is attached before the close call, for the same reason as the open
            // handlers.
            bool closed = false;
            a.ConnectionStore.OnConnectionDropped += (c, reason) => closed = true;
            a.ConnectionStore.CloseConnection(atA);
            Pump(() => closed, 5000, "the connection to close");
            Console.WriteLine("Connection closed.");
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("Example failed: " + e.Message);
            return 1;
        }
        finally
        {
            // The null checks cover a Start call that threw before its manager was assigned. The
            // finally block runs after both returns, so both managers are always stopped.
            sA?.StopNetwork();
            sB?.StopNetwork();
            Console.WriteLine("Network stopped.");
        }
    }

    /// <summary>
    /// Each manager gets its own message factory, filled by the registrar, and every envelope built
    /// for that manager carries that factory. The descriptor handler is attached before
    /// initialization and start.
    /// </summary>
    private static NetworkManager Start(ushort port, Action<IPeerDescriptor> onDescriptor)
    {
        var manager = new NetworkManager();
        var messages = new NetworkMessageFactory();
        CarbonNetworkMessageRegistrar.Register(messages);
        manager.OnNetworkPeerDescriptorChanged += d => onDescriptor(d);
        manager.InitializeCarbonSuite(new NetworkManager.CarbonSuiteSettings { GamePort = port, MaxPeers = 4, LocalPlayOnly = true });
        MessageEnvelopeDatagram.RegisterBuilders(manager.DatagramFactory, () => new MessageEnvelopeDatagram { MessageFactory = messages });
        manager.StartNetwork();
        return manager;
    }

    /// <summary>
    /// Checks done before each pass, so a condition that is already true returns at once. Otherwise
    /// it pumps both managers and sleeps 1 ms on the calling thread, then throws once more than
    /// timeoutMS milliseconds have passed.
    /// </summary>
    private static void Pump(Func<bool> done, int timeoutMS, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.ElapsedMilliseconds > timeoutMS)
                throw new TimeoutException($"Timed out waiting for {what}.");
            sA.PumpNetwork();
            sB.PumpNetwork();
            Thread.Sleep(1);
        }
    }
}
