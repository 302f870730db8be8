using System;
using System.Collections.Generic;
using System.Threading;
using Carbon.Core;
using Carbon.Core.Collections;
using Carbon.Core.CryptoServices.Utilities;
using Carbon.Core.Exceptions;
using Carbon.Core.Extensions;
using Carbon.Core.IO.Streams;
using Carbon.Network.STUN;
using System.IO;
using System.Diagnostics;

using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using NetworkInterface = System.Net.NetworkInformation.NetworkInterface;
namespace Carbon.Network
{
	public sealed class UDPTransportManager : ProtocolSuiteAspect, ITransportManager
	{
		public delegate void STUNServerQueryCompleteDelegate(CarbonEndpoint stunServer, bool success);

		public event DatagramReceivedDelegate OnDatagramReceived;
		public event LocalPeerDescriptorUpdateDelegate OnLocalPeerDescriptorUpdated;

		public struct UDPTransportSettings
		{
			public IOSIModelSimulation      Simulator;
			public IWireProtocol            WireProtocol;
			public UInt16                   ListenPort;
			public UInt16                   MaxPeers;
			public UInt32                   PerSocketSendBuffer;
			public UInt32                   PerSocketRecvBuffer;
			public UInt32                   PerPhaseSendBudget;
			public UInt32                   SendPhaseFrequencyHz;
			public Int32                    EndpointShutdownGracePeriodMS;
			public Int32                    EndpointIdleGracePeriodMS;
			public Int32                    SegmentReassemblyGraceTimeMS;
			public bool                     LocalNetworkOnly;
			public bool                     CaptureNetworkTraffic;
			public string 	                CaptureFilename;
		};

		private readonly UDPTransportSettings                           mSettings;

		private const Int32                                             kInitialLocalMTU					 = 1472;
		private const Int32												kMaxUnsegmentedPayloadSize			 =  400;
		/// <summary>
		/// Segments are half the unsegmented limit: 400 / 2 = 200 bytes.
		/// </summary>
		private const Int32 											kSegmentSize						 = kMaxUnsegmentedPayloadSize / 2;

		private const Int32												kEstimatedSegmentedPayloadsInFlight	 = 16;

		private readonly Double                                         kSendIntervalMS;

		public const int                                                kMaxRecvBufferSize                   = 65535;

		private DatagramFactory											mFactory;
		private IOSIModelSimulation                                     mSimulator;
		private IWireProtocol                                           mWireProtocol;
		private UDPSTUNWireProtocol                                           mSTUNProtocol;
		private SegmentationManager                                     mSegmentationManager;
		private NATSTUNQueryManager                                     mNATQueryManager;
		private List<CarbonEndpoint>                                    mSTUNServers;

		private UInt16                                                  mListenPort;
		private List<IPAddress>                                         mLocalIPAddresses;
		private List<PhysicalAddress>                                   mMACAddresses;
		private IPEndPoint                                              mPublicIPv4Endpoint;
		private IPEndPoint                                              mPublicIPv6Endpoint;
		private NatType                                                 mNATType;

		private Socket                                                  mHostSocket;
		private IPEndPoint                                              mHostEndpoint;
		private Socket                                                  mAltSocket;

		private byte[]                                                  mScratchBuffer;
		private MemoryStream                                            mStream;
		private BinaryStreamWriter                                      mStreamWriter;
		private Collection<Datagram>                                    mDataGramScratchpad;
		private MemoryStream                                            mReadStream;
		private BinaryStreamReader                                      mStreamReader;

		private readonly Pcap 											mPcap;
		private ulong						 							mPcapHost;
		private ulong 													mPcapAlt;

		private bool													mActive;
		private CarbonPeerDescriptor									mLocalPeerDescriptor;
		private Dictionary<IEndpoint, TransportManagementContext>       mAddrLookup;
		private Dictionary<IPEndPoint, TransportManagementContext>      mRecvLookup;
		private Queue<TransportManagementContext>                       mShutdownList;

        DatagramReceivedDelegate OnBroadcastDatagramReceived;

		private class TransportManagementContext
		{
			public CarbonEndpoint   CommAddress;
			public Socket           CommSocket;
			public IWireProtocol    WireProtocol;
			public bool 		  	CanPropagatePackets;
			public Int16            MTU;
			public Int64            DatagramsSent;
			public Int64            DatagramsReceived;
			public Int64            NextSendPhaseWindow;
			public Int64            FinalizationTime;
			public Int64            LastActivity;
			public Int16 			RefCount;
		};

