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

            suite.BindProtocolSuite(this, suiteID);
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
            IPeerDescriptor lDescriptor = null;
            // The Carbon suite is bound again before it starts, with the same ID it got when it
            // was added.
            mProtocolSuites[mCarbonProtocolSuiteID].BindProtocolSuite(this, mCarbonProtocolSuiteID);
            mProtocolSuites[mCarbonProtocolSuiteID].StartPeerLayer(out lDescriptor);

            // The peer descriptor may change during protocol suite startup (Steam needs to ready its P2P).
            PeerDescriptorChanged(lDescriptor);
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
            mProtocolSuites[mCarbonProtocolSuiteID].StopPeerLayer();

            OnNetworkAvailabilityChanged?.Invoke(false);
        }

        /// <summary>
        /// Causes all network subsystems to process both input coming off the network and other async events.
        /// </summary>
        public void PumpNetwork()
        {
            // Process the layers in lock step; they are ordered in reverse of dependency by design.
            foreach(KeyValuePair<int, IProtocolSuite> lProtocolSuite in mProtocolSuites)
            {
                // Every suite finishes ProcessLayer before any suite runs its epilogue.
                lProtocolSuite.Value.ProcessLayer();    // should be one tick of any async functionality needed by that suite.
            }

            // Now the peer descriptor has been eval'd to service static association to connections.
            foreach (KeyValuePair<int, IProtocolSuite> lProtocolSuite in mProtocolSuites)
            {
                lProtocolSuite.Value.ProcessLayerEpilogue(); // should be one tick of any async functionality needed by that suite.
            }
        }

        /// <summary>
        /// Internal function that will create a default Carbon suite.
        /// </summary>
        private void CreateCarbonSuite(CarbonSuiteSettings settings)
        {
            // Allocate the carbon suite and window system support layer.
            CarbonProtocolSuite lCarbonProtocolSuite = new CarbonProtocolSuite();

            // Need the transport layer to satisify creation of the Carbon suite network.
            bool lNetworkLayerReady = lCarbonProtocolSuite.SetupNetworkLayer(this, settings.GamePort, mProtocolSuiteIDMask);
            // This check exists only in debug builds. A failed setup continues in release builds.
            System.Diagnostics.Debug.Assert(lNetworkLayerReady, "NetworkManager.SetupCarbonSuite: configuration of the Carbon transport layer has failed.");

            // Hook up the Carbon suite to event callbacks from the NetworkManager.
            OnNetworkInformationChanged += lCarbonProtocolSuite.OnNetworkInformationChanged;

            // Allocate the suites for the managed protocol suites - order is important!
            List<IProtocolSuite> lProtocolSuiteList = new List<IProtocolSuite>();
            // The Carbon suite is first in the list, and the other layers follow in the order they
            // are added.
            lProtocolSuiteList.Add(lCarbonProtocolSuite);

            // Create a debug network layer for profiling mnetwork simulation (can switch between network simulation and profiling of the steam RPC without recompile).
            UDPDebugNetworkLayer lTransport = new CarbonAuthenticationTransportLayer();

            SessionConnectionManagerLayer lSessionConnectionLayer = new SessionConnectionManagerLayer();

            QualityOfServiceLayer lQOSLayer = new QualityOfServiceLayer();
            SessionStateLayer lSessionLayer = new SessionStateLayer();
            ReliableTransportLayer lReliableTransportLayer = new ReliableTransportLayer();

            // Shutdown these layers after the engine has had a chance to destroy all the objects.
            lSessionLayer.RegisterPostClientShutdown(lReliableTransportLayer.Shutdown);
            lReliableTransportLayer.RegisterPostClientShutdown(lTransport.Shutdown);

            // Transfer ownership of these protocol layers to the protocol suite.
            lProtocolSuiteList.Add(lSessionConnectionLayer);
            lProtocolSuiteList.Add(lQOSLayer);
            lProtocolSuiteList.Add(lSessionLayer);
            lProtocolSuiteList.Add(lReliableTransportLayer);
            lProtocolSuiteList.Add(lTransport);

            // REVIEW: is there any purpose behind layer determinism (does it improve startup or shutdown order) defined by the add protocol suite call position?
            mProtocolSuiteIDMask = 0x00F00000;
            AddProtocolSuite(new ProtocolSuite(lProtocolSuiteList.ToArray()), out mCarbonProtocolSuiteID);
            mProtocolSuiteIDMask = 0;

            // Make sure to use the peer layer for the actual peer descriptor as the Steam peer layer may override the CarbonPeerDescriptor that is actually reported.
            mCarbonPeerDescriptor = (IPeerDescriptor)lSessionConnectionLayer.GetPeerDescriptor();
        }

        public void AttachProfilingHooks(Action<string> scopeBegin, Action<string> scopeEnd)
        {
            MeasureProfilerTimer.ScopeBeginHook = scopeBegin;
            MeasureProfilerTimer.ScopeEndHook = scopeEnd;
        }

        public void DetachProfilingHooks()
        {
            MeasureProfilerTimer.ScopeBeginHook = null;
            MeasureProfilerTimer.ScopeEndHook = null;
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
            // Ensure that the peer descriptor being seen externally belongs to the NetworkManager suite.
            System.Diagnostics.Debug.Assert(ExtractProtocolSuiteID(newDescriptor.EndpointID) == mProtocolSuiteIDMask, "NetworkManager.PeerDescriptorChanged : The provided descriptor does not belong to the NetworkManager probability suite.");
            OnNetworkPeerDescriptorChanged?.Invoke(newDescriptor);
        }
        #endregion
    }
}
