using Carbon.Core;
using Carbon.Core.IO.Streams;
using Carbon.Core.Reporting;

using System;
using System.Collections.Generic;

namespace Carbon.Network
{
    /// <summary>
    /// Manages delegation of a network subsystem such as a P2P API or a strict UDP port for communication with a dedicated game server.
    /// </summary>
    public sealed partial class NetworkManager : INetworkManager, INetworkStatusNotifier
    {
        /// <summary>
        /// uint.MaxValue is reserved to mean "no endpoint" across all suites.
        /// </summary>
        private const uint kGloballyInvalidEndpointID = uint.MaxValue;
        /// <summary>
        /// Endpoint IDs carry their suite in these bits: all set for the Carbon suite, the suite ID
        /// for any other suite.
        /// </summary>
        private const uint kProtocolSuiteIDBits = 0x00F00000;
        private const int kProtocolSuiteIDShift = 20;
        private bool mNetworkAvailable = false;
        private Dictionary<int, IProtocolSuite> mProtocolSuites;
        private int mNextProtocolSuiteID = 0;
        private DatagramFactory mDatagramFactory;
        private IPeerDescriptor mCarbonPeerDescriptor;
        /// <summary>
        /// Non-zero only while the Carbon suite is being added. Endpoints created in that window
        /// carry 0x00F00000.
        /// </summary>
        private uint mProtocolSuiteIDMask = 0;    //  Prepended to every generated endpoint.
        private int mCarbonProtocolSuiteID;
        private int mEndpointStoreIDOffset;

        private const int kDefaultPerSocketSendBufferSize = 65536;
        private const int kDefaultPerSocketRecvBufferSize = 1048576;

        private const int kDefaultPerPhaseSendBudget = 8192;
        private const int kDefaultSendPhaseFrequencyHz = 50;

        private const int kDefaultMaxConcurrentQoSProbes = 16;

        // To prevent resize of protocol suite lists, we reserve this amount on first ever NetworkManager.AddProtocolSuite.
        private const int kInitialProtocolSuiteAllocation = 3;

        private const int kDefaultEndpointShutdownTimeMS = 2000;
        private const int kDefaultEndpointIdleGraceTimeMS = 30000;
        private const int kDefaultSegmentReassemblyGraceTimeMS = 10000;
        // Time a reliable record waits for its ack before it is sent again.
        private const float kDefaultReliableRetransmitThresholdMS = 100;

        #region INetworkManager Events
        public event NetworkInformationChangedDelegate OnNetworkInformationChanged = delegate () { };
        public event NetworkAvailabilityChangedDelegate OnNetworkAvailabilityChanged = delegate (bool a) { };
        public event NetworkPeerDescriptorChangedDelegate OnNetworkPeerDescriptorChanged = delegate (IPeerDescriptor a) { };
        #endregion

        #region INetworkManager Properties
        public DatagramFactory DatagramFactory { get { return mDatagramFactory; } }
        public int CarbonSuite { get { return mCarbonProtocolSuiteID; } }
        #endregion

        #region INetworkManager Methods

        public void AddProtocolSuite(IProtocolSuite suite, out int suiteID)
        {
            if (mProtocolSuites == null)
            {
                // Perform the first pass ever initialization of the manager internal data structures.
                mProtocolSuites = new Dictionary<int, IProtocolSuite>(kInitialProtocolSuiteAllocation);
            }

            // IDs increase from 0 and are never reused. The suite is bound only after it is
            // stored, so lookups during binding already find it.
            mProtocolSuites.Add(mNextProtocolSuiteID, suite);
            suiteID = mNextProtocolSuiteID;
            ++mNextProtocolSuiteID;

            // The Carbon suite's endpoints carry mProtocolSuiteIDMask, those of other suites their ID.
            suite.BindSuite(mProtocolSuiteIDMask != 0 ? mProtocolSuiteIDMask : (uint)suiteID << kProtocolSuiteIDShift, kProtocolSuiteIDBits);
        }