		public UDPTransportManager( UDPTransportSettings settings )
		{
			NetLog.Info("[Transport] ADD REF UDP TRANSPORT");
			mSettings = settings;

			mActive     				 = false;

			mDataGramScratchpad 		 = new Collection<Datagram>(16);
			mAddrLookup                  = new Dictionary<IEndpoint, TransportManagementContext>();
			mRecvLookup                  = new Dictionary<IPEndPoint, TransportManagementContext>();
			mShutdownList                = new Queue<TransportManagementContext>();

			mSimulator                   = settings.Simulator;
			mWireProtocol                = settings.WireProtocol;
			mListenPort                  = settings.ListenPort;
			mSegmentationManager         = new SegmentationManager( settings.SegmentReassemblyGraceTimeMS );
			// With SendPhaseFrequencyHz of zero this division gives positive infinity rather than
			// throwing, because it is done in Double.
			kSendIntervalMS				 = 1000.0d / mSettings.SendPhaseFrequencyHz;

			// Capture is set up only when requested; everywhere else checks mPcap for null before
			// logging.
			mPcap                        = settings.CaptureNetworkTraffic ? new Pcap()
																		  : null;

			// These two values are kept apart from each other and sit at the top of the ulong
			// range.
			mPcapHost                    = ulong.MaxValue;
			mPcapAlt                     = ulong.MaxValue-1;

			mLocalPeerDescriptor         = CarbonPeerDescriptor.CreateEmptyDescriptor();
		}

		public void AddRef( IEndpoint endpoint )
		{
			var ep=endpoint as CarbonEndpoint;

			if( ep == null )
				throw new ArgumentException( $"[{GetType().Name}] only CarbonEndpoints are supported" );

			// An endpoint seen for the first time gets a new context with a count of one and goes
			// through the host socket.
			if( mAddrLookup.TryGetValue( endpoint , out var context ) == false )
			{
				ReferenceEndpoint( ep , mWireProtocol , mHostSocket );
				return;
			}

			context.RefCount++;
			var uptime = Clock.SystemTimestampMilliseconds;

			// Only the step from zero back to one rebuilds the context, and only when the endpoint
			// is not on the host socket; the new context replaces the entry that was found.
			if( context.RefCount == 1 && context.CommSocket != mHostSocket )
			{
				NetLog.Info("[ENDPOINT] (restored) {0}@{1}ms",endpoint,uptime);
				mAddrLookup[ ep ] = CreateEndpointContext( ep , mWireProtocol , mHostSocket );
				mRecvLookup[ ep.Endpoint ] = mAddrLookup[ ep ];
			}
		}

		public void DelRef( IEndpoint endpoint )
		{
			var ep=endpoint as CarbonEndpoint;

			if( ep==null )
				throw new ArgumentException( $"[{GetType().Name}] only CarbonEndpoints are supported" );

			DereferenceEndpoint( ep );
		}

		public void Flush( IEndpoint endpoint )
		{
			var hasValue = mAddrLookup.TryGetValue( endpoint , out TransportManagementContext context );

			if( hasValue != true )
				throw new KeyNotFoundException( $"[{GetType().Name}] attempt to flush non-existent endpoint NOT OKAY {endpoint}" );

			// Pushes whatever the wire protocol has queued for this endpoint, within one phase's
			// send budget.
			SendQueued( context , mSettings.PerPhaseSendBudget );
		}

		public void FlushAll()
		{
			foreach( var kvp in mAddrLookup )
				Flush( kvp.Key );
		}

		public void QueryStatus( IEndpoint endpoint , out bool isKnown , out Int32 mtu , out Int32 nPacketsSent , out Int32 nPacketsRecd )
		{
			var hasValue = mAddrLookup.TryGetValue( endpoint , out TransportManagementContext context );

			isKnown      = hasValue;
			// Every output is -1 for an unknown endpoint. The counters are cut down to Int32, so
			// very large totals wrap.
			mtu          = hasValue ? context.MTU : -1;
			nPacketsSent = hasValue ? (Int32)context.DatagramsSent : -1;
			nPacketsRecd = hasValue ? (Int32)context.DatagramsReceived : -1;
		}

