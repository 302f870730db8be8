/*
 * Checks the network message layer in three ways. First, every registered message type written
 * into a MessageEnvelopeDatagram and read back with a NetworkMessageFactory must come out with
 * equal public members and no bytes left over. Second, a type removed from the factory must read
 * as null without losing the position of the message after it. Third, envelopes sent over a live
 * connection between two local NetworkManagers must arrive intact and in order. Equality is
 * checked by reflection in AssertSameFields and AssertSameValue, which recurse into lists,
 * dictionaries, metadata items and peer descriptors, and Peer builds the descriptors some messages
 * carry.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Carbon.Core.IO.Streams;
using Carbon.Network;
using Xunit;

namespace Carbon.Network.Tests
{
    public class MessageTests
    {
        [Fact]
        public void EveryMessageRoundTripsThroughTheFactoryInAnEnvelope()
        {
            // Each test builds its own factory and fills it with the registrar, so a test that
            // deregisters a type cannot affect any other test.
            var factory = new NetworkMessageFactory();
            CarbonNetworkMessageRegistrar.Register(factory);

            // One metadata list is shared by the party and lobby metadata messages; it holds two
            // items so that both the list count and the item order are checked.
            var metaData = new List<PlayerGroupMetaDataItem> { new PlayerGroupMetaDataItem { Key = "map", Data = "dunes" }, new PlayerGroupMetaDataItem { Key = "mode", Data = "2v2" } };
            // The messages cover player IDs, enums, strings, lists, dictionaries keyed by player
            // ID, full peer descriptors, and messages built with no arguments.
            var messages = new Message[]
            {
                // Group presence and party messages.
                new PlayerGroupPresenceMessage(new NetworkPlayerID(7), PlayerGroupPresenceMessage.PresenceStatus.Join, 1001) { GroupMembers = new List<NetworkPlayerID> { new NetworkPlayerID(7), new NetworkPlayerID(8) } },
                new PartyJoinLobbyMessage(1002, 5005),
                new PartyMetaDataMessage(1003, PlayerGroupMetaDataType.Player) { DataPayload = metaData },

                // Lobby messages.
                new LobbyCountdownStartMessage(),
                new LobbyCountdownFinishMessage(),
                new LobbyCountdownFinishAckMessage(),
                new LobbyCountdownCancelMessage(),
                new LobbyCountdownCancelRequestMessage(),
                new LobbyLoadingStartMessage(),
                new LobbyLoadingFinishMessage(new NetworkPlayerID(9), Peer(9), 1004),
                new LobbyPlayerKickMessage(new NetworkPlayerID(10), 1005),
                new LobbyMetaDataMessage(1006, PlayerGroupMetaDataType.Global) { DataPayload = metaData },
                new LobbyMigrateMessage(1007, 2007),
                new LobbyChatMessage(1008, PlayerChatType.LobbySystemAnnouncement, "hello"),
                new LobbySessionStartMessage(3001, new NetworkPlayerID(11), new Dictionary<NetworkPlayerID, IPeerDescriptor> { { new NetworkPlayerID(11), Peer(11) }, { new NetworkPlayerID(12), Peer(12) } }, 1009),
                new LobbyHostMigrateMessage(new NetworkPlayerID(12), 1010),

                // Session messages.
                new SessionPlayerAPMMessage(140, 1011),
                new SessionPlayerSurrenderVoteMessage(2, SurrenderState.Accept, true, 1012),
                new SessionPlayerVariancePingMessage(35, 1013),
            };

            foreach (var message in messages)
            {
                // Each message gets its own stream, so a short or long read in one case cannot
                // shift the next one.
                var stream = new MemoryStream();
                // Only the receiving envelope is given a factory, from which it builds the message
                // it reads; the sending envelope needs none.
                new MessageEnvelopeDatagram { DatagramID = 77, Message = message }.Write(new BinaryStreamWriter(stream));
                stream.Position = 0;
                var reader = new BinaryStreamReader(stream);
                var received = new MessageEnvelopeDatagram { MessageFactory = factory };
                received.Read(reader);

                // No bytes left means Read consumed exactly what Write produced; a field written
                // but not read back would leave bytes here, and the reverse would overrun the
                // stream.
                Assert.Equal(0, reader.BytesLeft);
                // The ul suffix makes the expected value a ulong, so it is compared with
                // DatagramID as the same type.
                Assert.Equal(77ul, received.DatagramID);
                AssertSameFields(message, received.Message);
            }
        }

        [Fact]
        public void UnregisteredTypeIsRefusedAndItsBodySkipped()
        {
            var factory = new NetworkMessageFactory();
            CarbonNetworkMessageRegistrar.Register(factory);
            // Registering everything and then removing LobbyChat leaves a factory that knows every
            // type except the chat message.
            factory.DeregisterMessageType(MessageType.LobbyChat);

            var stream = new MemoryStream();
            var writer = new BinaryStreamWriter(stream);
            // Two messages are written back to back with the static writer, and the first one is
            // of the type the factory no longer knows.
            NetworkMessageFactory.WriteMessageToStream(writer, new LobbyChatMessage(1, PlayerChatType.LobbyGlobal, "unheard"));
            NetworkMessageFactory.WriteMessageToStream(writer, new SessionPlayerAPMMessage(90, 2));
            stream.Position = 0;
            var reader = new BinaryStreamReader(stream);

            // The unknown chat message yields null instead of throwing.
            Assert.Null(factory.ConstructMessageFromStream(reader));
            // This read only finds a SessionPlayerAPMMessage if the first call moved the reader
            // past the whole chat message, body included.
            var next = Assert.IsType<SessionPlayerAPMMessage>(factory.ConstructMessageFromStream(reader));
            Assert.Equal(90, next.PlayerAPM);
        }

        [Fact]
        public void EnvelopesCarryMessagesOverAConnectionBetweenTwoPeers()
        {
            // Two managers on ports 25001 and 25002 stand for peer A (index 0) and peer B (index
            // 1); the descriptors and opened connections are filled in by event handlers as the
            // network runs.
            var managers = new[] { new NetworkManager(), new NetworkManager() };
            var descriptors = new IPeerDescriptor[2];
            var suites = new IProtocolSuite[2];
            var opened = new List<IConnection>[] { new List<IConnection>(), new List<IConnection>() };
            for (int i = 0; i < 2; i++)
            {
                // The loop variable is copied because the handlers below run later; capturing i
                // itself would make every handler see its final value, 2, and index past the
                // arrays.
                int peer = i;
                var messageFactory = new NetworkMessageFactory();
                CarbonNetworkMessageRegistrar.Register(messageFactory);
                managers[i].OnNetworkPeerDescriptorChanged += d => descriptors[peer] = d;
                managers[i].InitializeCarbonSuite(new NetworkManager.CarbonSuiteSettings { GamePort = (ushort)(25001 + i), MaxPeers = 4, LocalPlayOnly = true });
                // Every envelope this datagram factory builds gets the peer's own message factory;
                // without it the receiving side would have nothing to build messages with.
                MessageEnvelopeDatagram.RegisterBuilders(managers[i].DatagramFactory, () => new MessageEnvelopeDatagram { MessageFactory = messageFactory });
                suites[i] = managers[i].GetProtocolSuite(managers[i].CarbonSuite);
                suites[i].ConnectionStore.OnConnectionOpened += c => opened[peer].Add(c);
                managers[i].StartNetwork();
            }
            // Pumps both managers about once a millisecond until done returns true or 5 seconds
            // pass; it does not fail on timeout, so the asserts after it catch a message that
            // never arrived.
            void Pump(System.Func<bool> done)
            {
                var clock = System.Diagnostics.Stopwatch.StartNew();
                while (!done() && clock.ElapsedMilliseconds < 5000)
                {
                    foreach (var manager in managers)
                        manager.PumpNetwork();
                    System.Threading.Thread.Sleep(1);
                }
            }

            // A reaches B through an endpoint at B's game port, 25002.
            CarbonEndpoint endpointOfB = suites[0].CreateEndpoint<string, CarbonEndpoint>("ipv4://127.0.0.1:25002");
            Assert.True(suites[0].EndpointStore.RegisterPeer(endpointOfB, out uint endpointID));
            // Both descriptors were set by OnNetworkPeerDescriptorChanged during setup; B's
            // descriptor is passed first and A's second.
            IConnection connection = suites[0].ConnectionStore.OpenConnection(endpointID, 99, descriptors[1], descriptors[0]);
            // Both sides must report the connection before B's handler can be attached to the
            // endpoint ID that B sees for A.
            Pump(() => opened[0].Count > 0 && opened[1].Count > 0);
            var received = new List<Message>();
            // An inclusive router passes only the datagram types added to it, which here is only
            // the envelope.
            var router = new TypeFilteredDatagramRouter(TypeFilteredDatagramRouter.FilterMode.Inclusive);
            router.AddDatagramType(MessageEnvelopeDatagram.DatagramTypeID);
            router.OnDatagramReceived += (from, datagram) => received.Add(((MessageEnvelopeDatagram)datagram).Message);
            suites[1].EndpointStore.AddDatagramHandler(opened[1][0].EndpointID, router, "messages");

            var sent = new Message[] { new LobbyChatMessage(7, PlayerChatType.LobbyGlobal, "gl hf"), new SessionPlayerSurrenderVoteMessage(2, SurrenderState.Accept, true, 8) };
            foreach (var message in sent)
                Assert.True(connection.Send(new MessageEnvelopeDatagram { Message = message }));
            Pump(() => received.Count == sent.Length);

            Assert.Equal(sent.Length, received.Count);
            for (int i = 0; i < sent.Length; i++)
            {
                // Checking index by index also proves that the two messages arrive in the order
                // they were sent.
                Assert.IsType(sent[i].GetType(), received[i]);
                AssertSameFields(sent[i], received[i]);
            }
            foreach (var manager in managers)
                manager.StopNetwork();
        }

        /// <summary>
        /// Builds a fully populated descriptor whose player ID, name and local IPv4 port depend on
        /// playerID, so descriptors for different IDs differ; for example, Peer(9) gives the name
        /// player9 and port 5009.
        /// </summary>
        private static CarbonPeerDescriptor Peer(ulong playerID)
        {
            var descriptor = CarbonPeerDescriptor.CreateEmptyDescriptor();
            descriptor.SetPlayerDetails(new NetworkPlayerID(playerID), "player" + playerID);
            descriptor.SetLocalDetails(1400,
                new[] { IPv4EndpointFactory.Create("ipv4://127.0.0.1:" + (5000 + playerID)) },
                new[] { PhysicalAddress.Parse("00-11-22-33-44-55") },
                new[] { IPv6EndpointFactory.Create("ipv6://[fe80::1]:5000") });
            descriptor.SetGlobalDetails(1400, NatType.FullCone, IPv4EndpointFactory.Create("ipv4://198.51.100.4:6000"), IPv6EndpointFactory.Create("ipv6://[2001:db8::1]:6000"));
            return descriptor;
        }

        /// <summary>
        /// Compares every public property and field of two objects of the same type.
        /// </summary>
        private static void AssertSameFields(object expected, object actual)
        {
            // Types are checked first, so the members read from expected's type also exist on
            // actual.
            Assert.Equal(expected.GetType(), actual.GetType());
            // Both public properties and public fields are compared, since a message type may keep
            // its wire values in either.
            foreach (var property in expected.GetType().GetProperties())
            {
                AssertSameValue(property.GetValue(expected), property.GetValue(actual));
            }
            foreach (var field in expected.GetType().GetFields())
            {
                AssertSameValue(field.GetValue(expected), field.GetValue(actual));
            }
        }

        private static void AssertSameValue(object expected, object actual)
        {
            switch (expected)
            {
                case IPeerDescriptor descriptor:
                    // Descriptors are compared with their own Equals method.
                    Assert.True(descriptor.Equals((IPeerDescriptor)actual));
                    break;
                case PlayerGroupMetaDataItem item:
                    // Metadata items are compared member by member through AssertSameFields.
                    AssertSameFields(item, actual);
                    break;
                // Dictionaries are matched by key, so entry order does not matter; a key missing
                // from actual yields null from the IDictionary indexer and fails the value
                // comparison.
                case IDictionary dictionary:
                    Assert.Equal(dictionary.Count, ((IDictionary)actual).Count);
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        AssertSameValue(entry.Value, ((IDictionary)actual)[entry.Key]);
                    }
                    break;
                // Lists are compared in order, element by element, after their counts match.
                case IList list:
                    Assert.Equal(list.Count, ((IList)actual).Count);
                    for (int i = 0; i < list.Count; i++)
                    {
                        AssertSameValue(list[i], ((IList)actual)[i]);
                    }
                    break;
                // Everything else falls through to Assert.Equal, including strings and a null
                // expected value, which no type pattern above matches.
                default:
                    Assert.Equal(expected, actual);
                    break;
            }
        }
    }
}