        public IProtocolSuite GetProtocolSuite(int suiteID)
        {
            IProtocolSuite lResult;
            // Throws NullReferenceException if no suite was ever added, because mProtocolSuites is
            // created on the first add.
            if (mProtocolSuites.TryGetValue(suiteID, out lResult) == true)
            {
                return lResult;
            }
            // REVIEW: Force fail whale if the protocol suite cannot be looked up from an assigned ID.
            return null;
        }

        /// <summary>
        /// Should be called by the application after all protocol suite configuration has finished and the NetworkManager is ready to start sending and receiving messages.
        /// </summary>
        public void SealProtocols()
        {
            return;
        }

        public uint InvalidEndpointID { get { return kGloballyInvalidEndpointID; } }

        public IProtocolSuite GetProtocolSuiteForEndpoint(uint endpointID)
        {
            int lProtocolSuiteID = ExtractProtocolSuiteID(endpointID);
            return GetProtocolSuite(lProtocolSuiteID);
        }

        #region Carbon Suite Methods
        public void InitializeCarbonSuite(CarbonSuiteSettings settings)
        {
            CreateCarbonSuite(settings);
        }

        /// <summary>
        /// Notifies the network manager that network traffic can begin normally.
        /// </summary>
        public void StartNetwork()
        {
            // The assert only runs in debug builds. In release builds a missing Carbon suite fails
            // on the dictionary lookup instead.
            System.Diagnostics.Debug.Assert(mCarbonPeerDescriptor != null, "A Carbon Suite must first be configured before StartNetwork can be called.");

            mNetworkAvailable = true;

            // Start the Carbon suite.  All other protocols will not receive messages until the network traffic is enabled.
            // Its transport reports the local peer descriptor through PeerDescriptorChanged as it starts.
            mProtocolSuites[mCarbonProtocolSuiteID].Start();

            OnNetworkAvailabilityChanged?.Invoke(true);
        }

        /// <summary>
        /// Notifies the network manager that network traffic should stop.
        /// </summary>
        public void StopNetwork()
        {
            System.Diagnostics.Debug.Assert(mCarbonPeerDescriptor != null, "A Carbon Suite must first be configured before StopNetwork can be called.");

            mNetworkAvailable = false;
            // Only the Carbon suite's peer layer is stopped. Other suites keep being pumped.
            mProtocolSuites[mCarbonProtocolSuiteID].Stop();

            OnNetworkAvailabilityChanged?.Invoke(false);
        }

        /// <summary>
        /// Causes all network subsystems to process both input coming off the network and other async events.
        /// </summary>
        public void PumpNetwork()
        {
            // Process the suites in the order they were added.
            foreach(KeyValuePair<int, IProtocolSuite> lProtocolSuite in mProtocolSuites)
            {
                lProtocolSuite.Value.Update();    // should be one tick of any async functionality needed by that suite.
            }
        }