		public bool SendTo( IEndpoint endpoint , Datagram msg )
		{
			// Once the transport is stopped, a send is refused and never throws, even for an
			// unknown endpoint.
			if( mActive == false )
				return false;

			var hasValue = mAddrLookup.TryGetValue( endpoint , out TransportManagementContext context );

			if( hasValue == false )
				throw new KeyNotFoundException( $"[{GetType().Name}] attempt to send message to unknown endpoint {endpoint}!!!" );

			// A datagram larger than the unsegmented limit is queued as segments and goes out in
			// bursts; everything else is flushed at once.
			bool usingBursts   =  mSegmentationManager.EvaluateRequiresSegmentation( msg , kMaxUnsegmentedPayloadSize );

			if( usingBursts )
			{
				foreach( var segment in mSegmentationManager.SegmentDatagram( mFactory , msg , kSegmentSize ) )
					context.WireProtocol.QueueForSerialization( context , segment );

				long time = Clock.SystemTimestampMilliseconds;

				// If the window has fallen a full send interval or more behind, it is pulled up to
				// now so a long idle spell does not bank send credit.
				if( time - context.NextSendPhaseWindow >= kSendIntervalMS )
					context.NextSendPhaseWindow = time;

				// While the window is no more than two intervals ahead of now, the datagram is
				// flushed immediately and the window moves on by one interval. At 50 Hz the
				// interval is 20 ms, so about three large datagrams go out at once before
				// later ones wait for the regular send phase.
				if( context.NextSendPhaseWindow <= time+kSendIntervalMS*2 )
				{
					context.NextSendPhaseWindow += (long)kSendIntervalMS;
					usingBursts = false;
				}
			}
			else
				context.WireProtocol.QueueForSerialization( context , msg );

			// The queued data is flushed now only when the datagram is not left for burst sending.
			if( usingBursts == false )
				Flush( endpoint );

			return true;
		}

		protected override void OnBindSuite( IProtocolSuiteAspectHooks hooks , INetworkStatusNotifier notifier )
		{
			hooks.OnStartSuite       += Start;
			hooks.OnStopSuite        += Stop;
			hooks.OnPreUpdate        += PreUpdatePhase;
			hooks.OnUpdateSuite      += UpdatePhase;
			hooks.OnPostUpdate       += PostUpdatePhase;

            notifier.OnNetworkInformationChanged += HandleNetworkInformationChanged;

			mFactory                 = Suite.Factory;

			// The suite builds this transport's endpoints from their ipv4:// strings.
			Suite.AddEndpointBuilder<string, IPv4Endpoint, IPv4Endpoint>( IPv4EndpointFactory.Create );

			if( mSimulator != null )
			{
				mSimulator.OnSimulatedSend += ( dst , msg , msgSize ) => ProcessSend( dst , msg , msgSize );
				mSimulator.OnSimulatedRecv += ProcessRecv;
			}
		}

		protected override void OnRegisterDatagramBuilders()
		{
			SegmentedData.RegisterBuilders( mFactory , DatagramFactory.DefaultBuilder<SegmentedData> );
		}

		private void Start()
		{
			// Received datagrams land in a buffer of the largest UDP payload; packets are written to
			// a stream of their own, so a send from a receive handler cannot overwrite them.
			mScratchBuffer = new byte[kMaxRecvBufferSize];
			mStream = new MemoryStream(kInitialLocalMTU);
			mStreamWriter = new BinaryStreamWriter(mStream);
			mDataGramScratchpad = new Collection<Datagram>(16);

			EvaluateLocalIPAddresses();

			mNATQueryManager = new NATSTUNQueryManager(5 * 1000);
			mSTUNProtocol    = mNATQueryManager.STUNProtocol;
			mSTUNServers     = new List<CarbonEndpoint>();
			mNATQueryManager.OnNATServerDependencyAdded   += ( server , useHostSocket ) => mSTUNServers.Add( server );
			mNATQueryManager.OnNATServerDependencyRemoved += server => mSTUNServers.Remove( server );

			StartHostSocket();

			// Endpoints still referenced from before a stop get a new wire protocol context on the
			// new host socket: Stop destroyed theirs and closed the old socket.
			foreach( var context in mAddrLookup.Values )
			{
				context.CommSocket = mHostSocket;
				context.WireProtocol.CreateSerializationContext( context );
			}

			mActive = true;

			if( mPcap != null )
			{
				mPcap.StartCapture( mSettings.CaptureFilename );
				NetLog.Info("[PCAP] enabled");
			}

			UpdatePeerDescriptor();
		}

		private void Stop()
		{
			mActive = false;

			// The contexts are copied out first because FinalizeContext can process receives while
			// the dictionary is being enumerated.
			var tempArray = new TransportManagementContext[mAddrLookup.Count];

			mAddrLookup.Values.CopyTo( tempArray,0 );

			foreach( TransportManagementContext context in tempArray )
				FinalizeContext( context );

			StopHostSocket();

			mNATQueryManager = null;
			mDataGramScratchpad= null;

			if(mPcap!=null)
			{
				mPcap.StopCapture();
			}
		}

		private void HandleNetworkInformationChanged()
		{
			// WARNING! Execution context may be another thread
		}

		private void HandleNetworkAvailabilityChanged( bool isAvailable )
		{
			// WARNING! Execution context may be another thread
		}

		private void PreUpdatePhase()
		{
			EvaluateLocalIPAddresses();

			if( mActive )
			{
				// WARNING!
				// We are not necessarily running on the main thread!
				//

				mDataGramScratchpad.Clear();

				long   currentTime = Clock.SystemTimestampMilliseconds;

				// Obsolescence comes before finalization so that contexts retired in this phase
				// join the queue before it is drained. Receives come last, after sends.
				ProcessObsolescence( currentTime );
				ProcessFinalizations( currentTime );
				ProcessSends( currentTime );
				mSimulator?.Send();
				ProcessRecvs();
				mSimulator?.Receive();
			}
		}

		private void UpdatePhase()
		{
			// WARNING!
			// We are probably running on the main thread!
			//

			mNATQueryManager?.Update();
			mSegmentationManager.Update();
		}

		private void PostUpdatePhase()
		{

		}

		private void EvaluateLocalIPAddresses()
		{
			var addresses   =  new List<IPAddress>();
			var macs        =  new List<PhysicalAddress>();

			// Interfaces that are up give their addresses and hardware addresses; local-only play
			// keeps to the loopback interface.
			foreach( var netInterface in NetworkInterface.GetAllNetworkInterfaces() )
			{
				bool isLoopback = netInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback;

				if( netInterface.OperationalStatus == OperationalStatus.Down || ( mSettings.LocalNetworkOnly && isLoopback == false ) )
					continue;

				foreach( var address in netInterface.GetIPProperties().UnicastAddresses )
					addresses.Add( address.Address );

				if( netInterface.GetPhysicalAddress().GetAddressBytes().Length > 0 )
					macs.Add( netInterface.GetPhysicalAddress() );
			}

			// The previous state is read before the address list is replaced, so a change in
			// connectivity is logged only once.
			var hadNetwork  = mLocalIPAddresses!=null && mLocalIPAddresses.Count>0;
			var hasNetwork  = addresses.Count > 0;

			mLocalIPAddresses = addresses;
			mMACAddresses     = macs;

			if(hasNetwork!=hadNetwork)
				NetLog.Info("[UDPTransportManager] {0} local network","connected to".When(hasNetwork, "disconnected from"));
		}

		public void EvaluateRemoteIPAddress( CarbonEndpoint stunServer , bool runAllTests , STUNServerQueryCompleteDelegate onComplete = null )
		{
			// A public endpoint on a local address means no NAT.
			mNATQueryManager.SetLocalAddresses( mLocalIPAddresses.ToArray() );

			mNATQueryManager.EvaluateRemoteIPAddress( stunServer , runAllTests , ( returnedStunServer , natType , publicIPv4 , publicIPv6 ) =>
			{
				mNATType            = natType;
				mPublicIPv4Endpoint = publicIPv4;
				mPublicIPv6Endpoint = publicIPv6;

				UpdatePeerDescriptor();

				// The query counts as a success if either a public IPv4 or a public IPv6 address
				// came back.
				onComplete?.Invoke( stunServer , publicIPv4 != null || publicIPv6 != null );
			} );
		}