        /// <summary>
        /// Internal function that will create a default Carbon suite.
        /// </summary>
        private void CreateCarbonSuite(CarbonSuiteSettings settings)
        {
            // The datagram factory is shared by the suite's aspects and the application's datagrams.
            mDatagramFactory = new DatagramFactory();
            mDatagramFactory.Initialize();

            // The simulation sits between the transport's socket and its wire protocol when asked for.
            OSIModelSimulation lSimulator = null;
            if (settings.ApplyNetworkSimulation)
            {
                lSimulator = new OSIModelSimulation { SimSettings = settings.NetworkSimulationSettings, Active = true };
                lSimulator.Initialize();
            }

            UDPTransportManager lTransport = new UDPTransportManager(new UDPTransportManager.UDPTransportSettings
            {
                Simulator = lSimulator,
                WireProtocol = new ReliableUDPWireProtocol(new ReliableUDPWireProtocol.Settings
                {
                    MaximumExpectedContexts = settings.MaxPeers,
                    ReliableRetransmitThresholdMs = kDefaultReliableRetransmitThresholdMS,
                    NetworkPacketLogFile = settings.NetworkPacketLogFile,
                }),
                ListenPort = settings.GamePort,
                MaxPeers = settings.MaxPeers,
                PerSocketSendBuffer = kDefaultPerSocketSendBufferSize,
                PerSocketRecvBuffer = kDefaultPerSocketRecvBufferSize,
                PerPhaseSendBudget = kDefaultPerPhaseSendBudget,
                SendPhaseFrequencyHz = kDefaultSendPhaseFrequencyHz,
                EndpointShutdownGracePeriodMS = kDefaultEndpointShutdownTimeMS,
                EndpointIdleGracePeriodMS = kDefaultEndpointIdleGraceTimeMS,
                SegmentReassemblyGraceTimeMS = kDefaultSegmentReassemblyGraceTimeMS,
                LocalNetworkOnly = settings.LocalPlayOnly,
                CaptureNetworkTraffic = settings.CaptureGameTraffic,
                CaptureFilename = settings.NetworkPcapFile ?? NetworkConfig.sPacketCaptureFile.Value,
            });

            ProtocolSuiteConfig lSuiteConfig = new ProtocolSuiteConfig
            {
                Notifier = this,
                Factory = mDatagramFactory,
                TransportManager = lTransport,
                QoSManager = new QoSProbeManager(new QoSProbeManager.Settings { MaxConcurrentProbes = kDefaultMaxConcurrentQoSProbes }),
                // The endpoint store takes a power of two.
                EndpointStore = new CarbonEndpointStore(new CarbonEndpointStore.Settings { MaxEndpoints = (ushort)System.Numerics.BitOperations.RoundUpToPowerOf2(settings.MaxPeers) }),
                ConnectionStore = new CarbonConnectionStore(new CarbonConnectionStore.Settings { MaxConcurrentConnections = settings.MaxPeers }),
            };

            // The transport reports the local peer descriptor when it starts and whenever it changes.
            lTransport.OnLocalPeerDescriptorUpdated += PeerDescriptorChanged;
            mCarbonPeerDescriptor = CarbonPeerDescriptor.CreateEmptyDescriptor();

            mProtocolSuiteIDMask = kProtocolSuiteIDBits;
            AddProtocolSuite(ProtocolSuite<UDPTransportManager, QoSProbeManager, CarbonEndpointStore, CarbonConnectionStore>.BuildSuite(lSuiteConfig), out mCarbonProtocolSuiteID);
            mProtocolSuiteIDMask = 0;
        }

        public void AttachProfilingHooks(Action<string> scopeBegin, Action<string> scopeEnd)
        {
            foreach (IProtocolSuite lProtocolSuite in mProtocolSuites.Values)
            {
                lProtocolSuite.AttachProfilingHooks(scopeBegin, scopeEnd);
            }
        }

        public void DetachProfilingHooks()
        {
            foreach (IProtocolSuite lProtocolSuite in mProtocolSuites.Values)
            {
                lProtocolSuite.DetachProfilingHooks();
            }
        }

        public struct CarbonSuiteSettings
        {
            /// <summary>
            /// Specifies the Carbon suite UDP socket bind port.
            /// </summary>
            public ushort GamePort;

            /// <summary>
            /// Specifies the maximum total connections.
            /// </summary>
            public ushort MaxPeers;
            public OSIModelSimulation.Settings NetworkSimulationSettings;
            public bool ApplyNetworkSimulation;

            public bool CaptureGameTraffic;
            public bool LocalPlayOnly;

            public string NetworkPacketLogFile;
            public string NetworkPcapFile;
        }
        #endregion
        #endregion

        #region Private Methods

        private void PeerDescriptorChanged(IPeerDescriptor newDescriptor)
        {
            // Ensure that the peer descriptor being seen externally belongs to the Carbon suite.
            System.Diagnostics.Debug.Assert(newDescriptor is CarbonPeerDescriptor, "NetworkManager.PeerDescriptorChanged : The provided descriptor does not belong to the NetworkManager Carbon suite.");
            mCarbonPeerDescriptor = newDescriptor;
            OnNetworkPeerDescriptorChanged?.Invoke(newDescriptor);
        }

        /// <summary>
        /// The suite an endpoint ID belongs to, from its bits 0x00F00000.
        /// </summary>
        private int ExtractProtocolSuiteID(uint endpointID)
        {
            uint lSuiteBits = endpointID & kProtocolSuiteIDBits;
            return lSuiteBits == kProtocolSuiteIDBits ? mCarbonProtocolSuiteID : (int)(lSuiteBits >> kProtocolSuiteIDShift);
        }
        #endregion
    }
}