		private void UpdatePeerDescriptor()
		{
			var localIPv4Endpoints = new List<IPv4Endpoint>();
			var localIPv6Endpoints = new List<IPv6Endpoint>();

			// The host socket is reached on each local IPv4 address at the listen port; the
			// link-local IPv6 addresses are listed alike.
			foreach( var address in mLocalIPAddresses )
			{
				if( address.AddressFamily == AddressFamily.InterNetwork )
					localIPv4Endpoints.Add( IPv4EndpointFactory.Create( address , mListenPort ) );
				else if( address.IsIPv6LinkLocal )
					localIPv6Endpoints.Add( IPv6EndpointFactory.Create( address , mListenPort ) );
			}

			mLocalPeerDescriptor.SetLocalDetails( kInitialLocalMTU , localIPv4Endpoints , mMACAddresses , localIPv6Endpoints );

			// The global details come from NAT discovery, once it has found a public endpoint.
			if( mPublicIPv4Endpoint != null || mPublicIPv6Endpoint != null )
				mLocalPeerDescriptor.SetGlobalDetails( kInitialLocalMTU , mNATType
													 , mPublicIPv4Endpoint != null ? IPv4EndpointFactory.Create( mPublicIPv4Endpoint ) : IPv4Endpoint.None
													 , mPublicIPv6Endpoint != null ? IPv6EndpointFactory.Create( mPublicIPv6Endpoint ) : IPv6Endpoint.None );

			OnLocalPeerDescriptorUpdated?.Invoke( mLocalPeerDescriptor );
		}

		private void StartHostSocket()
		{
			// Local-only play binds to loopback, so no other machine can reach the socket.
			mHostEndpoint = new IPEndPoint( mSettings.LocalNetworkOnly ? IPAddress.Loopback : IPAddress.Any , mListenPort );

			mHostSocket = new Socket( mHostEndpoint.Address.AddressFamily , SocketType.Dgram , ProtocolType.Udp )
			{
				Blocking      = false,
				SendBufferSize = (int)mSettings.PerSocketSendBuffer,
				ReceiveBufferSize = (int)mSettings.PerSocketRecvBuffer,
			};
			mHostSocket.Bind( mHostEndpoint );
		}

		private void StopHostSocket()
		{
			mHostSocket?.Close();
			mHostSocket = null;

			mAltSocket?.Close();
			mAltSocket = null;
		}

		private void ReferenceEndpoint( CarbonEndpoint endpoint , IWireProtocol wireProtocol , Socket commSocket )
		{
			bool isNewEntry = mAddrLookup.TryGetValue( endpoint , out var context ) == false;

			// An address whose packets arrived before it was referenced already has a context; an
			// endpoint takes over a context nobody references yet, so its traffic is delivered
			// under this endpoint. A context another endpoint holds is shared with it.
			if( isNewEntry && mRecvLookup.TryGetValue( endpoint.Endpoint , out context ) )
			{
				if( context.RefCount == 0 )
				{
					mAddrLookup.Remove( context.CommAddress );

					context.CommAddress   = endpoint;
				}
				context.RefCount++;

				mAddrLookup[endpoint]     = context;
			}
			else if( isNewEntry )
			{
				context                   = CreateEndpointContext( endpoint , wireProtocol , commSocket );
				context.RefCount          = 1;

				mAddrLookup[endpoint]     = context;
				mRecvLookup[endpoint.Endpoint] = context;

				var uptime = Clock.SystemTimestampMilliseconds;

				NetLog.Info("[ENDPOINT] (created) {0}@{1}ms",endpoint,uptime);
			}
		}

		private void DereferenceEndpoint( CarbonEndpoint endpoint )
		{
			bool isRealEntry = mAddrLookup.TryGetValue( endpoint , out var context );

			if( isRealEntry )
			{
				context.RefCount--;

				// Contexts on the host socket are never discarded here, even when their count
				// reaches zero.
				if( context.RefCount == 0 && context.CommSocket != mHostSocket )
				{
					var uptime = Clock.SystemTimestampMilliseconds;

					NetLog.Info("[ENDPOINT] (obsolete) {0}@{1}ms",endpoint,uptime);

					DiscardContext( context );
				}
			}
		}

		private TransportManagementContext CreateEndpointContext( CarbonEndpoint endpoint , IWireProtocol wireProtocol , Socket commSocket )
		{
			TransportManagementContext context;

			context                    = new TransportManagementContext();
			context.CommAddress        = endpoint;
			context.WireProtocol       = wireProtocol;
			context.CommSocket         = commSocket;
			context.MTU                = kInitialLocalMTU;
			context.LastActivity       = Clock.SystemTimestampMilliseconds;
			context.NextSendPhaseWindow = Clock.SystemTimestampMilliseconds;
			context.CanPropagatePackets = true;

			// The context itself keys its state in the wire protocol.
			wireProtocol.CreateSerializationContext( context );

			return context;
		}

        private void DiscardContext(TransportManagementContext context)
        {
            // WARNING! This method must be thread-safe
            if (mShutdownList.Contains(context) == false)
            {
                mShutdownList.Enqueue(context);

                long time = Clock.SystemTimestampMilliseconds;

                // The deadline is in host milliseconds, the same unit as the timeNow that
                // ProcessFinalizations compares it with.
                long shutdownDelay = time + mSettings.EndpointShutdownGracePeriodMS;

                context.FinalizationTime = shutdownDelay;
            }
        }

        private void ProcessObsolescence( long timeNow )
        {
            IEndpoint[] tempArray = new IEndpoint[mAddrLookup.Count];

            mAddrLookup.Keys.CopyTo(tempArray,0);

            for(int i=0; i<tempArray.Length; ++i)
            {
                var endpoint = tempArray[i];

                mAddrLookup.TryGetValue(endpoint,out TransportManagementContext context);

                // An endpoint counts as live only when its protocol is not STUN and it was active
                // within the idle grace period.
                bool isConnected = context.WireProtocol!=null && context.WireProtocol.GetType() != typeof(UDPSTUNWireProtocol);
                bool isActivity = timeNow - context.LastActivity <= mSettings.EndpointIdleGracePeriodMS;

                if (isConnected && isActivity)
                    continue;

                if( context.RefCount == 0 && context.CommSocket != mHostSocket )
                {
                    // The entry is taken out of the lookup right away, and its count is set to one
                    // before it is queued for shutdown.
                    mAddrLookup.Remove( context.CommAddress );
                    mRecvLookup.Remove( context.CommAddress.Endpoint );
                    context.RefCount = 1;

                    DiscardContext( context );
                }
            }
        }

        private void ProcessFinalizations( long timeNow )
        {
            bool isRetired    = mShutdownList.Count > 0;
            TransportManagementContext context = isRetired ? mShutdownList.Peek() : null;

            bool noMoreWindow = false;
            bool noMoreSpace  = false;

            // Only the head of the queue is checked, so one context whose grace period has not
            // ended holds back all the others behind it.
            while( mActive && isRetired )
            {
                bool isGracePeriodOver = timeNow >= context.FinalizationTime;

                noMoreWindow = isGracePeriodOver == false;
                // Contexts are finalized only while more than 16 are waiting, so up to 16 retired
                // contexts stay queued for any segmented data still in flight.
                noMoreSpace  = mShutdownList.Count <= kEstimatedSegmentedPayloadsInFlight;

                if( noMoreWindow==false && noMoreSpace==false )
                    FinalizeContext(context);
                else
                    break;

                isRetired = mShutdownList.Count > 0;
                context   = isRetired ? mShutdownList.Peek() : null;
            }
        }

        private void FinalizeContext( TransportManagementContext context )
        {
            // Receives are drained until this context has taken in as many datagrams as it sent,
            // stopping early when the host socket has nothing more to read.
            while( context.DatagramsReceived < context.DatagramsSent )
            {
                ProcessRecvs();

                if( false == mActive || mHostSocket.Available == 0 )
                    break;
            }

            if( context.CommSocket != null && context.CommSocket != mHostSocket )
            {
                context.CommSocket.Close();
                context.CommSocket = null;
            }

            context.WireProtocol?.DestroySerializationContext( context );

            // The queue is popped only when this context is at its head; contexts finalized from
            // Stop stay in place.
            if( mShutdownList.Count > 0 && mShutdownList.Peek() == context )
                mShutdownList.Dequeue();
        }

		private void ProcessSends( long timeNow )
		{
			long numSent = 0;

			foreach( var kvp in mAddrLookup )
			{
				var endpoint = kvp.Key;
				var context  = kvp.Value;

				// The send budget is shared by all endpoints in one phase, so endpoints that come
				// later in the dictionary can be starved.
				while( numSent < mSettings.PerPhaseSendBudget )
				{
					// context.WireProtocol is transient. Contexts nobody references still send, so
					// a peer that is not yet registered gets its handshake and acknowledgements.
					if( context.WireProtocol != null && context.CommSocket != null )
					{
						var txCount = SendQueued( context , mSettings.PerPhaseSendBudget - numSent );

						numSent += txCount;

						// When a transmit sends nothing, this endpoint's queue is empty and the
						// loop moves on to the next one.
						if( txCount == 0 || context.WireProtocol.IsDataQueuedForSerialization( context ) == false )
							break;
					}
					else
						break;
				}
			}

			// STUN requests go from the host socket straight to the NAT query's servers, outside the
			// endpoint contexts: their answers may come from the server's other addresses.
			foreach( var server in mSTUNServers )
			{
				while( mSTUNProtocol.IsDataQueuedForSerialization( server ) )
				{
					mStream.Position = 0;
					mStream.SetLength( 0 );
					mSTUNProtocol.SerializePacket( server , mStreamWriter , kInitialLocalMTU );
					mHostSocket.SendToGuarded( mStream.GetBuffer() , (int)mStream.Position , server.Endpoint );
				}
			}
		}

		private void ProcessRecvs()
		{
			ProcessSocketRecv( mHostSocket );

			if( mAltSocket != null && mAltSocket.Available > 0 )
				ProcessSocketRecv( mAltSocket );
		}

		private void ProcessSocketRecv( Socket socket )
		{
			SocketError socketStatus;

			try
			{
				while( mActive && socket.Available > 0 )
				{
					EndPoint remoteEP = new IPEndPoint( IPAddress.Any , 0 );

					int recvSize = socket.ReceiveFromGuarded( mScratchBuffer , SocketFlags.None , ref remoteEP , out socketStatus );

					// Nothing more to read ends the loop; any other error is logged and the loop
					// continues, which relies on Available to end it.
					if( recvSize == -1 )
					{
						if( socketStatus == SocketError.WouldBlock )
							break;

						NetLog.Info("[TRANSPORT] RECV rc {0}",socketStatus);
						continue;
					}

					IPEndPoint ipep = (IPEndPoint)remoteEP;

					// STUN answers, told apart by the STUN header mask and magic cookie, go to the
					// NAT query whichever address sent them.
					if( socket == mHostSocket && GetProtocol( mScratchBuffer ) == mSTUNProtocol )
					{
						mSTUNProtocol.DeserializePacket( ipep , new BinaryStreamReader( new MemoryStream( mScratchBuffer , 0 , recvSize , false ) ) );
						continue;
					}

					// Packets are matched to their context by address. An address seen for the
					// first time gets a context nobody references yet, so its packets still reach
					// the wire protocol and the endpoint store hears of the unsolicited contact.
					if( mRecvLookup.TryGetValue( ipep , out var context ) == false )
					{
						context = CreateEndpointContext( IPv4EndpointFactory.Create( ipep ) , mWireProtocol , mHostSocket );

						mAddrLookup[context.CommAddress] = context;
						mRecvLookup[ipep]                = context;
					}

					context.LastActivity = Clock.SystemTimestampMilliseconds;

					if(mPcap!=null && mPcap.IsCapturing )
					{
						mPcap.LogUDP(context.CommAddress.Endpoint,mHostEndpoint,mScratchBuffer,recvSize,true);
					}

					context.DatagramsReceived++;

					// When the simulator takes the packet, it is decoded when the simulator
					// releases it through OnSimulatedRecv.
					if( mSimulator?.SimulateReceive( context.CommAddress , mScratchBuffer , recvSize ) == true )
						continue;

					ProcessRecv( context.CommAddress , mScratchBuffer , recvSize );
				}
			}
			catch( Exception e )
			{
				NetLog.Info( "Process recv\n{0}",e.Message );
			}
		}

		private long SendQueued( TransportManagementContext context , long budget )
		{
			long numSent = 0;

			// One packet is serialized even when no datagram is queued, so the wire protocol can
			// send its handshake, acknowledgements and resends.
			do
			{
				var packetSize = SerializeSend( context );

				if( packetSize == 0 )
					break;

				numSent += packetSize;
			}
			while( numSent < budget && context.WireProtocol.IsDataQueuedForSerialization( context ) );

			return numSent;
		}

		private int SerializeSend( TransportManagementContext context )
		{
			mStream.Position = 0;
			mStream.SetLength( 0 );

			context.WireProtocol.SerializePacket( context , mStreamWriter , (uint)context.MTU );

			var packetSize = (int)mStream.Position;

			if( packetSize == 0 )
				return 0;

			// The simulator copies the packet and releases it through OnSimulatedSend.
			if( mSimulator != null )
				mSimulator.SimulateSend( context.CommAddress , mStream.GetBuffer() , packetSize );
			else
				ProcessSend( context.CommAddress , mStream.GetBuffer() , packetSize );

			return packetSize;
		}

		private void ProcessSend( IEndpoint dst , byte[] msg , Int32 msgSize )
		{
			// A packet the simulator releases late may find its destination gone.
			if( mAddrLookup.TryGetValue( dst , out var context ) == false )
				return;

			var socket = context.CommSocket;

			if( socket == null )
				return;

			var dstEndpoint = ((CarbonEndpoint)dst).Endpoint;

			Int32 commStatus = socket.SendToGuarded( msg , msgSize , dstEndpoint );

			if( commStatus == 0 )
			{
				context.DatagramsSent++;

				if( mPcap!=null && mPcap.IsCapturing )
				{
					mPcap.LogUDP(mHostEndpoint,dstEndpoint,msg,msgSize,false);
				}
			}

			// When the host socket fails, a replacement socket bound to the same address and port
			// becomes mAltSocket, and this one datagram is sent again through it. Errors on the
			// alternate socket itself are ignored. When the bind fails, as it does while the host
			// socket holds the port, the replacement is closed and the wire protocol resends later.
			if( commStatus != 0 && socket != mAltSocket )
			{
				if( socket == mHostSocket )
				{
					NetLog.Info( "[TRANSPORT #### ] Socket error {0} is not recoverable, allocating new", commStatus );

					var newSocket = new Socket( mHostEndpoint.Address.AddressFamily , SocketType.Dgram , ProtocolType.Udp )
					{
						Blocking      = false,
						SendBufferSize = (int)mSettings.PerSocketSendBuffer,
						ReceiveBufferSize = (int)mSettings.PerSocketRecvBuffer,
					};
					try
					{
						newSocket.Bind(new IPEndPoint(mHostEndpoint.Address, mListenPort));
					}
					catch( SocketException e )
					{
						NetLog.Info( "[TRANSPORT XXXX ] Socket error {0} is not recoverable", e.SocketErrorCode );
						newSocket.Close();
						return;
					}

					mAltSocket?.Close();
					mAltSocket = newSocket;

					mAltSocket.SendToGuarded( msg , msgSize , dstEndpoint );
				}
				else
					NetLog.Info( "[TRANSPORT XXXX ] Socket error {0} is not recoverable", commStatus );
			}
		}

		private void ProcessRecv( IEndpoint src , byte[] msg , Int32 msgSize )
		{
			if( mActive == false )
				return;

			// A packet the simulator releases late may find its source gone.
			if( mAddrLookup.TryGetValue( src , out var context ) == false )
				return;

			var wireProtocol = context.WireProtocol;

			// The reader gets a stream over just the received bytes; trimming the shared stream
			// with SetLength would zero them.
			mReadStream  = new MemoryStream( msg , 0 , msgSize , false );
			mStreamReader = new BinaryStreamReader( mReadStream );

			if( wireProtocol.DeserializePacket( context , mStreamReader ) == false || wireProtocol.EnumerateExtractableDatagrams( context ) == 0 )
				return;

			mDataGramScratchpad.Clear();
			wireProtocol.ExtractDatagrams( context , mFactory , mDataGramScratchpad );

			foreach( var extracted in mDataGramScratchpad )
			{
				Datagram dgram = extracted;

				// Segments are passed on only once their datagram is whole again.
				if( dgram is SegmentedData segdgram )
				{
					if( mSegmentationManager.ProcessSegment( segdgram ) != -1 )
						continue;

					dgram = mSegmentationManager.ReassembleDatagram( mFactory , segdgram );
				}

				OnDatagramReceived?.Invoke( src , dgram );
			}
		}

		private IWireProtocol GetProtocol( byte[] rawMsg )
		{
			Debug.Assert( mWireProtocol != null );

			// The STUN protocol is completely independent from the normal datagram protocol, so
			// we must check it before parsing the message to avoid storing a new message signature,
			// which is the main source of discretion between different protocols in the same port.

			if( mSTUNProtocol.TestSample(new MemoryStream(rawMsg)) )
				return mSTUNProtocol;
			return mWireProtocol;
		}
    }
}
